/*
 * Wraps one key under the suite's CurrentVersion path in HKLM and offers typed reads and writes
 * that never throw. The chosen constructor decides which key InitIoRegistry opens: the process's
 * own view, the 32-bit Wow6432Node branch or the 64-bit view, either read-only or writable.
 * CreateSubKey and OpenSubkey return new wrappers for child keys, or null on failure, and each
 * wrapper owns its key until it is disposed. The GetValue overloads convert string, DWORD and
 * binary data to the requested type, falling back to a caller default. The static members open a
 * short-lived wrapper for each call and cache the install directories and the version string.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Connectivity.CommonOsAbstractions
{
    // this class uses unmanaged resources (registry keys)
    internal class IoRegistry : IIoRegistry, IDisposable
    {
        private bool m_disposed = false;

        /// <summary>
        /// Null whenever opening failed; IsValid checks it, and every read or write is skipped
        /// while it is null.
        /// </summary>
        private RegistryKey m_regKey = null;

        /// <summary>
        /// Selects the path and access that InitIoRegistry uses. The "32" entries insert
        /// Wow6432Node in a 64-bit process, and BaseDirPathReadOnly64 opens the 64-bit registry
        /// view.
        /// </summary>
        private enum IoRegistrySelect
        {
            CurrentVersionPathReadWrite,
            CurrentVersionPathReadOnly,
            CurrentVersionPathReadOnly32,
            CurrentVersionPathReadWrite32,

            BaseDirPathReadOnly,
            BaseDirPathReadOnly32,
            BaseDirPathReadOnly64,
        }

        private string m_IoLibsRegLocPath = @"SOFTWARE\Keysight\IO Libraries Suite";

        /// <summary>
        /// Full path opened by InitIoRegistry, exposed as IORegRootName and reset to empty if
        /// opening fails; m_subKeyName is set only for child wrappers.
        /// </summary>
        private string m_ioRootPath = String.Empty;
        private string m_subKeyName = String.Empty;

        /// <summary>
        /// Opens the CurrentVersion key writable in the process's own registry view.
        /// </summary>
        public IoRegistry()
        {
            InitIoRegistry(IoRegistrySelect.CurrentVersionPathReadWrite);
        }

        // this constructor is private so only this class can utilize it to open/create a registry key.
        private IoRegistry(IoRegistrySelect path)
        {
            InitIoRegistry(path);
        }

        /// <summary>
        /// Builds "SOFTWARE\{subKeys}{company}\{product}\CurrentVersion" and opens it under HKLM.
        /// For example, CurrentVersionPathReadOnly32 in a 64-bit process gives
        /// "SOFTWARE\Wow6432Node\&lt;company&gt;\&lt;product&gt;\CurrentVersion" opened read-only,
        /// while a 32-bit process uses the plain path. Any exception leaves the wrapper invalid
        /// instead of propagating.
        /// </summary>
        private void InitIoRegistry(IoRegistrySelect path)
        {
            try
            {
                RegistryKey baseRegKey = Registry.LocalMachine;

                RegistryKey regKey = baseRegKey.OpenSubKey(m_IoLibsRegLocPath);

                string company = "Keysight";
                string product = "IO Libraries Suite";

                string subKeys = String.Empty;

                // prepare for default value of plain registry request
                bool createNew = false;

                if (regKey != null) regKey.Close();

                string pathName = "SOFTWARE\\{0}{1}\\{2}\\CurrentVersion";

                // Every case uses the same company and product names; the cases differ only in the
                // Wow6432Node prefix, the base view and write access.
                switch (path)
                {
                    case IoRegistrySelect.BaseDirPathReadOnly:
                        company = "Keysight";
                        product = "IO Libraries Suite";
                        break;

                    case IoRegistrySelect.BaseDirPathReadOnly32:
                        company = "Keysight";
                        product = "IO Libraries Suite";
                        // IntPtr is 8 bytes only in a 64-bit process, and only there is the
                        // explicit Wow6432Node prefix needed to reach the 32-bit data.
                        if (Marshal.SizeOf(typeof(IntPtr)) > 4)
                        {
                            subKeys = "Wow6432Node\\";
                        }
                        break;

                    case IoRegistrySelect.BaseDirPathReadOnly64:
                        company = "Keysight";
                        product = "IO Libraries Suite";
                        // Opening the 64-bit view explicitly reaches the native data even from a
                        // 32-bit process on 64-bit Windows.
                        baseRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                        break;

                    case IoRegistrySelect.CurrentVersionPathReadOnly32:
                        company = "Keysight";
                        if (Marshal.SizeOf(typeof(IntPtr)) > 4){
                            subKeys = "Wow6432Node\\";
                        }
                        break;

                    case IoRegistrySelect.CurrentVersionPathReadWrite32:
                    {
                        company = "Keysight";
                        if (Marshal.SizeOf(typeof(IntPtr)) > 4)
                        {
                            subKeys = "Wow6432Node\\";
                        }
                        createNew = true;
                        break;
                    }
                    case IoRegistrySelect.CurrentVersionPathReadWrite:
                        createNew = true;
                        break;

                    case IoRegistrySelect.CurrentVersionPathReadOnly:
                        break;

                    default:
                        createNew = true;
                        break;
                }

                m_ioRootPath = String.Format(pathName, subKeys, company, product);
                // createNew is passed to OpenSubKey as its writable flag. The key is only opened,
                // never created, so a missing path gives a null key and an invalid wrapper.
                m_regKey = baseRegKey.OpenSubKey(m_ioRootPath, createNew);

            }
            catch (Exception exc)
            {
                string excMessage = exc.ToString(); // line break here for viewing during exception.
                string debugString = String.Format("m_ioRootPath = '{0}'\n{1}", m_ioRootPath, excMessage);

                // Cleared so that after a failure IsValid reports false and IORegRootName is
                // empty.
                m_ioRootPath = String.Empty;
                m_regKey = null;
            }
        }

        // this constructor is private so only this class can utilize it to open/create a registry key.
        private IoRegistry(IoRegistry ioRegKey, string subKeyName, bool createNewKey)
        {
            // When createNewKey is set, CreateSubKey opens the child if it already exists or
            // creates it, writable in both cases. Otherwise the child must already exist and is
            // opened writable. The parent must be valid, which CreateSubKey and OpenSubkey check
            // first.
            try
            {
                m_subKeyName = subKeyName;
                if (createNewKey)
                {
                    m_regKey = ioRegKey.m_regKey.CreateSubKey(subKeyName);
                }
                else
                {
                    m_regKey = ioRegKey.m_regKey.OpenSubKey(subKeyName, true);
                }
            }
            catch (Exception)
            {
                m_subKeyName = String.Empty;
                m_regKey = null;

            }
        }

        #region "IDisposable implementation"
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the key only once; later calls and the finalizer do nothing, and IsValid reports
        /// false afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (m_regKey != null)
                {
                    m_regKey.Close();
                    m_regKey = null;
                }
            }
            m_disposed = true;
        }

        ~IoRegistry()
        {
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// False after Dispose or when the key could not be opened.
        /// </summary>
        public bool IsValid
        {
            get
            {
                bool valid = false;
                if (!m_disposed)
                {
                    valid = (m_regKey != null);
                }
                return valid;
            }
        }

        public string SubKeyName
        {
            get
            {
                return m_subKeyName;
            }
        }

        public string IORegRootName
        {
            get
            {
                return m_ioRootPath;
            }
        }

        /// <summary>
        /// Returns a new wrapper that the caller must dispose, or null if this wrapper is invalid
        /// or creation failed.
        /// </summary>
        public IIoRegistry CreateSubKey(string subKeyName)
        {
            IIoRegistry newKey = null;

            if (this.IsValid)
            {
                newKey = new IoRegistry(this, subKeyName, true);

                // failure creating the subkey
                if (!newKey.IsValid)
                {
                    newKey = null;
                }
            }
            return newKey;
        }

        /// <summary>
        /// Like CreateSubKey but never creates the child, so a missing child yields null.
        /// </summary>
        public IIoRegistry OpenSubkey(string subKeyName)
        {
            IIoRegistry newKey = null;

            if (this.IsValid)
            {
                newKey = new IoRegistry(this, subKeyName, false);

                // failure opening the subkey
                if (!newKey.IsValid)
                {
                    newKey = null;
                }
            }
            return newKey;
        }

        /// <summary>
        /// Removes the child and all its descendants; a missing child or any other failure is
        /// ignored.
        /// </summary>
        public void DeleteSubKeyTree(string subKeyName)
        {
            if (IsValid)
            {
                try
                {
                    m_regKey.DeleteSubKeyTree(subKeyName);
                }
                catch
                {
                }
            }
        }


        public void DeleteValue(string valueName)
        {
            if (IsValid)
            {
                try
                {
                    // Passing false means a missing value does not raise an error.
                    m_regKey.DeleteValue(valueName, false);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns an empty array rather than null when the wrapper is invalid or the read fails,
        /// so callers can always enumerate the result.
        /// </summary>
        public string[] GetSubKeyNames()
        {
            string[] subKeys = new string[0];

            if (IsValid)
            {
                try
                {
                    subKeys = m_regKey.GetSubKeyNames();
                }
                catch (Exception)
                {
                };
            }

            return subKeys;

        }

        public string[] GetValueNames()
        {
            string[] valueNames = new string[0];

            if (IsValid)
            {
                try
                {
                    // The unnamed default value is listed under an empty name and is filtered out,
                    // so ValueExists never matches it.
                    valueNames = m_regKey.GetValueNames();

                    // remove empty keys = name key exists but no content aka "empty string"
                    valueNames = valueNames.Where(x => !String.IsNullOrEmpty(x)).ToArray();
                }
                catch (Exception)
                {
                };
            }

            return valueNames;
        }


        /// <summary>
        /// Returns the raw value as the registry gives it (string, Int32, byte[] and so on), or
        /// null when the wrapper is invalid or the value is missing or unreadable.
        /// </summary>
        public object GetValueObject(string valueName)
        {
            object value = null;
            if (IsValid)
            {
                try
                {
                    value = m_regKey.GetValue(valueName);
                }
                catch (Exception)
                {
                }
            }
            return value;
        }

        /// <summary>
        /// Strings are returned as stored, DWORDs in decimal, and binary data by its first byte
        /// only, so {5, 0} gives "5". Other kinds, such as QWORD or multi-string, keep the default.
        /// </summary>
        public string GetValue(string valueName, string defaultValue)
        {
            string valueData = defaultValue;

            object value = GetValueObject(valueName);

            if (value != null)
            {
                if (value.GetType() == typeof(string))
                {
                    valueData = (string)value;
                }
                else if (value.GetType() == typeof(Int32))
                {
                    valueData = ((Int32)value).ToString();
                }
                // deprecated, may cause unknown data to be back-flushed to registry keys
                else if (value.GetType() == typeof(byte[]) && ((byte[])value).Length > 0)
                {
                    Int32 temp = ((byte[])value)[0];
                    valueData = temp.ToString();
                }
            }
            return valueData;
        }

        /// <summary>
        /// Strings are parsed as decimal, so "42" gives 42 and "abc" keeps the default. DWORDs are
        /// returned as stored, and binary data gives its first byte.
        /// </summary>
        public Int32 GetValue(string valueName, Int32 defaultValue)
        {
            Int32 valueData = defaultValue;

            object value = GetValueObject(valueName);

            if (value != null)
            {
                if (value.GetType() == typeof(string))
                {
                    try
                    {
                        valueData = Convert.ToInt32(value);
                    }
                    catch { }
                }
                else if (value.GetType() == typeof(Int32))
                {
                    valueData = (Int32)value;
                }
                // deprecated, may cause unknown data to be back-flushed to registry keys
                else if (value.GetType() == typeof(byte[]) && ((byte[])value).Length > 0)
                {
                    valueData = ((byte[])value)[0];
                }
            }
            return valueData;
        }

        /// <summary>
        /// Accepts numeric text ("0" is false, any other integer true) and, ignoring case and
        /// surrounding spaces, "true"/"yes" or "false"/"no"; other text such as "maybe" keeps the
        /// default. DWORDs and the first binary byte count as true when they are nonzero.
        /// </summary>
        public bool GetValue(string valueName, bool defaultValue)
        {
            bool valueData = defaultValue;

            object value = GetValueObject(valueName);

            if (value != null)
            {
                if (value.GetType() == typeof(string))
                {
                    try
                    {
                        string testValue = ((string)value).Trim().ToLower();

                        int resultValue;
                        if (Int32.TryParse(testValue, out resultValue))
                        {
                            valueData = resultValue != 0;
                        }
                        else if (testValue == "true" || testValue == "yes")
                        {
                            valueData = true;
                        }
                        else if (testValue == "false" || testValue == "no")
                        {
                            valueData = false;
                        }
                     }
                    catch { }
                }
                else if (value.GetType() == typeof(int))
                {
                    valueData = ((int)value) != 0;
                }
                // deprecated, may cause unknown data to be back-flushed to registry keys
                else if (value.GetType() == typeof(byte[]) && ((byte[])value).Length > 0)
                {
                    valueData = ((byte[])value)[0] != 0;
                }
            }
            return valueData;
        }


        /// <summary>
        /// Any failure, such as writing through a read-only wrapper, is swallowed, so a write can
        /// fail without notice.
        /// </summary>
        public void SetValueObject(string valueName, object valueData)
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

        public void SetValue(string valueName, string valueData)
        {
            SetValueObject(valueName, valueData);
        }

        public void SetValue(string valueName, Int32 valueData)
        {
            // An Int32 is stored as a DWORD.
            SetValueObject(valueName, valueData);
        }

        public void SetValue(string valueName, bool valueData)
        {
            // A bool is not a registry type, so RegistryKey stores its text "True" or "False" as a
            // string, which GetValue(string, bool) parses back.
            SetValueObject(valueName, valueData);
        }

        // byte second class support
        // no roaming, no auto-binary convert
        public void SetValue(string valueName, byte valueData)
        {
            // Stored as a one-byte binary value, which the GetValue overloads read back from its
            // first byte.
            SetValueObject(valueName, new byte[] { valueData });
        }

        /// <summary>
        /// Compares names case-insensitively, as the registry does. Returns false when the wrapper
        /// is invalid, because the name list is then empty.
        /// </summary>
        public bool ValueExists(string valueName)
        {
            string[] valueNames = GetValueNames();
            bool exists = false;

            foreach (string value in valueNames)
            {
                if (value.ToLower() == valueName.ToLower())
                {
                    exists = true;
                    break;
                }
            }
            return exists;
        }

        /// <summary>
        /// Same check, applied to child key names.
        /// </summary>
        public bool SubKeyExists(string subKeyName)
        {
            string[] subKeyNames = GetSubKeyNames();
            bool exists = false;

            foreach (string value in subKeyNames)
            {
                if (value.ToLower() == subKeyName.ToLower())
                {
                    exists = true;
                    break;
                }
            }
            return exists;
        }
        #region static_members

        /// <summary>
        /// Each static helper opens a fresh read-only wrapper, reads one value and disposes the
        /// wrapper, so no key stays open between calls.
        /// </summary>
        private static string GetSamplesDirInstallPath()
        {
            string path = String.Empty;

            using (IoRegistry ioReg = new IoRegistry(IoRegistrySelect.CurrentVersionPathReadOnly32))
            {
                path = ioReg.GetValue("SamplesDir", String.Empty);
            }
            return path;
        }

        private static string GetInstallPath()
        {
            string path = String.Empty;

            using (IoRegistry ioReg = new IoRegistry(IoRegistrySelect.BaseDirPathReadOnly))
            {
                path = ioReg.GetValue("BaseDir", String.Empty);
            }
            return path;
        }

        private static string Get32BitInstallPath()
        {
            string path = String.Empty;

            using (IoRegistry ioReg = new IoRegistry(IoRegistrySelect.BaseDirPathReadOnly32))
            {
                path = ioReg.GetValue("BaseDir", String.Empty);
            }
            return path;
        }

        private static string Get64BitInstallPath()
        {
            string path = String.Empty;

            using (IoRegistry ioReg = new IoRegistry(IoRegistrySelect.BaseDirPathReadOnly64))
            {
                path = ioReg.GetValue("BaseDir", String.Empty);
            }
            return path;
        }

        /// <summary>
        /// The static value accessors use the CurrentVersion key in the process's own view, writable
        /// by default; the bool read opens it read-only.
        /// </summary>
        private static string GetValueStatic(string keyName, string defaultValue)
        {
            string value = String.Empty;
            using (IoRegistry ioReg = new IoRegistry())
            {
                value = ioReg.GetValue(keyName, defaultValue);
            }
            return value;
        }

        private static Int32 GetValueStatic(string keyName, Int32 defaultValue)
        {
            Int32 value = 0;
            using (IoRegistry ioReg = new IoRegistry())
            {
                value = ioReg.GetValue(keyName, defaultValue);
            }
            return value;
        }

        private static bool GetValueStatic(string keyName, bool defaultValue)
        {
            bool value = false;
            using (IoRegistry ioReg = new IoRegistry(IoRegistrySelect.CurrentVersionPathReadOnly))
            {
                value = ioReg.GetValue(keyName, defaultValue);
            }
            return value;
        }
        private static void SetValueStatic(string valueName, string valueData)
        {
            using (IoRegistry ioReg = new IoRegistry())
            {
                ioReg.SetValueObject(valueName, valueData);
            }
        }
        private static void SetValueStatic(string valueName, Int32 valueData)
        {
            using (IoRegistry ioReg = new IoRegistry())
            {
                ioReg.SetValueObject(valueName, valueData);
            }
        }
        private static void SetValueStatic(string valueName, bool valueData)
        {
            using (IoRegistry ioReg = new IoRegistry())
            {
                ioReg.SetValueObject(valueName, valueData);
            }
        }

        public static string ProgramSamplesInstallDir
        {
            get
            {
                return GetSamplesDirInstallPath();
            }
        }
        /// <summary>
        /// Cached in m_baseDir after the first non-empty read. An empty result is read again on the
        /// next call, because empty marks "not loaded".
        /// </summary>
        static public string DorbelioInstallDir
        {
            get
            {
                if (m_baseDir == String.Empty)
                {
                    m_baseDir = GetInstallPath();
                }
                return m_baseDir;
            }
        }
        /// <summary>
        /// Not cached; reads the registry on every access.
        /// </summary>
        static public string DorbelioInstallDir32
        {
            get
            {
                return Get32BitInstallPath();
            }
        }

        static public string DorbelioInstallDir64
        {
            get
            {
                if (m_baseDir64 == String.Empty)
                {
                    m_baseDir64 = Get64BitInstallPath();
                }
                return m_baseDir64;
            }
        }

        /// <summary>
        /// Reads and writes through the default key. The setter stores the bool as text, which the
        /// getter parses back.
        /// </summary>
        static public bool CdfDriverPresent
        {
            get
            {
                return GetValueStatic("CdfDriverPresent", false);
            }
            set
            {
                SetValueStatic("CdfDriverPresent", value);
            }
        }
        #endregion

        // presentation/human readable "CurrentVersion" subkey
        static public string DORBELIOVersionString
        {
            // Opens the path read-only in the process's own view without using the wrapper, then
            // caches the string. A missing key or value gives an empty string, which is read again
            // on the next access.
            get
            {
                if (String.IsNullOrEmpty(m_dorbelioVersion))
                {
                    string regPath = @"SOFTWARE\Keysight\IO Libraries Suite\CurrentVersion";
                    string valueName = "CurrentVersion";
                    string retVal = String.Empty;
                    using (var rk = Registry.LocalMachine.OpenSubKey(regPath))
                    {
                        if (rk != null)
                        {
                            retVal = (string)rk.GetValue(valueName);
                            if (retVal == null) { retVal = String.Empty; }
                        }
                    }

                    m_dorbelioVersion = retVal;
                }
                return m_dorbelioVersion;
            }
        }

        /// <summary>
        /// Caches for the static properties; an empty string means not yet loaded.
        /// </summary>
        static private string m_baseDir = String.Empty;
        static private string m_baseDir64 = String.Empty;
        static private string m_dorbelioVersion = String.Empty;

    }
}
