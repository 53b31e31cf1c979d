/*
 * Reads and writes single key values in one INI file through the Windows profile-string functions,
 * using the path held by the instance.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Connectivity.CommonOsAbstractions;

internal class ProcessINIFile
{
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern long WritePrivateProfileString(string section,
        string key, string val, string filePath);
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern int GetPrivateProfileString(string section,
             string key, string default_value,
             StringBuilder retVal, int size, string filePath);

    string m_path;
    public string Path
    {
        get { return m_path; }
        set { m_path = value; }
    }


    public ProcessINIFile(string INIPath)
    {
        m_path = INIPath;
    }

    public void IniWriteValue(string Section, string Key, string Value)
    {
        // The file path is taken from Path at call time, so changing Path redirects later reads
        // and writes.
        WritePrivateProfileString(Section, Key, Value, this.Path);
    }

    public string IniReadValue(string Section, string Key)
    {
        StringBuilder temp = new StringBuilder(255);
        // Reads at most 255 characters into the buffer, so longer values come back truncated; a
        // missing section or key yields the empty default.
        GetPrivateProfileString(Section, Key, "", temp, 255, this.Path);
        return temp.ToString();
    }
}
