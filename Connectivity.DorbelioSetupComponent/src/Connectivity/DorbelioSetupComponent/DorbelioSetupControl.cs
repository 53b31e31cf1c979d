// Service-control actions and status codes of DorbelioSetupClient, in this assembly's namespace. The same two enums
// (without the aliases) also stand in ConnectionExpert.Server.Components.SetupApiServer's SetupApiComponent.cs; the aliases are the names Connectivity.LegacyDiscoveryService and LegacyIOLibrariesService call.
namespace Connectivity.DorbelioSetupComponent
{
    /// <summary>Actions of DiscoveryServiceControl on the discovery service.</summary>
    public enum DorbelioControlAction
    {
        STOP = 0,
        START = 1,
        RESTART = 2,
        Start = START,
        DiscoveryServiceShutdown = STOP,
        DiscoveryServiceStartup = START,
    }

    /// <summary>Status codes returned by the setup commands.</summary>
    public enum DorbelioStatusCode
    {
        SUCCESS = 0,
        FAIL = 1,
    }
}
