/*
 * Treats two raw interface models as equal when their agent names and VISA addresses both match,
 * so hashed collections can deduplicate them.
 */
using System.Collections.Generic;
using ConnectionExpert.DataContracts;

namespace ConnectionExpert.Client.Components.Instruments
{
    internal class InterfaceEqualityComparer : IEqualityComparer<RawInterfaceModel>
    {
        public bool Equals(RawInterfaceModel x, RawInterfaceModel y)
        {
            return x.AgentName == y.AgentName && x.VisaAddress == y.VisaAddress;
        }

        public int GetHashCode(RawInterfaceModel obj)
        {
            // Hashes exactly the two fields Equals compares, so equal models always get equal hash
            // codes.
            return obj.AgentName.GetHashCode() ^ obj.VisaAddress.GetHashCode();
        }
    }
}
