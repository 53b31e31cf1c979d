/*
 * Links instrument metadata to its parent interface. It finds the first repository interface whose
 * VisaAddress equals visaInterfaceId and copies that interface's PersistentId into ParentHashKey.
 */
using System;
using System.Linq;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;

namespace ConnectionExpert.Client.Components.Instruments
{
    public static class InterfaceRepositoryExtensions
    {
        public static void UpdateInterface(this IInterfaceRepository interfaceRepository, InstrumentMetadata raw, string visaInterfaceId)
        {
            if (raw == null)
                throw new ArgumentNullException("raw");

            if (string.IsNullOrEmpty(visaInterfaceId))
                throw new ArgumentNullException("visaInterfaceId");

            var iface = interfaceRepository.GetInterfaces().Where(i => i.VisaAddress == visaInterfaceId).FirstOrDefault();
            // When no interface matches, ParentHashKey keeps whatever value it already had.
            if (iface != null)
                raw.ParentHashKey = iface.PersistentId;
        }
    }
}
