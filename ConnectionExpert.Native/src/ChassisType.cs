/*
 * Chassis type numbers as the PXI resource manager reports them (ModelChassis.ChassisType): 1 PXI-1,
 * 2 PXI, 3 AXIe, 4 USB-attached PXI chassis (Ingot), 5 its network-attached form (IngotNet), which the
 * model counts with 4 as remote chassis types.
 */
namespace ConnectionExpert.Native
{
    public enum ChassisType
    {
        Ingot = 4,
        IngotNet = 5,
    }
}
