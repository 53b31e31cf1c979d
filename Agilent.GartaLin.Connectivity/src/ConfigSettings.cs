using System.Collections.Specialized;
using System.Configuration;

namespace Agilent.GartaLin.Connectivity
{
	/// <summary>
	/// This class manages application settings in the app.config file, which is
	/// an XML file stored not on the Library, but typically under the Drivers folder,
	/// e.g. D:\...\Drv\Example_Instrumment_Driver\Example_Instrument_Driver_Name\Example_Instrument_Driver_Name.dll.config
	/// </summary>
	public sealed class ConfigSettings
	{
		private NameValueCollection m_Settings;

		/// <summary>
		/// Constructor for the ConfigSettings object. 
		/// </summary>
		public ConfigSettings()
		{
			m_Settings = new NameValueCollection( 16 );
			string Value;
			foreach( string Name in ConfigurationSettings.AppSettings.Keys )
			{
				Value = ConfigurationSettings.AppSettings.Get( Name );
				m_Settings.Set( Name, Value );
			}
		}

		/// <summary>
		/// This method finds the specified settings name in the Xml file.
		/// </summary>
		/// <param name="Name">Specifies the name of the setting</param>
		/// <returns>True/False to indicate whether the specified setting name exists in the application's local configuration file</returns>
		public bool FindSetting( string Name )
		{
			if( Name != null )
			{
				string Value = m_Settings.Get( Name );
				if( Value != null )
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// This method returns a setting's value.
		/// </summary>
		/// <param name="Name">Specifies the name of the setting</param>
		/// <returns>The value of the specified setting. If the Name is not found, returns an empty string.</returns>
		public string GetValue( string Name )
		{
			if( Name != null )
			{
				string Value = m_Settings.Get( Name );
				if( Value == null )
				{
					Value = string.Empty;
				}
				return Value;
			}
			return string.Empty;
		}

		/// <summary>
		/// This method stores a given value as a setting's value.
		/// </summary>
		/// <param name="Name">Specifies the name of the setting</param>
		/// <param name="Value">Specifies the value to store</param>
		public void SetValue( string Name, string Value )
		{
			if( Name != null )
			{
				if( Value == null )
				{
					Value = string.Empty;
				}
				m_Settings.Set( Name, Value );
			}
		}
	}
}
