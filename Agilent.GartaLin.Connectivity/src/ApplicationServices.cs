/*
 * Holds one HelpWrapper, SettingsManager and UndoStack, created together in the constructor and
 * exposed read-only, so all holders of this object share them.
 */
namespace Agilent.GartaLin.Connectivity
{
	/// <summary>
	/// All application-level services such as the HelpWrapper and SettingsManager.
	/// </summary>
	public class ApplicationServices
	{
		private HelpWrapper m_helpWrapper = null;
		private SettingsManager m_settingsManager = null;
		private UndoStack m_undoStack = null;

		public ApplicationServices()
		{
			// The default HelpWrapper constructor reads its help file path from configuration.
			m_helpWrapper = new HelpWrapper();
			m_settingsManager = new SettingsManager();
			m_undoStack = new UndoStack();
		}
		public HelpWrapper HelpWrapper
		{
			get { return m_helpWrapper; }
		}
		public SettingsManager SettingsManager
		{
			get { return m_settingsManager; }
		}
		public UndoStack UndoStack
		{
			get { return m_undoStack; }
		}
	}
}
