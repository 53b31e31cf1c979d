/*
 * Opens an HTML Help file through HelpInterop calls, and packs a navigator, a help file and a link
 * into one text string that can be parsed back. The help file path comes from configuration or
 * from the constructor. ShowHelp checks the disable flag, then whether the file exists, and then
 * dispatches on the navigator. The encoder and the three decoders share the keyword constants and
 * the terminator, so they must change together.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Text;

namespace Agilent.GartaLin.Connectivity
{
	/// <summary>
	/// HelpWrapper wraps up the HTML Help API calls.
	/// </summary>
	public sealed class HelpWrapper
	{
		/// <summary>
		/// Each field is written as keyword, value, terminator. Values must not contain these
		/// keywords, because the decoders locate each field by the keyword's first occurrence.
		/// </summary>
		private const string HelpNavigatorKeyword = "HelpNavigator=";
		private const string HelpFileKeyword = "HelpFile=";
		private const string HelpLinkKeyword = "HelpLink=";
		private const string HelpFieldTerminator = "\n";

		private string m_helpFilePath = null;
		private bool m_helpSystemDisable = false;

		/// <summary>
		/// Constructor for HelpWrapper.
		/// </summary>
		public HelpWrapper()
		{
			HelpFilePath = GetApplicationDefaultHelpFilePath();
		}

		/// <summary>
		/// Constructor for HelpWrapper that allows a HelpFilePath to be specified.
		/// </summary>
		/// <param name="helpFilePath">Path to the help file.</param>
		public HelpWrapper(string helpFilePath)
		{
			HelpFilePath = helpFilePath;
		}

		/// <summary>
		/// Gets/sets the application help file path for HTML Help files.
		/// </summary>
		public string HelpFilePath
		{
			get { return m_helpFilePath; }
			set 
			{
				// The value must not be null, because StartsWith is called on it. Only a leading
				// ".\" causes rebasing onto Application.StartupPath; other relative paths are
				// stored as given.
				if (value.StartsWith(@".\"))
				{
					// replace the relative path with an absolute path
					value = value.Remove(0, @".\".Length);
					value = System.Windows.Forms.Application.StartupPath + @"\" + value;
				}
				m_helpFilePath = value;
			}
		}

		/// <summary>
		/// Gets whether the help file is available or not.
		/// </summary>
		public bool HelpFileAvailable
		{
			get 
			{ 
				// Checked again on every read, so it reflects the file system at that moment; an
				// empty or null path gives false.
				if (File.Exists(HelpFilePath))
				{
					return true;
				} 
				return false;
			}
		}

		/// <summary>
		/// Determines whether to launch any help or not.
		/// </summary>
		public bool HelpSystemDisable
		{
			get { return m_helpSystemDisable; }
			set { m_helpSystemDisable = value; }
		}

		public void ShowHelp(Control parent, HelpNavigator navigator, object helplink)
		{
			ShowHelp(parent, HelpFilePath, navigator, helplink);	
		}

		/// <summary>
		/// Displays help based on the specified helpfile, navigator, and helplink.
		/// </summary>
		/// <param name="helpfile">The help file.</param>
		/// <param name="navigator">The help navigator.</param>
		/// <param name="helplink">The help link.</param>
		public void ShowHelp(Control parent, string helpfile, HelpNavigator navigator, object helplink)
		{
			// Returns before the file check, so a disabled help system shows no unavailable-help
			// warning either.
			if (m_helpSystemDisable)
			{
				return;
			}

			// A missing file shows a warning box owned by parent instead of opening help.
			if (!File.Exists(helpfile))
			{
				ShowHelpUnavailable(parent);
				return;
			}

			// helplink is converted with ToString in the AssociateIndex, Find, Index and
			// KeywordIndex cases, so it must be non-null there. TableOfContents and Topic ignore
			// it, and any other navigator falls back to the table of contents.
			switch (navigator)
			{
				case HelpNavigator.AssociateIndex:
					HelpInterop.HH_AKLINK a_link = new HelpInterop.HH_AKLINK();
					a_link.pszKeywords = helplink.ToString();
					HelpInterop.HtmlHelp_AlinkLookup(0, helpfile, ref a_link);
					break;
				case HelpNavigator.Find:
					HelpInterop.HH_FTS_QUERY fts_link = new HelpInterop.HH_FTS_QUERY();
					fts_link.pszSearchQuery = helplink.ToString();
					HelpInterop.HtmlHelp_DisplaySearch(0, helpfile, ref fts_link);
					break;
				case HelpNavigator.Index:
					HelpInterop.HtmlHelp_DisplayIndex(0, helpfile, helplink.ToString());
					break;
				case HelpNavigator.KeywordIndex:
					HelpInterop.HH_AKLINK k_link = new HelpInterop.HH_AKLINK();
					k_link.pszKeywords = helplink.ToString();
					HelpInterop.HtmlHelp_KeywordLookup(0, helpfile, ref k_link);
					break;
				case HelpNavigator.TableOfContents:
					HelpInterop.HtmlHelp_DisplayTOC(0, helpfile);
					break;
				case HelpNavigator.Topic:
					HelpInterop.HtmlHelp_DisplayTopic(0, helpfile);
					break;
				default:
					HelpInterop.HtmlHelp_DisplayTOC(0, helpfile);
					break;
			}
		}

		/// <summary>
		/// Closes all help.
		/// </summary>
		public void CloseAll()
		{
			if (m_helpSystemDisable)
			{
				return;
			}
			HelpInterop.HtmlHelp_CloseAll();
		}

		/// <summary>
		/// Encodes the help link parameters into a help link string.
		/// </summary>
		public string CreateAnEncodedHelpLink(HelpNavigator navigator, string helpfile, string helplink)
		{
			// Example: Find, "a.chm", "abc" gives
			// "HelpNavigator=Find\nHelpFile=a.chm\nHelpLink=abc\n", 47 characters including the
			// trailing terminator the decoders rely on.
			return HelpNavigatorKeyword + navigator.ToString() + 
				HelpFieldTerminator + HelpFileKeyword + helpfile + 
				HelpFieldTerminator + HelpLinkKeyword + helplink + 
				HelpFieldTerminator;
			}

		/// <summary>
		/// Decodes the help navigator from a help link string.
		/// </summary>
		public HelpNavigator HelpNavigatorFromEncodedHelpLink(string helpLink)
		{
			// Takes the text between the navigator keyword and the character before HelpFile=. In
			// the example, HelpFile= is at 19, so size = 19 - 14 - 1 = 4, giving "Find".
			int startIndxNavigator = helpLink.IndexOf(HelpNavigatorKeyword);
			int startIndxHelpFile = helpLink.IndexOf(HelpFileKeyword);
			if ((startIndxNavigator >= 0) && (startIndxHelpFile > startIndxNavigator + HelpFileKeyword.Length + 1))
			{
				int length = startIndxNavigator + HelpNavigatorKeyword.Length;
				int size = startIndxHelpFile - length - 1;
				string helpNavigator = helpLink.Substring(length, size);
				if (helpNavigator == HelpNavigator.AssociateIndex.ToString())
				{
					return HelpNavigator.AssociateIndex;
				}
				else if (helpNavigator == HelpNavigator.Find.ToString())
				{
					return HelpNavigator.Find;
				}
				else if (helpNavigator == HelpNavigator.Index.ToString())
				{
					return HelpNavigator.Index;
				}
				else if (helpNavigator == HelpNavigator.KeywordIndex.ToString())
				{
					return HelpNavigator.KeywordIndex;
				}
				else if (helpNavigator == HelpNavigator.TableOfContents.ToString())
				{
					return HelpNavigator.TableOfContents;
				}
				// An unrecognised name, or a string lacking either keyword, decodes as Topic.
				return HelpNavigator.Topic;
			}
			return HelpNavigator.Topic;
		}

		/// <summary>
		/// Decodes the help file from a help link string.
		/// </summary>
		public string HelpFileFromEncodedHelpLink(string helpLink)
		{
			// In the example, HelpFile= is at 19 and HelpLink= is at 34, so the value starts at 28
			// with size 34 - 28 - 1 = 5, giving "a.chm". HelpFile= at the very start of the string
			// returns empty.
			int startIndxHelpFile = helpLink.IndexOf(HelpFileKeyword);
			int startIndxHelpLink = helpLink.IndexOf(HelpLinkKeyword);
			if ((startIndxHelpFile > 0) && (startIndxHelpLink > startIndxHelpFile + HelpFileKeyword.Length + 1))
			{
				int length = startIndxHelpFile + HelpFileKeyword.Length;
				int size = startIndxHelpLink - length - 1;
				return helpLink.Substring(length, size);
			}
			return string.Empty;
		}

		/// <summary>
		/// Decodes the help link from a help link string.
		/// </summary>
		public string HelpLinkFromEncodedHelpLink(string helpLink)
		{
			// Reads to the end of the string minus one character, so the string must end with the
			// terminator. In the example, HelpLink= is at 34 in 47 characters, so the value starts
			// at 43 with size 47 - 43 - 1 = 3, giving "abc".
			int startIndxHelpLink = helpLink.IndexOf(HelpLinkKeyword);
			int endIndxHelpLink = helpLink.Length;
			if ((startIndxHelpLink > 0) && (endIndxHelpLink > startIndxHelpLink + HelpLinkKeyword.Length + 1))
			{
				int length = startIndxHelpLink + HelpLinkKeyword.Length;
				int size = endIndxHelpLink - length - 1;
				return helpLink.Substring(length, size );
			}
			return string.Empty;
		}


		private void ShowHelpUnavailable(Control parent)
		{
			string caption = ResMgr.GetString("DialogTitle_ConnectionExpert");
			string text = ResMgr.GetString("DialogMessage_HelpUnavailable");

			MessageBox.Show(parent, text, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		/// <summary>
		/// An absent setting yields an empty string rather than null, so the HelpFilePath setter
		/// can safely call StartsWith on it.
		/// </summary>
		private string GetApplicationDefaultHelpFilePath()
		{
			ConfigSettings settings = new ConfigSettings();
			string helpFilePath = settings.GetValue("ApplicationUtilities.HelpFilePath");
			if (helpFilePath == null)
			{
				helpFilePath = string.Empty;
			}
			return helpFilePath;
		}
	}
}
