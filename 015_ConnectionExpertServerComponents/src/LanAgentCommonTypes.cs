namespace ConnectionExpert.Server.Components.LAN
{
    public enum DetailsSourceEnum
    {
        None,
        WebTitle,
        VisaNameIdn,
        SocketIdn,
        LxiXml,
        mDNS,
        DeviceIOConfig,
        SetupApi,
        LocalHislip
    }

    public enum WHATSHAPPENENUM    // this is to keep track of what needs to happen to a shared lan device connection when the lan drop comes
    {
        Nothing,
        NetworkReconnect
    }
}
