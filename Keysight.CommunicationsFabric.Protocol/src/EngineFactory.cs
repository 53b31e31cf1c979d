/*
 * Holds one static IEngineProvider set and read through SetProvider and GetProvider; CreateEngine
 * ignores both its parameters and that provider and returns a new ProtocolEngine on every call.
 */
using Keysight.CommunicationsFabric.Protocol;
internal class EngineFactory {
    private static IEngineProvider provider;
    internal static void SetProvider(IEngineProvider value) {
        provider = value;
    }
    internal static IEngineProvider GetProvider() {
        return provider;
    }
    internal static IProtocolEngine CreateEngine(Keysight.CommunicationsFabric.Protocol.ArgMap parameters) {
        return new ProtocolEngine();
    }
}
