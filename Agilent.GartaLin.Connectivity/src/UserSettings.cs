/*
 * Keeps named string settings in three separate stores: the all-users common data folder, the
 * local per-user folder and the roaming per-user folder. Each store is read from, and written to,
 * a file called UserSettings.xml in the matching folder that WinForms Application reports.
 * LoadSettings replaces the in-memory stores with the file contents, and the Add, Remove, Find,
 * Get and Set methods work only on memory. Nothing reaches disk until SaveSettings is called.
 * Lookups that take no scope search the user, then local user, then common store. Every read,
 * write and duplicate-add error is logged through IoLog and never thrown to the caller.
 */
using Agilent.GartaLin.Connectivity;
using System;

using System.Windows.Forms;

namespace Agilent.GartaLin.Connectivity
{
    public sealed class UserSettings
    {
        /// <summary>
        /// Each store holds a Settings table keyed by Name. The constructor creates all three, and
        /// LoadSettings creates them again, so the other methods use them without null checks.
        /// </summary>
        SettingsData m_CommonAppData;
        SettingsData m_LocalUserAppData;
        SettingsData m_UserAppData;

        /// <summary>
        /// File name shared by all three stores. Only the folder differs, so every path is the
        /// store's folder, a backslash, then this name, such as CommonAppDataPath\UserSettings.xml.
        /// </summary>
        string m_FileName = "UserSettings.xml";

        /// <summary>
        /// Starts with three empty stores, so lookups before LoadSettings find nothing and
        /// SaveSettings would write empty files.
        /// </summary>
        public UserSettings()
        {
            m_CommonAppData = new SettingsData();
            m_LocalUserAppData = new SettingsData();
            m_UserAppData = new SettingsData();
        }
        
        /// <summary>
        /// Throws away all in-memory settings and reads each store from its file. A store whose
        /// file is missing stays empty. A store whose read fails is logged and left with whatever
        /// ReadXml managed to load. Any Add or Set calls not yet saved are lost.
        /// </summary>
        public void LoadSettings()
        {

            string commonAppData;
            string localUserAppData;
            string userAppData;

            // Application.CommonAppDataPath and the two per-user paths are WinForms properties.
            // They are built again on each call rather than cached.
            commonAppData = Application.CommonAppDataPath + @"\" + m_FileName;
            localUserAppData = Application.LocalUserAppDataPath + @"\" + m_FileName;
            userAppData = Application.UserAppDataPath + @"\" + m_FileName;



            // Each old store is disposed and replaced before reading. Without this, ReadXml would
            // merge file rows into rows already held, and a name loaded twice would clash with the
            // Name key.
            if (m_CommonAppData != null)
            {


                m_CommonAppData.Dispose();

                m_CommonAppData = new SettingsData();

            }

            if (m_LocalUserAppData != null)
            {

                m_LocalUserAppData.Dispose();

                m_LocalUserAppData = new SettingsData();

            }

            if (m_UserAppData != null)
            {

                m_UserAppData.Dispose();

                m_UserAppData = new SettingsData();

            }

            // Reads only when the file exists, so a first run with no saved file is not treated as
            // an error.
            if (System.IO.File.Exists(commonAppData))
            {

                // The catch clauses run from the most specific to the most general: a file access
                // failure, then malformed XML, then anything else. Each is logged with the path
                // and the call carries on, so one bad store does not stop the other two from
                // loading.
                try
                {
                    m_CommonAppData.ReadXml(commonAppData);

                }
                catch (System.IO.IOException ex)
                {

                    string exceptionMessage = string.Format("IO error reading the Common App Data: " +
                        "Path: {0}\n{1}", commonAppData, ex.Message);
                    IoLog.Error(exceptionMessage, "UserSettings.LoadSettings");

                }
                catch (System.Xml.XmlException ex)
                {

                    string exceptionMessage = string.Format("XML error reading the Common App Data: " +
                        "Path: {0}\n{1}", commonAppData, ex.Message);
                    IoLog.Error(exceptionMessage, "UserSettings.LoadSettings");

                }
                catch (System.Exception ex)
                {

                    string exceptionMessage = string.Format("Unknown error reading the Common App Data: " +
                        "Path: {0}\n{1}", commonAppData, ex.Message);
                    IoLog.Error(exceptionMessage, "UserSettings.LoadSettings");

                }

            }

            // Same read and logging pattern as the common store, applied to the local
            // (non-roaming) per-user file.
            if (System.IO.File.Exists(localUserAppData))
            {

                try
                {
                    m_LocalUserAppData.ReadXml(localUserAppData);

                }
                catch (System.IO.IOException ex)
                {

                    string exceptionMessage = string.Format("IO error writing the Local User App Data: " +
                        "Path: {0}\n{1}", localUserAppData, ex.Message);
                    IoLog.Error(exceptionMessage, "UserSettings.LoadSettings");

                }
                catch (System.Xml.XmlException ex)
                {

                    string exceptionMessage = string.Format("XML error writing the Local User App Data: " +
                        "Path: {0}\n{1}", localUserAppData, ex.Message);
                    IoLog.Error(exceptionMessage, "UserSettings.LoadSettings");

                }
                catch (System.Exception ex)
                {

                    string exceptionMessage = string.Format("Unknown error reading the Local User App Data: " +
                        "Path: {0}\n{1}", localUserAppData, ex.Message);
                    IoLog.Error(exceptionMessage, "UserSettings.LoadSettings");

                }

            }

            // Same pattern again for the roaming per-user file. This is the store checked first by
            // the lookups that take no scope.
            if (System.IO.File.Exists(userAppData))
            {
                try
                {
                    m_UserAppData.ReadXml(userAppData);

                }
                catch (System.IO.IOException ex)
                {

                    string exceptionMessage = string.Format("IO error writing the User App Data: " +
                        "Path: {0}\n{1}", userAppData, ex.Message);
                    IoLog.Error(exceptionMessage, "UserSettings.LoadSettings");

                }
                catch (System.Xml.XmlException ex)
                {

                    string exceptionMessage = string.Format("XML error writing the User App Data: " +
                        "Path: {0}\n{1}", userAppData, ex.Message);
                    IoLog.Error(exceptionMessage, "UserSettings.LoadSettings");

                }
                catch (System.Exception ex)
                {

                    string exceptionMessage = string.Format("Unknown error reading the User App Data: " +
                        "Path: {0}\n{1}", userAppData, ex.Message);
                    IoLog.Error(exceptionMessage, "UserSettings.LoadSettings");

                }

            }
        }


        /// <summary>
        /// Writes all three stores to their files, including empty ones, so an empty store
        /// overwrites any earlier file with an empty file. Each write has its own try block, so a
        /// failure in one store is logged and the other two are still written.
        /// </summary>
        public void SaveSettings()
        {

            string commonAppData;
            string localUserAppData;
            string userAppData;

            commonAppData = Application.CommonAppDataPath + @"\" + m_FileName;
            localUserAppData = Application.LocalUserAppDataPath + @"\" + m_FileName;
            userAppData = Application.UserAppDataPath + @"\" + m_FileName;

            try
            {
                // WriteSchema puts the table schema into the file next to the rows, so
                // LoadSettings can rebuild the table structure from the file alone.
                m_CommonAppData.WriteXml(commonAppData, System.Data.XmlWriteMode.WriteSchema);

            }
            catch (System.Exception ex)
            {

                string exceptionMessage = string.Format("The Common App Data settings could not be written: " +
                    "Path: {0}\n{1}", commonAppData, ex.Message);
                IoLog.Error(exceptionMessage, "SettingsManager.SaveSettings");

            }

            try
            {
                m_LocalUserAppData.WriteXml(localUserAppData, System.Data.XmlWriteMode.WriteSchema);

            }
            catch (System.Exception ex)
            {

                string exceptionMessage = string.Format("The Local User App Data settings could not be written: " +
                    "Path: {0}\n{1}", localUserAppData, ex.Message);
                IoLog.Error(exceptionMessage, "SettingsManager.SaveSettings");

            }

            try
            {
                m_UserAppData.WriteXml(userAppData, System.Data.XmlWriteMode.WriteSchema);

            }
            catch (System.Exception ex)
            {

                string exceptionMessage = string.Format("The User App Data settings could not be written: " +
                    "Path: {0}\n{1}", userAppData, ex.Message);
                IoLog.Error(exceptionMessage, "SettingsManager.SaveSettings");

            }
        }

        /// <summary>
        /// Adds a new name and value to the chosen store only. It never overwrites: if the name
        /// already exists in that store, the call logs an error and leaves the old value. To change
        /// an existing value, use SetValue. A scope value that matches no case does nothing.
        /// </summary>
        public void AddSetting(string Name, string Value, SettingsScope Type)
        {

            string exceptionMessage;


            switch (Type)
            {

                case SettingsScope.UserAppData:

                    // FindByName returns null when no row has this name. The check matters because
                    // adding a second row with the same key would be rejected by the table.
                    if ((m_UserAppData.Settings.FindByName(Name) == null))
                    {
                        m_UserAppData.Settings.AddSettingsRow(Name, Value);

                    }
                    else
                    {

                        // The same name may exist in other stores. Duplicates are checked only
                        // inside the chosen store.
                        exceptionMessage = string.Format("Setting already exists {0} = {1} (" + Type.ToString() + ").", Name, Value);
                        IoLog.Error(exceptionMessage, "SettingsManager.AddSetting");


                    }

                    break;

                case SettingsScope.LocalUserAppData:

                    if ((m_LocalUserAppData.Settings.FindByName(Name) == null))
                    {
                        m_LocalUserAppData.Settings.AddSettingsRow(Name, Value);

                    }
                    else
                    {

                        exceptionMessage = string.Format("Setting already exists {0} = {1} (" + Type.ToString() + ").", Name, Value);
                        IoLog.Error(exceptionMessage, "SettingsManager.AddSetting");

                    }

                    break;

                case SettingsScope.CommonAppData:

                    if ((m_CommonAppData.Settings.FindByName(Name) == null))
                    {
                        m_CommonAppData.Settings.AddSettingsRow(Name, Value);

                    }
                    else
                    {
                        exceptionMessage = string.Format("Setting already exists {0} = {1} (" + Type.ToString() + ").", Name, Value);
                        IoLog.Error(exceptionMessage, "SettingsManager.AddSetting");

                    }

                    break;

            }

        }

        /// <summary>
        /// Removes the name from every store that holds it, not just the first match. After this
        /// call, FindSetting(Name) returns false. Names not present anywhere are ignored quietly.
        /// </summary>
        public void RemoveSetting(string Name)
        {

            SettingsData.SettingsRow row = null;

            row = m_UserAppData.Settings.FindByName(Name);
            if ((row != null))
            {
                m_UserAppData.Settings.RemoveSettingsRow(row);


            }

            row = m_LocalUserAppData.Settings.FindByName(Name);
            if ((row != null))
            {

                m_LocalUserAppData.Settings.RemoveSettingsRow(row);
            }

            row = m_CommonAppData.Settings.FindByName(Name);
            if ((row != null))
            {

                m_CommonAppData.Settings.RemoveSettingsRow(row);

            }

        }

        /// <summary>
        /// Removes the name only from the chosen store. Copies of it in the other stores remain, so
        /// an unscoped GetValue may still return a value afterwards.
        /// </summary>
        public void RemoveSetting(string Name, SettingsScope Type)
        {

            SettingsData.SettingsRow row = null;



            switch (Type)
            {

                case SettingsScope.UserAppData:

                    row = m_UserAppData.Settings.FindByName(Name);
                    if ((row != null))
                    {
                        m_UserAppData.Settings.RemoveSettingsRow(row);

                    }
                    break;

                case SettingsScope.LocalUserAppData:

                    row = m_LocalUserAppData.Settings.FindByName(Name);
                    if ((row != null))
                    {

                        m_LocalUserAppData.Settings.RemoveSettingsRow(row);

                    }

                    break;

                case SettingsScope.CommonAppData:

                    row = m_CommonAppData.Settings.FindByName(Name);
                    if ((row != null))
                    {

                        m_CommonAppData.Settings.RemoveSettingsRow(row);

                    }

                    break;

            }

        }

        /// <summary>
        /// True if any store holds the name. It checks user, local user, then common, and returns
        /// at the first hit.
        /// </summary>
        public bool FindSetting(string Name)
        {
            SettingsData.SettingsRow row = null;

            row = m_UserAppData.Settings.FindByName(Name);
            if ((row != null))
            {
                return true;

            }

            row = m_LocalUserAppData.Settings.FindByName(Name);
            if ((row != null))
            {
                return true;

            }

            row = m_CommonAppData.Settings.FindByName(Name);
            if ((row != null))
            {

                return true;

            }

            return false;

        }

        /// <summary>
        /// True only if the chosen store holds the name. An unmatched scope value falls out of the
        /// switch and returns false.
        /// </summary>
        public bool FindSetting(string Name, SettingsScope Type)
        {

            SettingsData.SettingsRow row = null;

            switch (Type)
            {

                case SettingsScope.UserAppData:

                    row = m_UserAppData.Settings.FindByName(Name);
                    if ((row != null))
                    {

                        return true;

                    }

                    break;

                case SettingsScope.LocalUserAppData:

                    row = m_LocalUserAppData.Settings.FindByName(Name);
                    if ((row != null))
                    {

                        return true;


                    }

                    break;

                case SettingsScope.CommonAppData:

                    row = m_CommonAppData.Settings.FindByName(Name);
                    if ((row != null))
                    {

                        return true;

                    }

                    break;

            }

            return false;

        }

        /// <summary>
        /// Returns the value from the first store that holds the name, in the order user, local
        /// user, common. If both the user and common stores hold "Port", the user store's value is
        /// returned. A missing name gives an empty string, which cannot be told apart from a stored
        /// empty value, so call FindSetting when that difference matters.
        /// </summary>
        public string GetValue(string Name)
        {

            SettingsData.SettingsRow row = null;

            row = m_UserAppData.Settings.FindByName(Name);
            if ((row != null))
            {

                return row.Value;

            }

            row = m_LocalUserAppData.Settings.FindByName(Name);
            if ((row != null))
            {

                return row.Value;


            }

            row = m_CommonAppData.Settings.FindByName(Name);
            if ((row != null))
            {

                return row.Value;

            }

            return string.Empty;

        }

        /// <summary>
        /// Reads only from the chosen store and returns an empty string when the name is missing
        /// there or the scope value matches no case.
        /// </summary>
        public string GetValue(string Name, SettingsScope Type)
        {

            SettingsData.SettingsRow row = null;

            switch (Type)
            {

                case SettingsScope.UserAppData:

                    row = m_UserAppData.Settings.FindByName(Name);
                    if ((row != null))
                    {

                        return row.Value;

                    }

                    break;

                case SettingsScope.LocalUserAppData:

                    row = m_LocalUserAppData.Settings.FindByName(Name);
                    if ((row != null))
                    {
                        return row.Value;


                    }

                    break;

                case SettingsScope.CommonAppData:

                    row = m_CommonAppData.Settings.FindByName(Name);
                    if ((row != null))
                    {

                        return row.Value;

                    }

                    break;

            }

            return string.Empty;

        }

        /// <summary>
        /// Unlike GetValue, this does not stop at the first match: every store that holds the name
        /// gets the new value. It never creates a row, so a name missing from all stores is ignored
        /// quietly.
        /// </summary>
        public void SetValue(string Name, string Value)
        {

            SettingsData.SettingsRow row = null;

            row = m_UserAppData.Settings.FindByName(Name);
            if ((row != null))
            {

                row.Value = Value;

                // AcceptChanges marks the edit as committed in memory. It does not write to disk;
                // that still needs SaveSettings.
                m_UserAppData.Settings.AcceptChanges();

            }

            row = m_LocalUserAppData.Settings.FindByName(Name);
            if ((row != null))
            {
                row.Value = Value;

                // Here AcceptChanges is called on the whole store rather than only its Settings
                // table, which commits every pending change in that store.
                m_LocalUserAppData.AcceptChanges();


            }

            row = m_CommonAppData.Settings.FindByName(Name);
            if ((row != null))
            {

                row.Value = Value;

                m_CommonAppData.AcceptChanges();

            }

        }

        /// <summary>
        /// Updates the name only in the chosen store. If the name is missing there, nothing is
        /// changed or added, even when another store holds it.
        /// </summary>
        public void SetValue(string Name, string Value, SettingsScope Type)
        {

            SettingsData.SettingsRow row = null;

            switch (Type)
            {

                case SettingsScope.UserAppData:

                    row = m_UserAppData.Settings.FindByName(Name);
                    if ((row != null))
                    {

                        row.Value = Value;

                        m_UserAppData.Settings.AcceptChanges();

                    }

                    break;

                case SettingsScope.LocalUserAppData:

                    row = m_LocalUserAppData.Settings.FindByName(Name);
                    if ((row != null))
                    {
                        row.Value = Value;

                        // Commits the whole local user store, as in the unscoped overload. The
                        // user store case above commits only its Settings table.
                        m_LocalUserAppData.AcceptChanges();


                    }

                    break;

                case SettingsScope.CommonAppData:

                    row = m_CommonAppData.Settings.FindByName(Name);
                    if ((row != null))
                    {

                        row.Value = Value;

                        m_CommonAppData.AcceptChanges();

                    }

                    break;

            }

        }

    }
}
