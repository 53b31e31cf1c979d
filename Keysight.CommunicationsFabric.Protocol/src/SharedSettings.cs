/*
 * Keeps one process-wide ArgMap of string settings; SetValue and GetSnapshot both lock on that
 * map, so a snapshot is built as a new ArgMap from it while no write can run.
 */
using Keysight.CommunicationsFabric.Protocol;
internal class SharedSettings {
    internal static void SetValue(string key, string value) {
        lock (settings) {
            settings[key] = value;
        }
    }
    internal static Keysight.CommunicationsFabric.Protocol.ArgMap GetSnapshot() {
        lock (settings) {
            return new Keysight.CommunicationsFabric.Protocol.ArgMap(settings);
        }
    }
    private static readonly Keysight.CommunicationsFabric.Protocol.ArgMap settings = new Keysight.CommunicationsFabric.Protocol.ArgMap();
}
