/*
 * Contract for a cached driver discovery: discovery fills Drivers, and Clear empties it and sets
 * NeedToDiscover again.
 */
using System.Collections.Generic;
namespace ConnectionExpert.Server.Components.IviDriver
{

    public interface IInstalledIviDrivers<T>
    {
        List<T> DiscoverInstalledDrivers();
      
        List<T> Drivers { get; }

        void Clear();

        bool NeedToDiscover { get; }
    }
}
