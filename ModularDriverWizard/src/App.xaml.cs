using System.Windows;

namespace ModularDriverWizard {

    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
