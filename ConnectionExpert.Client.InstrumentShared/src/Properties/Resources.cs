// The shared instrument strings (Properties/Resources.resx), read by key (ConnectionExpert.Client.Components.Instruments's UtilityNotInstalledViewModel).
namespace ConnectionExpert.Client.InstrumentShared.Properties
{
    using System.Resources;

    public class Resources
    {
        private static ResourceManager mResourceManager;

        public static ResourceManager ResourceManager
        {
            get
            {
                // Built on first access and then reused; the base name must equal the name of the
                // embedded .resources in this assembly, or lookups throw
                // MissingManifestResourceException.
                return mResourceManager ?? (mResourceManager = new ResourceManager(
                    "ConnectionExpert.Client.InstrumentShared.Properties.Resources", typeof(Resources).Assembly));
            }
        }

        public static string GetString(string key)
        {
            // Looks up under the current UI culture and returns null for an unknown key.
            return ResourceManager.GetString(key);
        }
    }
}
