/*
 * Declares the business call that starts locating a VXI chassis by SICL id.
 */
using System.Threading;

namespace ConnectionExpert.Server.Components.VxiFirewire
{
    public interface IVxiFirewireBusiness
    {
        bool LocateChassis(string siclId, CancellationToken cancellationToken);
    }
}
