/*
 * Key names under which VXI symbol name, logical address, bus and cage are stored in device
 * parameters.
 */
namespace ConnectionExpert.Server.Components.VxiFirewire
{
    public class ApiConstantsVxiFirewire
    {
        public const string VxiSymName = "VxiSymName";
        public const string VxiLogicalAddress = "VxiLogicalAddress";
        public const string VxiBus = "VxiBus";
        public const string VxiCage = "VxiCage";
    }
}
