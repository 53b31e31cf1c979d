/// <summary>
/// Holds the message key strings used in protocol maps and a fixed four-byte header; GetLxiHeader
/// returns the one shared array on every call, so a caller that changes it changes it for all.
/// </summary>
internal static class ProtocolConstants {
    internal const string IsLocalKey = "isLocal";
    internal const string ConnectionChangeKey = "<ConnectionChange>";
    internal const string ConnectKey = "connect";
    internal const string DisconnectKey = "disconnect";
    internal const string ErrorCodeKey = "errorCode";
    internal const string MhStatusKey = "mhStatus";
    internal static byte[] GetLxiHeader() {
        return lxiHeader;
    }
    private static readonly byte[] lxiHeader = new byte[]{76, 88, 73, 10};
}
