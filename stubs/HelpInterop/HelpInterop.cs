/*
 * Stand-in for the Windows HTML Help API (hhctrl.ocx HtmlHelp) that HelpWrapper calls; it is not
 * available off Windows. Each display call opens the help file in the desktop's default viewer
 * (xdg-open) and remembers the process; CloseAll ends the processes it started. Like HtmlHelp, a
 * call that cannot open a viewer returns IntPtr.Zero instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Agilent.GartaLin.Connectivity
{
	internal static class HelpInterop
	{
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct HH_AKLINK
		{
			public int cbStruct;
			public bool fReserved;
			public string pszKeywords;
			public string pszUrl;
			public string pszMsgText;
			public string pszMsgTitle;
			public string pszWindow;
			public bool fIndexOnFail;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct HH_FTS_QUERY
		{
			public int cbStruct;
			public bool fUniCodeStrings;
			public string pszSearchQuery;
			public int iProximity;
			public bool fStemmedSearch;
			public bool fTitleOnly;
			public bool fExecute;
			public string pszWindow;
		}

		private static readonly List<Process> s_viewers = new List<Process>();

		public static IntPtr HtmlHelp_DisplayTopic(int hwndCaller, string file) { return Open(file); }
		public static IntPtr HtmlHelp_DisplayTOC(int hwndCaller, string file) { return Open(file); }
		public static IntPtr HtmlHelp_DisplayIndex(int hwndCaller, string file, string keyword) { return Open(file); }
		public static IntPtr HtmlHelp_DisplaySearch(int hwndCaller, string file, ref HH_FTS_QUERY query) { return Open(file); }
		public static IntPtr HtmlHelp_AlinkLookup(int hwndCaller, string file, ref HH_AKLINK link) { return Open(file); }
		public static IntPtr HtmlHelp_KeywordLookup(int hwndCaller, string file, ref HH_AKLINK link) { return Open(file); }

		public static IntPtr HtmlHelp_CloseAll()
		{
			lock (s_viewers)
			{
				foreach (Process p in s_viewers)
				{
					try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { }
					p.Dispose();
				}
				s_viewers.Clear();
			}
			return IntPtr.Zero;
		}

		private static IntPtr Open(string file)
		{
			try
			{
				Process p = Process.Start(new ProcessStartInfo("xdg-open", "\"" + file + "\"") { UseShellExecute = false });
				lock (s_viewers) { s_viewers.Add(p); }
				return new IntPtr(p.Id);
			}
			catch (System.ComponentModel.Win32Exception)
			{
				return IntPtr.Zero;
			}
		}
	}
}
