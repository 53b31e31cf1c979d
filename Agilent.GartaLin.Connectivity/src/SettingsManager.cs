using System;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Policy;
using System.Security.Principal;

namespace Agilent.GartaLin.Connectivity
{
	/// <summary>
	/// Defines the different scopes of Application Data Settings.
	/// </summary>
	public enum SettingsScope
	{
		///<summary>Application data settings are stored in the user profile 
		///written for the default domain (as specified by IsolatedStorageScope.Domain) 
		///and assembly. Data can be in three formats: roaming, non-roaming, 
		///and Windows Terminal Services.
		///</summary>
		///<remarks>
		///Data is stored in C:\Documents and Settings\UserName\Application Data under Windows.
		///</remarks>
		///<seealso cref="System.Security.Policy.Site"/>
		UserAppData = 0x00,
		
		///<summary>Application context settings are persisted in the user profile 
		///along with the application information (as specified by IsolatedStorageScope.Application) 
		///so that settings can vary on a per-version basis.</summary>
		///<remarks>
		///Data is stored in C:\Documents and Settings\UserName\Local Settings\Application Data under Windows.
		///</remarks>
		///<seealso cref="System.Security.Policy.Site"/>
		LocalUserAppData = 0x01,

		/// <summary>
		/// Application data settings are to be shared across all users,
		/// </summary>
		/// <remarks>
		/// Only write to this with Administrator privileges.
		/// Data is stored in C:\Documents and Settings\All Users\Application Data under Windows.
		/// </remarks>
		CommonAppData = 0x02,
	};

	/// <summary>
	/// Exception type thrown by the SettingsManager class.
	/// </summary>
	public class SettingsManagerException : ApplicationException
	{
		/// <summary>
		/// Initializes a new instance of the SettingsManagerException with a specified error message.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public SettingsManagerException(string message) : base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the SettingsManagerException class with a specified error 
		/// message and a reference to the inner exception that is the cause of this exception.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="inner">The exception that is the cause of the current exception. If the innerException parameter is not a null reference, 
		/// the current exception is raised in a catch block that handles the inner exception.</param>
		public SettingsManagerException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	/// <summary>
	/// Holds the user settings (UserSettings.xml of the three scopes, loaded on creation) and the
	/// application configuration settings.
	/// </summary>
	public sealed class SettingsManager
	{
		private UserSettings m_userSettings = new UserSettings();
		private ConfigSettings m_configSettings = new ConfigSettings();

		public SettingsManager()
		{
			m_userSettings.LoadSettings();
		}

		public UserSettings UserSettings
		{
			get { return m_userSettings; }
		}

		public ConfigSettings ConfigSettings
		{
			get { return m_configSettings; }
		}
	}
}
