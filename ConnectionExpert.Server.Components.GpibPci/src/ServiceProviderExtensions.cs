// The keyed service look-up the GPIB PCI background process calls by this class name; it forwards to the container's
// extensions in Connectivity.Common.
using System;

namespace Tulip
{
}

namespace ConnectionExpert.Server.Components.GpibPci
{
    internal static class ServiceProviderExtensions
    {
        public static T GetService<T>(IServiceProvider provider)
        {
            return Connectivity.Common.ServiceProviderServiceExtensions.GetService<T>(provider);
        }

        public static T GetService<T>(IServiceProvider provider, string name)
        {
            return Connectivity.Common.ServiceProviderServiceExtensions.GetService<T>(provider, name);
        }
    }
}
