/*
 * Starts the application under Prism with MEF. The catalog is extended with this assembly so its
 * exported types, such as MainWindow and MainViewModel, can be resolved, and the main window is
 * taken from the container as the shell. The theme is loaded before the view model is attached and
 * the window shown. Because MainViewModel is built through the container inside InitializeShell,
 * its start-up scanning and any message boxes it raises happen before the window appears.
 */
namespace Dorbelio.GartaLin.Connectivity
{
    using System.ComponentModel.Composition.Hosting;
    using System.Reflection;
    using System.Windows;
    using Microsoft.Practices.Prism.Logging;
    using Microsoft.Practices.Prism.MefExtensions;
    using Keysight.Ccl.Wsl.UI;
    using Keysight.Ccl.Wsl.UI.Managers;

    /// <summary>
    /// Application bootstrapper to start up the application.
    /// </summary>
    public class Bootstrapper : MefBootstrapper
    {
        /// <summary>
        /// Configures the <see cref="AggregateCatalog"/>.
        /// </summary>
        protected override void ConfigureAggregateCatalog()
        {
            base.ConfigureAggregateCatalog();
            // Without this catalog the container could not resolve MainWindow or MainViewModel,
            // and CreateShell would fail.
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(Bootstrapper).Assembly));
        }

        /// <summary>
        /// Creates the shell or main window of the application.
        /// </summary>
        /// <returns>The shell of the application.</returns>
        protected override DependencyObject CreateShell()
        {
            return this.Container.GetExportedValue<MainWindow>();
        }

        /// <summary>
        /// Initializes the shell.
        /// </summary>
        protected override void InitializeShell()
        {
            base.InitializeShell();
            // The theme is loaded before the window is shown, so the window first appears with the
            // skin's styles.
            LoadTheme();

            // Resolving the view model runs its constructor, which loads the chassis XML, scans
            // description files and builds the PCI tree.
            var view_model = this.Container.GetExportedValue<MainViewModel>();

            (this.Shell as MainWindow).DataContext = view_model;
            (this.Shell as MainWindow).Closing += view_model.OnClosing;

            Application.Current.MainWindow = (MainWindow)this.Shell;
            Application.Current.MainWindow.Show();
        }

        #region Private Methods
        /// <summary>
        /// Loads the Keysight Bistra theme.
        /// </summary>
        private void LoadTheme()
        {
            UXManager.Initialize();

            SkinManager.Instance.AddSkin(new ShellSkin());

            //Give the Skin precendence over Bistra so we don't lose the styles we actually need
            var skin_instance = SkinManager.Instance.FindSkinInstance(typeof(Keysight.Ccl.Wsl.UI.Resources.Skins.BistraSkin));
            if (skin_instance != null)
            {
                skin_instance.RegisterSkinRelationship(
                    typeof(ShellSkin),
                    SkinMergeOrder.MostSpecific,
                    SkinCompatibility.Compatible,
                    SkinMiscRelationships.Supersede,
                    true);
            }

            // Skin and colour scheme are chosen only after ShellSkin has been registered and
            // related to Bistra, so the merged resources include it.
            UXManager.Skin = "Bistra";
            UXManager.ColorScheme = "Light";

            UXManager.ToggleAmbientSkin("Chrome Mode", true);
            UXManager.ToggleAmbientSkin("Kiosk Mode", true);
        }
        #endregion
    }
}
