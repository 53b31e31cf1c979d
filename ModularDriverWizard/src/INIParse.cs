/*
 * Reader for the module .INI files the wizard imports (used by Window1.ValidateIniFile): reads the
 * whole file once; ReadValue gives the trimmed value of key in [section] (names compared without
 * case, as the Windows profile functions do), or string.Empty when the file, section or key is
 * missing. One pair of surrounding double quotes is removed from a value, as the Windows profile
 * functions do. Lines starting with ';' are comments.
 */
namespace PC.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class INIParse : IDisposable
    {
        private Dictionary<string, Dictionary<string, string>> m_sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public INIParse(string filename)
        {
            if (!File.Exists(filename))
            {
                return;
            }

            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(filename))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!m_sections.TryGetValue(name, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        m_sections[name] = current;
                    }
                }
                else if (current != null && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                    {
                        value = value.Substring(1, value.Length - 2);
                    }

                    if (!current.ContainsKey(key))
                    {
                        current[key] = value;
                    }
                }
            }
        }

        public string ReadValue(string section, string key)
        {
            Dictionary<string, string> keys;
            string value;
            if (m_sections != null && section != null && key != null &&
                m_sections.TryGetValue(section, out keys) && keys.TryGetValue(key, out value))
            {
                return value;
            }

            return string.Empty;
        }

        public void Dispose()
        {
            m_sections = null;
        }
    }
}
