namespace ConnectionExpert.Server.Components.SDI
{
    using System;
    using Keysight.ConnectionExpert.Public;
    using System.Threading;

    /// <summary>
    /// Only triggered by a LAN discovery request. Allow backgound routine to immediately
    /// discovery devices or interfaces.
    /// </summary>
    public interface ICustomIoAgentDiscoveryBackgroundProcess
    {
        /// <summary>
        /// Starts the background processing that runs after the discovery when discovery agent indicates true to perform
        /// cyclic discovery for its devices (GDI, etc.). Cancellation token is used to ensure long delays are well behaved.
        /// Expected this method is async called and if it hangs (because its on the ui thread etc.), this would stall the 
        /// entire discovery process. 
        /// </summary>
        void StartBackgroundProcessing(
            CancellationToken token,
            Action<ICustomDevice> addOrUpdateDevice,
            Action<ICustomDevice> deleteDevice);
    }
}
