/*
 * Opens the connection expert in its default view and maps the result to the process exit code.
 */
using System;

namespace LegacyConnectionExpertLauncher
{
	internal class Program
	{
		private static void Main(string[] args)
		{
			try
			{
				DorbelioSetup.dorbelioStatusCode dorbelioStatusCode = DorbelioSetup.startConnectionExpert(DorbelioSetup.dorbelioConnectionExpertView.DEFAULT_VIEW);
				// Only SUCCESS exits with 0, and FAIL or an unnamed status exits with 1.
				Environment.Exit((dorbelioStatusCode != DorbelioSetup.dorbelioStatusCode.SUCCESS) ? 1 : 0);
			}
			catch
			{
				Environment.Exit(1);
			}
		}
	}
}
