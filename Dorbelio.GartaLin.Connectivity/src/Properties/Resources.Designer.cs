/*
 * Strongly typed access to Properties/Resources.resx (holds the two messages MainViewModel.Save
 * shows).
 */
namespace Dorbelio.GartaLin.Connectivity.Properties
{
    using System.Globalization;
    using System.Resources;

    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Dorbelio.GartaLin.Connectivity.Properties.Resources", typeof(Resources).Assembly);
                }

                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string MessageChassisAdded
        {
            get { return ResourceManager.GetString("MessageChassisAdded", Culture); }
        }

        internal static string MessageDuplicateChassis
        {
            get { return ResourceManager.GetString("MessageDuplicateChassis", Culture); }
        }
    }
}
