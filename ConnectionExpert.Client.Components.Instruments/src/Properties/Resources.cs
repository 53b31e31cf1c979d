// The module's strings (Properties/Resources.resx); SR reads them by key, and the component registers the
// resource manager with the client's resource container.
namespace ConnectionExpert.Client.Components.Instruments.Properties
{
    using System.Resources;

    internal class Resources
    {
        private static ResourceManager mResourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                return mResourceManager ?? (mResourceManager = new ResourceManager(
                    "ConnectionExpert.Client.Components.Instruments.Properties.Resources", typeof(Resources).Assembly));
            }
        }
    }
}
