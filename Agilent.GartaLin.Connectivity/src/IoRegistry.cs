/*
 * Wraps a writable HKEY_LOCAL_MACHINE key for the connection software's settings. The public
 * constructor finds the settings root from two names stored at a fixed location. CreateSubKey and
 * OpenSubkey wrap child keys in new instances, and each instance owns its own handle and must be
 * disposed. Every operation first checks IsValid and passes exceptions to IoLog.Error instead of
 * throwing, so callers get empty arrays, null or defaults rather than exceptions.
 */
using System;
using Microsoft.Win32;

namespace Agilent.GartaLin.Connectivity
{
    public class IoRegistry : IDisposable
    {
        /// <summary>
        /// Builds the root path from the mfgName and keyName values, so A and B give
        /// SOFTWARE\A\B\CurrentVersion, then opens it for writing. If the lookup key is missing,
        /// OpenSubKey returns null and the next GetValue throws, which lands in the catch and
        /// leaves the instance invalid. If only the final path is missing, m_regKey is simply null.
        /// </summary>
        public IoRegistry() {
            try {
                RegistryKey libsKey = Registry.LocalMachine.OpenSubKey(m_IoLibsRegLocPath);
                string mfgString = (string)libsKey.GetValue("mfgName");
                string keyString = (string)libsKey.GetValue("keyName");
                libsKey.Close();
                m_ioRootPath = "SOFTWARE\\" + mfgString + "\\" + keyString + "\\CurrentVersion";
                m_regKey = Registry.LocalMachine.OpenSubKey(m_ioRootPath, true);
            }
            catch (System.Exception ex) {
                m_ioRootPath = null;
                m_regKey = null;
                IoLog.Error(ex.ToString(), "IoRegistry.IoRegistry()");
            }
        }

        /// <summary>
        /// Used only by CreateSubKey and OpenSubkey, which check the parent's IsValid first, so
        /// ioRegKey.m_regKey is non-null here. With createNewKey true the subkey is created or
        /// opened; with false it is only opened writable, and an absent subkey gives a null key. A
        /// child never sets m_ioRootPath, so IORegRootName is null for it.
        /// </summary>
        private IoRegistry(IoRegistry ioRegKey, string subKeyName, bool createNewKey) {
            try {
                m_subKeyName = subKeyName;
                if (createNewKey) {
                    m_regKey = ioRegKey.m_regKey.CreateSubKey(subKeyName);
                }
                else {
                    m_regKey = ioRegKey.m_regKey.OpenSubKey(subKeyName, true);
                }
            }
            catch (System.Exception ex) {
                m_subKeyName = string.Empty;
                m_regKey = null;
                IoLog.Error(ex.ToString(), "IoRegistry.IoRegistry(...)");
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the key at most once. After this, IsValid stays false, so every later call on the
        /// instance does nothing or returns its default.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!m_disposed) {
                if (null != m_regKey) {
                    m_regKey.Close();
                    m_regKey = null;
                }
            }
            m_disposed = true;
        }

        ~IoRegistry() {
            Dispose(false);
        }

        public bool IsValid {
            get {
                bool valid = false;
                if (!m_disposed) {
                    valid = (null != m_regKey);
                }
                return valid;
            }
        }

        public string SubKeyName {
            get {
                return m_subKeyName;
            }
        }

        public string IORegRootName {
            get {
                return m_ioRootPath;
            }
        }

        /// <summary>
        /// Returns null rather than an invalid wrapper, both when this instance is invalid and when
        /// the child could not be created. A non-null result therefore always holds an open key,
        /// and the caller must dispose it.
        /// </summary>
        public IoRegistry CreateSubKey(string subKeyName) {
            IoRegistry newKey = null;
            if (IsValid) {
                newKey = new IoRegistry(this, subKeyName, true);
                if (!newKey.IsValid)
                    newKey = null;
            }
            return newKey;
        }

        /// <summary>
        /// Same contract as CreateSubKey, except that a missing subkey yields null instead of being
        /// created.
        /// </summary>
        public IoRegistry OpenSubkey(string subKeyName) {
            IoRegistry newKey = null;
            if (IsValid) {
                newKey = new IoRegistry(this, subKeyName, false);
                if (!newKey.IsValid)
                    newKey = null;
            }
            return newKey;
        }

        public void DeleteSubKeyTree(string subKeyName) {
            if (IsValid) {
                try {
                    m_regKey.DeleteSubKeyTree(subKeyName);
                }
                catch (System.Exception ex) {
                    IoLog.Error(ex.ToString(), "IoRegistry.DeleteSubKeyTree");
                }
            }
        }

        public void DeleteValue(string valueName) {
            if (IsValid) {
                try {
                    // The false argument makes a missing value a no-op rather than an exception.
                    m_regKey.DeleteValue(valueName, false);
                }
                catch (System.Exception ex) {
                    IoLog.Error(ex.ToString(), "IoRegistry.DeleteValue");
                }
            }
        }

        /// <summary>
        /// Returns an empty array, never null, when the key is invalid or listing fails, so callers
        /// can loop over the result without a null check.
        /// </summary>
        public string[] GetSubKeyNames() {
            string[] names = new string[0];
            if (IsValid) {
                try {
                    names = m_regKey.GetSubKeyNames();
                }
                catch (System.Exception ex) {
                    IoLog.Error(ex.ToString(), "IoRegistry.GetSubKeyNames");
                }
            }
            return names;
        }

        public string[] GetValueNames() {
            string[] names = new string[0];
            if (IsValid) {
                try {
                    names = m_regKey.GetValueNames();
                }
                catch (System.Exception ex) {
                    IoLog.Error(ex.ToString(), "IoRegistry.GetValueNames");
                }
            }
            return names;
        }

        public object GetValueObject(string valueName) {
            object valObj = null;
            if (IsValid) {
                try {
                    valObj = m_regKey.GetValue(valueName);
                }
                catch (System.Exception ex) {
                    IoLog.Error(ex.ToString(), "IoRegistry.GetValueObject");
                }
            }
            return valObj;
        }

        /// <summary>
        /// Strings pass through, integers are formatted as text, and binary data yields only its
        /// first byte as a decimal number, so the bytes {7, 9} read as "7". A missing value or any
        /// other stored type returns defaultValue.
        /// </summary>
        public string GetValue(string valueName, string defaultValue) {
            string strVal = defaultValue;
            object valObj = GetValueObject(valueName);
            if (null != valObj) {
                if (valObj.GetType() == typeof(string)) {
                    strVal = (string)valObj;
                }
                else if (valObj.GetType() == typeof(int)) {
                    strVal = ((int)valObj).ToString();
                }
                else if (valObj.GetType() == typeof(byte[])) {
                    byte[] byteVal = (byte[])valObj;
                    int val = byteVal[0];
                    strVal = val.ToString();
                }
            }
            return strVal;
        }

        /// <summary>
        /// String data is parsed with Convert.ToInt32, so "12" gives 12, while "abc" or an
        /// out-of-range number is swallowed and leaves defaultValue. Binary data gives its first
        /// byte, which pairs with SetValue(string, byte): storing 5 writes {5} and reads back as 5.
        /// </summary>
        public int GetValue(string valueName, int defaultValue) {
            int intVal = defaultValue;
            object valObj = GetValueObject(valueName);
            if (null != valObj) {
                if (valObj.GetType() == typeof(string)) {
                    try {
                        intVal = System.Convert.ToInt32(valObj);
                    }
                    catch {
                    }
                }
                else if (valObj.GetType() == typeof(int)) {
                    intVal = (int)valObj;
                }
                else if (valObj.GetType() == typeof(byte[])) {
                    byte[] byteVal = (byte[])valObj;
                    intVal = byteVal[0];
                }
            }
            return intVal;
        }

        /// <summary>
        /// RegistryKey.SetValue picks the stored kind from the runtime type: an int becomes a
        /// DWORD, a string a string value and a byte array binary data. The typed overloads below
        /// rely on this.
        /// </summary>
        public void SetValueObject(string valueName, object valueData) {
            if (IsValid) {
                try {
                    m_regKey.SetValue(valueName, valueData);
                }
                catch (System.Exception ex) {
                    IoLog.Error(ex.ToString(), "IoRegistry.SetValueObject");
                }
            }
        }

        public void SetValue(string valueName, string valueData) {
            this.SetValueObject(valueName, valueData);
        }

        public void SetValue(string valueName, int valueData) {
            this.SetValueObject(valueName, valueData);
        }

        public void SetValue(string valueName, byte valueData) {
            byte[] byteArray = new byte[1];
            byteArray[0] = valueData;
            this.SetValueObject(valueName, byteArray);
        }

        /// <summary>
        /// Matches names case-insensitively by lowering both sides; an invalid key gives an empty
        /// name list and therefore false.
        /// </summary>
        public bool ValueExists(string valueName) {
            string [] names = this.GetValueNames();
            bool found = false;
            foreach (string name in names) {
                if (name.ToLower() == valueName.ToLower()) {
                    found = true;
                    break;
                }
            }
            return found;
        }

        public bool SubKeyExists(string subKeyName) {
            string[] names = this.GetSubKeyNames();
            bool found = false;
            foreach (string name in names) {
                if (name.ToLower() == subKeyName.ToLower()) {
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Checks whether the Adobe registry key exists.
        /// Only the registry is checked, not whether the reader is installed.
        /// </summary>
        /// <returns>Returns true if the registry key exists, otherwise returns false.</returns>
        public static bool AdobeReaderRegistryKeyExists {
            get {
                bool exists = false;
                try {
                    // Opens the key read-only just to test that it is present; any exception, such
                    // as denied access, is swallowed and reported as false.
                    using (RegistryKey adobeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Adobe")) {
                        if (adobeKey != null) {
                            exists = true;
                        }
                    }
                }
                catch { }
                return exists;
            }
        }
        /// <summary>
        /// This function reads the IOControlHidden registry value.
        /// </summary>
        public static int IoControlHiddenRegistryValue {
            // Opens a fresh root instance for each read and disposes it at once; if the root
            // cannot be opened or the value is absent, the result is 0.
            get {
                int visibility;
                using (IoRegistry registry = new IoRegistry()) {
                    visibility = registry.GetValue("IOControlHidden", 0);
                }

                return visibility;
            }
        }

        private bool m_disposed = false;

        /// <summary>
        /// Fixed lookup key holding the mfgName and keyName values that the public constructor
        /// joins into m_ioRootPath.
        /// </summary>
        private string m_IoLibsRegLocPath = @"SOFTWARE\Agilent\IO Libraries";

        /// <summary>
        /// Owned by this instance and closed only by Dispose; null marks a failed open and makes
        /// IsValid false.
        /// </summary>
        private Microsoft.Win32.RegistryKey m_regKey = null;

        private string m_ioRootPath = null;

        private string m_subKeyName = string.Empty;
    }
}
