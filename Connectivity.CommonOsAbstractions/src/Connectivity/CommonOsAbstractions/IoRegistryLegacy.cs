/*
 * Wraps one open key under the local machine hive that holds the suite's settings, and exposes
 * typed get and set helpers that never throw: every failure becomes a null handle, a default value
 * or a silent no-op. A root instance finds its key by reading a manufacturer and a key name from a
 * fixed locator key and formatting them into a CurrentVersion path, optionally through the 32-bit
 * redirect node or the 64-bit view. Child instances are opened or created from a parent's handle.
 * IsValid gates every operation. The static members open a fresh key for each call and dispose it
 * at once, and some install values are cached in static fields after the first non-empty read.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Connectivity.CommonOsAbstractions;

internal class IoRegistryLegacy : IIoRegistry, IDisposable
{
    /// <summary>
    /// Set by Dispose; once true, IsValid reports false whatever handle is stored.
    /// </summary>
    private bool m_disposed;
    /// <summary>
    /// The one registry handle this object owns; null when opening failed or after Dispose, and
    /// every public operation checks it through IsValid.
    /// </summary>
    private RegistryKey m_regKey;
    /// <summary>
    /// Locator key whose mfgName and keyName values supply the middle of the CurrentVersion path
    /// for the CurrentVersion modes.
    /// </summary>
    private string m_IoLibsRegLocPath = @"SOFTWARE\Agilent\IO Libraries";
    /// <summary>
    /// Set only by InitIoRegistry, so it stays empty for child keys; it is reset to empty when
    /// opening fails.
    /// </summary>
    private string m_ioRootPath = string.Empty;
    /// <summary>
    /// Set only for child keys; empty for root keys and when the child could not be opened.
    /// </summary>
    private string m_subKeyName = string.Empty;

    #region IIoRegistry

    #region Constructors
    /// <summary>
    /// Default constructor - same as 'OpenSubkey'
    /// </summary>
    public IoRegistryLegacy()
    {
        // Opens the native-view CurrentVersion key writable, so a process without write rights to
        // the machine hive gets an invalid instance rather than a read-only one.
        InitIoRegistry(IoRegistrySelect.CurrentVersionPathReadWrite);
    }

    /// <summary>
    /// Private constructor that specifies selected mode
    /// </summary>
    /// <param name="path"></param>
    private IoRegistryLegacy(IoRegistrySelect path)
    {
        // Used by the static helpers to pick a read-only, 32-bit or 64-bit variant.
        InitIoRegistry(path);
    }


    /// <summary>
    /// Resolves the root path for the chosen mode and opens it. Any exception leaves the instance
    /// invalid with an empty root path. A missing locator key is one such case: OpenSubKey returns
    /// null, so the GetValue call that follows throws.
    /// </summary>
    private void InitIoRegistry(IoRegistrySelect path)
    {
        try
        {
            RegistryKey baseRegKey = Registry.LocalMachine;
            RegistryKey ioKey = baseRegKey.OpenSubKey(m_IoLibsRegLocPath);
            string manufacturer = (string)ioKey.GetValue("mfgName");
            string keyName = (string)ioKey.GetValue("keyName");

            string WowPath = string.Empty;
            bool write_access = false;
            // The locator handle is needed only for the two names, so it is closed before the real
            // key is opened.
            ioKey.Close();

            // Placeholders: {0} is the optional redirect node with its trailing backslash, {1} the
            // manufacturer and {2} the key name. Example: the redirect node with manufacturer M
            // and key K gives SOFTWARE\Wow6432Node\M\K\CurrentVersion; without the redirect node
            // it gives SOFTWARE\M\K\CurrentVersion.
            string subKeyPattern = @"SOFTWARE\{0}{1}\{2}\CurrentVersion";
            switch (path)
            {
                case IoRegistrySelect.CurrentVersionPathReadWrite:
                    // Only the two ReadWrite modes open the key writable. Every other mode opens
                    // it read-only, so SetValue calls on those instances fail inside the try and
                    // are ignored.
                    write_access = true;
                    break;
                case IoRegistrySelect.CurrentVersionPathReadOnly:
                    break;
                case IoRegistrySelect.CurrentVersionPathReadOnly32:
                    // A pointer size above 4 bytes means a 64-bit process, which must name the
                    // Wow6432Node branch explicitly to reach the 32-bit copy. A 32-bit process is
                    // already redirected there and uses the plain path.
                    if (System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)) > 4)
                    {
                        WowPath = @"Wow6432Node\";
                    }
                    break;
                case IoRegistrySelect.CurrentVersionPathReadWrite32:
                    if (System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)) > 4)
                    {
                        WowPath = @"Wow6432Node\";
                    }
                    write_access = true;
                    break;
                // BaseDir modes replace the locator's names with fixed ones. The locator key must
                // still open, because its values are read before this switch.
                case IoRegistrySelect.BaseDirPathReadOnly:
                    manufacturer = @"Agilent";
                    keyName = @"IO Libraries Suite";
                    break;
                case IoRegistrySelect.BaseDirPathReadOnly32:
                    manufacturer = @"Agilent";
                    keyName = @"IO Libraries Suite";
                    if (System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)) > 4)
                    {
                        WowPath = @"Wow6432Node\";
                    }
                    break;
                case IoRegistrySelect.BaseDirPathReadOnly64:
                    // Opening the 64-bit view explicitly reaches the native 64-bit key even from a
                    // 32-bit process, whose default hive would be redirected; no redirect prefix
                    // is added.
                    baseRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    manufacturer = @"Agilent";
                    keyName = @"IO Libraries Suite";
                    break;
            }

            m_ioRootPath = String.Format(subKeyPattern, WowPath, manufacturer, keyName);
            // OpenSubKey returns null rather than throwing when the key does not exist, and
            // IsValid then reports the instance as invalid.
            m_regKey = baseRegKey.OpenSubKey(m_ioRootPath, write_access);
        }
        catch (Exception)
        {
            m_ioRootPath = string.Empty;
            m_regKey = null;
        }
    }

    /// <summary>
    /// Builds a child from a parent's open handle. The parent must be valid, and both callers check
    /// this first. The child holds its own handle, so parent and child are disposed separately.
    /// </summary>
    private IoRegistryLegacy(IoRegistryLegacy ioRegKey, string subKeyName,
        bool createNewKey)
    {
        try
        {
            m_subKeyName = subKeyName;
            if (createNewKey)
            {
                // RegistryKey.CreateSubKey opens the key when it already exists and creates it
                // otherwise, returning a writable handle either way.
                m_regKey = ioRegKey.m_regKey.CreateSubKey(subKeyName);
            }
            else
            {

                // Always asks for write access, so a key the process may read but not write fails
                // here, and the child comes back invalid.
                m_regKey = ioRegKey.m_regKey.OpenSubKey(subKeyName, true);
            }
        }
        catch (Exception)
        {
            m_subKeyName = string.Empty;
            m_regKey = null;
        }
    }

    #endregion

    #region IDisposable semantics
    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Closes the handle on the first call only; repeat calls find m_disposed set and do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!this.m_disposed)
        {
            // close the handle
            if (this.m_regKey != null)
            {
                this.m_regKey.Close();
                this.m_regKey = null;
            }
        }
        this.m_disposed = true;
    }
    ~IoRegistryLegacy()
    {
        Dispose(false);
    }
    #endregion

    #region Properties

    /// <summary>
    /// True only while not disposed and holding a handle. When it is false, every operation below
    /// returns its empty or default result.
    /// </summary>
    public bool IsValid
    {
        get
        {
            bool isValid = false;
            if (!this.m_disposed)
            {
                isValid = m_regKey != null;
            }
            return isValid;
        }
    }

    public string SubKeyName
    {
        get
        {
            return this.m_subKeyName;
        }
    }

    public string IORegRootName
    {
        get
        {
            return this.m_ioRootPath;
        }
    }
    #endregion

    #region Public Functions
    /// <summary>
    /// Create a new subkey using the current key.
    /// </summary>
    /// <param name="subKeyName"></param>
    /// <returns></returns>
    public IIoRegistry CreateSubKey(string subKeyName)
    {
        IIoRegistry subKey = null;
        if (this.IsValid)
        {
            // The constructor swallows failures, so validity is checked here and an unusable child
            // is discarded, giving callers null instead of an invalid object.
            subKey = new IoRegistryLegacy(this, subKeyName, true);
            if (!subKey.IsValid)
            {
                subKey = null;
            }
        }
        return subKey;
    }

    /// <summary>
    /// Open an existing subkey from the current key
    /// </summary>
    /// <param name="subKeyName"></param>
    /// <returns></returns>
    public IIoRegistry OpenSubkey(string subKeyName)
    {
        // Returns null when this key is invalid, when the subkey is missing, or when it cannot be
        // opened for writing.
        IIoRegistry subKey = null;
        if (this.IsValid)
        {
            // subkey may be null after the call 
            subKey = new IoRegistryLegacy(this, subKeyName, false);
            if (!subKey.IsValid)
            {
                subKey = null;
            }
        }
        return subKey;
    }

    public void DeleteSubKeyTree(string subKeyName)
    {
        if (this.IsValid)
        {
            try
            {
                // Removes the subkey and everything beneath it; failures such as a missing subkey
                // or denied access are swallowed.
                this.m_regKey.DeleteSubKeyTree(subKeyName);
            }
            catch(Exception)
            {
            }
        }
    }

    public void DeleteValue(string valueName)
    {
        if (this.IsValid)
        {
            try
            {
                // The false argument turns a missing value into a no-op instead of an exception.
                // Other failures, such as a read-only handle, are swallowed.
                this.m_regKey.DeleteValue(valueName, false);
            }
            catch (Exception)
            {
            }
        }
    }

    public string[] GetSubKeyNames()
    {
        // Starts as an empty array, so callers can always iterate the result even when the key is
        // invalid or enumeration fails.
        string[] subKeys = new String[0];
        if (this.IsValid)
        {
            try
            {
                subKeys = this.m_regKey.GetSubKeyNames();
            }
            catch (Exception)
            {
            }
        }
        return subKeys;
    }

    /// <summary>
    /// Get the Registry Value Names associated with the
    /// current key.
    /// </summary>
    /// <returns>A string array of value names</returns>
    public string[] GetValueNames()
    {
        string[] valueKeys = new string[0];
        if (this.IsValid)
        {
            try
            {
                // The unnamed default value is reported with an empty name, which the next line
                // drops.
                valueKeys = this.m_regKey.GetValueNames();
                // Removes the nulls and empty strings in the collection
                valueKeys = valueKeys.Where(x => !string.IsNullOrEmpty(x)).ToArray();
            }
            catch (Exception)
            {
            }
        }
        return valueKeys;
    }

    public object GetValueObject(string valueName)
    {
        object valueObj = null;
        if (this.IsValid)
        {
            try
            {
                // Returns null for a missing value as well as for an invalid key or a failed read,
                // so callers cannot tell these cases apart.
                valueObj = this.m_regKey.GetValue(valueName);
            }
            catch (Exception)
            {
            }
        }
        return valueObj;
    }

    /// <summary>
    /// Retrieve a registry value. If it is not found, return the default value.
    /// For string values just return the value. For DWORD types convert to a string representation.
    /// For binary types, attempt to grab one byte and convert to a string.
    /// </summary>
    /// <param name="valueName"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public string GetValue(string valueName, string defaultValue)
    {
        // Only string, int and byte[] results are converted. Other registry kinds, such as a long
        // from a QWORD or a string[] from a multi-string, leave the default. Example: DWORD 42
        // gives "42", and binary bytes 7, 9 give "7".
        string value = defaultValue;
        object valueObj = GetValueObject(valueName);
        if (valueObj != null)
        {
            if (valueObj.GetType() == typeof(string))
            {
                value = (string)valueObj;
            }
            else if (valueObj.GetType() == typeof(int))
            {
                value = (((int)valueObj).ToString());
            }
            else if (valueObj.GetType() == typeof(byte[]) && ((byte[])valueObj).Length > 0)
            {
                int s = ((byte[])valueObj)[0];
                value = s.ToString();
            }
        }
        return value;
    }

    /// <summary>
    /// Retrieve a registry value. If it is not found, return the default value.
    /// If the type of the named value is a string, attempt to convert to int.
    /// If type of value is DWORD, then return value.
    /// If type is binary, attempt to convert first byte to a DWORD.
    /// </summary>
    /// <param name="valueName"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public int GetValue(string valueName, int defaultValue)
    {
        // Example: the string "12" gives 12, while "abc" or "0x10" makes Convert.ToInt32 throw and
        // the default is kept. A binary byte 200 gives 200, since bytes are unsigned.
        int value = defaultValue;
        object oVal = GetValueObject(valueName);
        if (oVal != null)
        {
            if (oVal.GetType() == typeof(string))
            {
                try
                {
                    value = Convert.ToInt32(oVal);
                }
                catch
                {
                }
            }
            else if (oVal.GetType() == typeof(int))
            {
                value = (int)oVal;
            }
            else if (oVal.GetType() == typeof(byte[]) && ((byte[])oVal).Length > 0)
            {
                value = ((byte[])oVal)[0];
            }
        }
        return value;
    }

    /// <summary>
    /// Retrieve a registry value as a boolean.
    /// If it is not found, return the default value.
    ///  If the type of the named value is a string, attempt to convert to bool.
    /// If type of value is DWORD, then convert to bool.
    /// If type is binary, attempt to convert first byte to a boolean.
    /// </summary>
    /// <param name="valueName"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public bool GetValue(string valueName, bool defaultValue)
    {
        bool value = defaultValue;
        object oVal = GetValueObject(valueName);
        if (oVal != null)
        {
            if (oVal.GetType() == typeof(string))
            {
                try
                {
                    // Trimmed and lowered so that " YES " and "True" match. Numeric text is tried
                    // first: "0" gives false, while "1" or "-5" give true. Any other word, such as
                    // "maybe", keeps the default.
                    string val = ((string)oVal).Trim().ToLower();
                    int intVal = 0;
                    if (int.TryParse(val, out intVal))
                    {
                        value = (intVal != 0);
                    }
                    else
                    {
                        if (val == "true" || val == "yes")
                        {
                            value = true;
                        }
                        else if (val == "false" || val == "no")
                        {
                            value = false;
                        }
                    }
                }
                catch
                {
                }
            }
            else if (oVal.GetType() == typeof(int))
            {
                // Any nonzero DWORD counts as true.
                value = (((int)oVal) != 0);
            }
            else if (oVal.GetType() == typeof(byte[]) && ((byte[])oVal).Length > 0)
            {
                value = (((byte[])oVal)[0] != 0);
            }
        }
        return value;
    }

    /// <summary>
    /// RegistryKey.SetValue picks the stored kind from the runtime type: an int becomes a DWORD, a
    /// byte[] becomes binary, and other values are stored in their string form. Failures, including
    /// a read-only or invalid key, are silently ignored.
    /// </summary>
    public void SetValueObject(string valueName, object valueData)
    {
        {
            if (IsValid)
            {
                try
                {
                    m_regKey.SetValue(valueName, valueData);
                }
                catch (Exception)
                {
                }
            }
        }
    }
    // Set a registry REG_SZ value
    public void SetValue(string valueName, string valueData)
    {
        SetValueObject(valueName, valueData);
    }
    // Set a registry REG_DWORD value
    public void SetValue(string valueName, int valueData)
    {
        SetValueObject(valueName, valueData);
    }
    // Write a registry entry as a boolean as a DWORD value.
    public void SetValue(string valueName, bool valueData)
    {
        // A bool is neither an int nor an array, so it is stored as the string "True" or "False";
        // GetValue(bool) reads that back through its lowercase "true"/"false" branch.
        SetValueObject(valueName, valueData);
    }
    // Write a registry entry as a binary type with 1 byte.
    public void SetValue(string valueName, byte valueData)
    {
        // Wrapping the byte in a one-element array makes the value binary, and the getters read it
        // back from element 0.
        byte[] buffer = new byte[1];
        buffer[0] = valueData;
        SetValueObject(valueName, buffer);
    }
    // Checks if a value exists. Returns true if it does, false if it does not.
    public bool ValueExists(string valueName)
    {
        // Names come back without the unnamed default value, so ValueExists("") is false. An
        // invalid key yields an empty list and therefore false.
        string[] valueKeys = GetValueNames();

        bool retVal = false;

        foreach (string valueKey in valueKeys)
        {
            // Lowercasing both sides gives a case-insensitive match, in line with registry names,
            // which are not case sensitive.
            if (valueKey.ToLower() == valueName.ToLower())
            {
                retVal = true;
                break;
            }
        }
        return retVal;
    }

    // Checks if a subkey exists. Returns true if it does, false if it does not.
    public bool SubKeyExists(string subKeyName)
    {
        // An invalid key yields an empty list, so the result is false rather than an exception.
        string[] subKeys = GetSubKeyNames();

        bool retVal = false;

        foreach (string subKey in subKeys)
        {
            if (subKey.ToLower() == subKeyName.ToLower())
            {
                retVal = true;
                break;
            }
        }
        
        return retVal;
    }
    #endregion

    #endregion

    #region Helper Methods For Individual Use
    /// <summary>
    /// Each static helper opens a fresh key, reads or writes one value and disposes it. No handle
    /// is held between calls, and a failed open just yields the default.
    /// </summary>
    private static string GetSamplesDirInstallPath()
    {
        using IoRegistryLegacy ioKey = new IoRegistryLegacy(IoRegistrySelect.CurrentVersionPathReadOnly32);
        // SamplesDir is read from the 32-bit CurrentVersion key, through the redirect node when
        // the process is 64-bit.
        return ioKey.GetValue("SamplesDir", string.Empty);
    }

    /// <summary>
    /// BaseDir is read from the fixed-name key in the process's default view; the 32 and 64
    /// variants below pin the view explicitly.
    /// </summary>
    private static string GetInstallPath()
    {
        using IoRegistryLegacy ioKey = new IoRegistryLegacy(IoRegistrySelect.BaseDirPathReadOnly);
        return ioKey.GetValue("BaseDir", string.Empty);
    }

    private static string Get32BitInstallPath()
    {
        using IoRegistryLegacy ioKey = new IoRegistryLegacy(IoRegistrySelect.BaseDirPathReadOnly32);
        return ioKey.GetValue("BaseDir", string.Empty);
    }

    private static string Get64BitInstallPath()
    {
        using IoRegistryLegacy ioKey = new IoRegistryLegacy(IoRegistrySelect.BaseDirPathReadOnly64);
        return ioKey.GetValue("BaseDir", string.Empty);
    }

    /// <summary>
    /// Reads go through the default constructor, which opens the key writable, so they need write
    /// rights too; without them the default is returned.
    /// </summary>
    private static string GetValueStatic(string keyName, string defaultValue)
    {
        using IoRegistryLegacy ioKey = new IoRegistryLegacy();
        return ioKey.GetValue(keyName, defaultValue);
    }

    private static int GetValueStatic(string keyName, int defaultValue)
    {
        using IoRegistryLegacy ioKey = new IoRegistryLegacy();
        return ioKey.GetValue(keyName, defaultValue);
    }

    private static bool GetValueStatic(string keyName, bool defaultValue)
    {
        using IoRegistryLegacy ioKey = new IoRegistryLegacy();
        return ioKey.GetValue(keyName, defaultValue);
    }

    /// <summary>
    /// Writes are silent: if the key could not be opened or the write fails, nothing is stored and
    /// no error is raised.
    /// </summary>
    private static void SetValueStatic(string valueName, string valueData)
    {
        using IoRegistryLegacy ioKey = new IoRegistryLegacy();
        ioKey.SetValueObject(valueName, valueData);
    }

    private static void SetValueStatic(string valueName, int valueData)
    {
        using IoRegistryLegacy ioKey = new IoRegistryLegacy();
        ioKey.SetValueObject(valueName, valueData);
    }

    private static void SetValueStatic(string valueName, bool valueData)
    {
        using IoRegistryLegacy ioKey = new IoRegistryLegacy();
        ioKey.SetValueObject(valueName, valueData);
    }
    #endregion

    #region Helper Methods For Setup
    public static bool Agilent488Enabled
    {
        get { return GetValueStatic("Agilent488Enabled", false); }
        set { SetValueStatic("Agilent488Enabled", value); }
    }

    /// <summary>
    /// This IoRegitry helper method keeps the BaseDir registry key updated in
    /// any places where this value needs to be shared. This function is only
    /// safe to be used by the Native code to update the values'. Other calls to
    /// this function from .Net code can result in inconsistencies.
    /// </summary>
    public static void CopyBaseDir()
    {
        // The flag read from the native-view key decides both copies. When BaseDirCopy is absent
        // it counts as true and BaseDir is written; when it is false, BaseDir is deleted instead.
        bool copyIoLibsBaseDirValues = true;
        // Copy Base directory value to where it is needed
        {
            using IoRegistryLegacy ioKey = new IoRegistryLegacy();
            // DorbelioInstallDir comes from the fixed-name base key and is cached. It is then written
            // into the locator-derived CurrentVersion key, which is writable because the default
            // constructor was used.
            string baseDirValue = DorbelioInstallDir;
            copyIoLibsBaseDirValues = ioKey.GetValue("BaseDirCopy", true);
            if (copyIoLibsBaseDirValues)
            {
                ioKey.SetValue("BaseDir", baseDirValue);
            }
            else
            {
                ioKey.DeleteValue("BaseDir");
            }
        }
        // Only a 64-bit process needs the second copy, which mirrors the 32-bit base key's BaseDir
        // into the 32-bit CurrentVersion key under the redirect node. The first key is already
        // disposed here, because its block has closed.
        if (IntPtr.Size == 8)
        {
            using (IoRegistryLegacy ioKey = new IoRegistryLegacy(IoRegistrySelect.BaseDirPathReadOnly32))
            {
                // If the 32-bit base key cannot be read, this is empty, and an empty BaseDir is
                // written when copying is on.
                string baseDirValue = ioKey.GetValue("BaseDir", string.Empty);
                using (IoRegistryLegacy ioKeyWow = new IoRegistryLegacy(IoRegistrySelect.CurrentVersionPathReadWrite32))
                {
                    if (copyIoLibsBaseDirValues)
                    {
                        ioKeyWow.SetValue("BaseDir", baseDirValue);
                    }
                    else
                    {
                        ioKeyWow.DeleteValue("BaseDir");
                    }
                }
            }
        }
    }

    public static string ProgramSamplesInstallDir
    {
        get { return GetSamplesDirInstallPath(); }
    }

    private static string m_baseDir = string.Empty;
    public static string DorbelioInstallDir
    {
        get
        {
            // Only a non-empty result is cached, so a missing value is looked up again on every
            // access. Once it is set, later registry changes are not seen for the life of the
            // process.
            if (m_baseDir == string.Empty)
            {
                m_baseDir = GetInstallPath();
            }
            return m_baseDir;
        }
    }

    public static string DorbelioInstallDir32
    {
        // Unlike the native and 64-bit paths, this value is not cached and is read on every
        // access.
        get { return Get32BitInstallPath(); }
    }

    private static string m_baseDir64 = string.Empty;
    public static string DorbelioInstallDir64
    {
        get
        {
            if (m_baseDir64 == string.Empty)
            {
                m_baseDir64 = Get64BitInstallPath();
            }
            return m_baseDir64;
        }
    }

    public static bool CdfDriverPresent
    {
        get { return GetValueStatic("CdfDriverPresent", false); }
        set { SetValueStatic("CdfDriverPresent", value); }
    }

    private static string m_dorbelioVersion = string.Empty;
    public static string DORBELIOVersionString
    {
        get
        {
            if (string.IsNullOrEmpty(m_dorbelioVersion))
            {
                // Read directly through the process's default registry view, so a 32-bit process
                // on 64-bit Windows sees the redirected 32-bit copy. Like the directories, it is
                // cached only once non-empty.
                string cKeyName = @"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion";
                string cValueName = @"CurrentVersion";
                string value = string.Empty;
                using (var key = Registry.LocalMachine.OpenSubKey(cKeyName))
                {
                    if (key != null)
                    {
                        value = (string)key.GetValue(cValueName);
                        if (value == null)
                        {
                            value = string.Empty;
                        }
                    }
                }
                m_dorbelioVersion = value;
            }
            return m_dorbelioVersion;
        }
    }

    public static int Gpib32Status
    {
        // 99 is returned when the value is absent or unreadable.
        get { return GetValueStatic("Gpib32Status", 99); }
        set { SetValueStatic("Gpib32Status", value); }
    }

    public static int Gpib32StatusSysWow64
    {
        get { return GetValueStatic("Gpib32StatusSysWow64", 99); }
        set { SetValueStatic("Gpib32StatusSysWow64", value); }
    }

    public static int VisaPresentDword
    {
        // Read-only property; 0 when the value is absent.
        get { return GetValueStatic("IOLibrariesVisaPresent", 0); }
    }

    public static bool RebootOccurred
    {
        get { return GetValueStatic("RebootOccurred", false); }
        set { SetValueStatic("RebootOccurred", value); }
    }

    public static bool RebootRequired
    {
        get { return GetValueStatic("RebootRequired", false); }
        set { SetValueStatic("RebootRequired", value); }
    }
    #endregion

    #region ENUMs
    /// <summary>
    /// Tells InitIoRegistry which path to build, whether to open it writable and which registry
    /// view to use. CurrentVersion modes take their names from the locator, while BaseDir modes use
    /// fixed names and are always read-only. A 32 suffix adds the redirect node in a 64-bit
    /// process, and the 64 suffix opens the 64-bit view.
    /// </summary>
    private enum IoRegistrySelect
    {
        CurrentVersionPathReadWrite,
        CurrentVersionPathReadOnly,
        CurrentVersionPathReadOnly32,
        CurrentVersionPathReadWrite32,
        BaseDirPathReadOnly,
        BaseDirPathReadOnly32,
        BaseDirPathReadOnly64
    }
    #endregion
}
