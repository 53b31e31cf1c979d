namespace ConnectionExpert.Client.Components.Theme
{
    /// <summary>
    /// Interaction logic for OsDialogWindow.xaml
    /// </summary>
    public partial class OsDialogWindow
    {
        //-------------------------------------------------------------------------------

        /// <summary>
        /// Initializes a new instance of the OsDialogWindow class.
        /// </summary>
        public OsDialogWindow()
        {
            InitializeComponent();
        }



        //-------------------------------------------------------------------------------
    }
}
