/*
<summary>
  Use the SettingsConstants class to create the persisted settings of the instrument 
  driver or program.

  Each setting is added only if it does not already exist; an existing setting
  is left as it is.
</summary>
*/

namespace Agilent.GartaLin.Connectivity
{
    internal sealed class SettingsConstants
    {
        public const string UserSetting_ExampleSettingName =           @"<assembly name>.ExampleSettingName";
        private const string UserSetting_ExampleSettingName_DefaultValue =     "<default value>";
        private const SettingsScope UserSetting_ExampleSettingName_SettingsScope = SettingsScope.CommonAppData;
        
        public const string ConfigSetting_ExampleSettingName =         @"<assembly name>.ExampleSettingNameName";
        private const string ConfigSetting_ExampleSettingName_DefaultValue =   "<default value>";

        /*<summary>
        Call this single method from your driver in order to initialize all the settings.  This will 
        call the individual user and config initialization methods.  
        </summary>*/
        public static void InitializeSettings(SettingsManager settings)
        {
            InitializeUserSettings(settings);
            InitializeConfigSettings(settings);
        }

        private static void InitializeUserSettings(SettingsManager settings)
        {
            if(!settings.UserSettings.FindSetting(SettingsConstants.UserSetting_ExampleSettingName, SettingsConstants.UserSetting_ExampleSettingName_SettingsScope))
            {
                settings.UserSettings.AddSetting(
                    SettingsConstants.UserSetting_ExampleSettingName, 
                    SettingsConstants.UserSetting_ExampleSettingName_DefaultValue,
                    SettingsConstants.UserSetting_ExampleSettingName_SettingsScope);
            }
        }

        private static void InitializeConfigSettings(SettingsManager settings)
        {
            if(!settings.ConfigSettings.FindSetting(SettingsConstants.ConfigSetting_ExampleSettingName))
            {
                settings.ConfigSettings.SetValue(
                    SettingsConstants.ConfigSetting_ExampleSettingName, 
                    SettingsConstants.ConfigSetting_ExampleSettingName_DefaultValue);
            }
        }
    }
}
