/*
 * Provides the dialog window. On first load it caps its MaxHeight and MaxWidth at the size of the
 * screen it lies on, so a dialog that sizes to its content cannot outgrow the display.
 */
#region

using System.Linq;
using System.Windows.Forms;
using Keysight.Ccl.Wsl.UI;

#endregion

namespace ConnectionExpert.Client.Components.Theme
{
    /// <summary>
    ///     Demonstrate DialoogWindow
    /// </summary>
    public partial class DialogWindow : WslDialog
    {
        #region Constructors

        public DialogWindow()
        {
            InitializeComponent();
            Loaded += OnWindowLoaded;
        }
        #endregion

        #region Events Handlers

        private void OnWindowLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            //Fix the max height / width to fit the screen as the dialog normally sizes to the contained user control
            var screenTarget = Screen.AllScreens.FirstOrDefault(x => x.WorkingArea.IntersectsWith(new System.Drawing.Rectangle((int) ScreenWorkingArea.X, (int) ScreenWorkingArea.Y, (int) ScreenWorkingArea.Width, (int) ScreenWorkingArea.Height)));

            // The first screen whose working area overlaps ScreenWorkingArea, with its coordinates
            // truncated to int, is the one used. The limits only ever shrink: with MaxHeight at
            // WPF's default of infinity and a screen 1080 pixels high at 100 percent scaling, MaxHeight
            // becomes 1080, while a MaxHeight of 600 is kept.
            var fromDevice = System.Windows.PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
            var screenSize = fromDevice.Transform(new System.Windows.Point(screenTarget.Bounds.Width, screenTarget.Bounds.Height));

            if (MaxHeight > screenSize.Y)
            {
                MaxHeight = screenSize.Y;
            }

            if (MaxWidth > screenSize.X)
            {
                MaxWidth = screenSize.X;
            }
        }
        #endregion
    }
}
