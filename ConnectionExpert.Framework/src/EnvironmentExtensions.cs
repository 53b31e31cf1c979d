/*
 * Turns a relative configuration path into an absolute one under the machine-wide application-data
 * folder and returns rooted paths unchanged.
 */
using System;
using System.IO;

namespace ConnectionExpert.Framework
{
    public static class EnvironmentExtensions
    {
        public static string GetConfigurationDataFolderPath(this string path)
        {
            string fullPath = path;
            if (!Path.IsPathRooted(path))
            {
                string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // For example, "conf.xml" becomes CommonApplicationData, then the fixed vendor
                // subfolder, then conf.xml.
                fullPath = Path.Combine(
                    Path.Combine(systemFolder, @"Keysight\Keysight IO Libraries"),
                    path);
            }
            return fullPath;
        }
    }
}
