namespace ConnectionExpert.Client.Components.Instruments
{
    using ConnectionExpert.Client.InstrumentShared;

    /// <summary>
    /// A GPIB-VXI interface as the server's manual add/edit calls describe it: the GPIB interface and
    /// primary address of its command module.
    /// </summary>
    public class GpibVixInterfaceMetadata : InstrumentMetadata
    {
        public string CmdModIntf { get; set; }

        public string CmdModPrimAddr { get; set; }
    }
}
