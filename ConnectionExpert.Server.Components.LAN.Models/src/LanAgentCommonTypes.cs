namespace ConnectionExpert.Server.Components.LAN
{
    public enum DetailsSourceEnum
    {
        Unknown,
        WebTitle,
        Idn,
        Static,
        DetailsIsLxi,
        MdnsDevice,
        LocalDot,
        IpBDot,
        ManualAdd,
        LocalHislipServer
    }

    public enum WHATSHAPPENENUM    // this is to keep track of what needs to happen to a shared lan device connection when the lan drop comes
    {
        NONE,
        SECURITY_LOST,
        Reconnect
    }
}
