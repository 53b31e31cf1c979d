/*
 * Provides the main window. Before building its content, it registers the Ace skin set with the
 * shared SkinManager, starts UXManager, and picks the Bistra skin with the Light colour scheme.
 * Its help button runs the base behaviour and then an injected command.
 */
using System.Windows.Input;
using System.Windows.Resources;
using Keysight.Ccl.Wsl.UI;
using Keysight.Ccl.Wsl.UI.Managers;
using System.Windows;
using System.Windows.Shell;

namespace ConnectionExpert.Client.Components.Theme
{
    /// <summary>
    /// Extension of the WSL window class
    /// </summary>
    public partial class MainWindow : WslMainWindow
    {
        #region

        /// <summary>
        /// Set by whoever creates the window; while it is null, the help button does only the base
        /// behaviour.
        /// </summary>
        public ICommand ShowHelpCommand
        {
            get;
            set;
        }

        #endregion

        #region constructors

        public MainWindow()
        {
            // The theme loads before InitializeComponent so that the skins and colour scheme are
            // in place when the XAML content is created.
            LoadTheme();
            InitializeComponent();
        }
        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
        }

        /// <summary>
        /// Customize skin
        /// </summary>
        private void LoadTheme()
        {
            // Add the Skins here that get applied within this window.
            SkinManager.Instance.AddSkin(new AceFundamentalsSkin());

            // Several of these constructors look up Bistra and System skin instances through
            // FindSkinInstance and call into them, so those base skins must already be known to
            // SkinManager at this point.
            SkinManager.Instance.AddSkin(new AceSharedSkin());
            SkinManager.Instance.AddSkin(new AceSystemSkin());
            SkinManager.Instance.AddSkin(new AceCustomSkin());
            SkinManager.Instance.AddSkin(new BistraLight_AceExtensions());
            SkinManager.Instance.AddSkin(new BistraDark_AceExtensions());

            // Initialize runs after every skin has been added and before Skin and ColorScheme are
            // set.
            UXManager.Initialize();

            //Here you can select anything from SkinManager.Instance.AvailableSkins
            UXManager.Skin = "Bistra";
            UXManager.ColorScheme = "Light";
        }

        /// <summary>
        /// Execute the help command when the Help button is clicked
        /// </summary>
        protected override void OnHelpButtonClicked(object sender, RoutedEventArgs e)
        {
            base.OnHelpButtonClicked(sender, e);
            if (ShowHelpCommand != null)
            {
                ShowHelpCommand.Execute(null);
            }
        }
    }
}
