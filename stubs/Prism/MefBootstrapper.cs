// Stand-in for Prism's MEF bootstrapper (Microsoft.Practices.Prism.MefExtensions.MefBootstrapper):
// Run builds an aggregate catalog, lets the subclass add catalogs, creates the MEF container,
// asks the subclass for the shell and hands it to InitializeShell.
using System.ComponentModel.Composition.Hosting;
using System.Windows;

namespace Microsoft.Practices.Prism.MefExtensions
{
    public abstract class MefBootstrapper
    {
        protected AggregateCatalog AggregateCatalog { get; set; }

        protected CompositionContainer Container { get; set; }

        protected DependencyObject Shell { get; set; }

        public void Run()
        {
            AggregateCatalog = new AggregateCatalog();
            ConfigureAggregateCatalog();
            Container = new CompositionContainer(AggregateCatalog);
            Shell = CreateShell();
            if (Shell != null)
            {
                InitializeShell();
            }
        }

        protected virtual void ConfigureAggregateCatalog()
        {
        }

        protected abstract DependencyObject CreateShell();

        protected virtual void InitializeShell()
        {
        }
    }
}
