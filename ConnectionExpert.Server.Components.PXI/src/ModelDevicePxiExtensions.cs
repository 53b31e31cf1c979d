/*
 * The chassis-and-slot VISA address that stands for a module spread over several slots or endpoints
 * (the AddressFormat 3 form of ModelDevicePxi), whatever address format the module itself uses.
 */
namespace ConnectionExpert.Server.Components.PXI
{
    public static class ModelDevicePxiExtensions
    {
        public static string GenerateRepresentChassisAddress(this ModelDevicePxi device)
        {
            if (device == null || device.ChassisNumber <= 0 || device.SlotNumber < 0)
            {
                return string.Empty;
            }
            return string.Format("PXI{0}::CHASSIS{1}::SLOT{2}::INDEX{3}::INSTR", device.InterfaceNumber, device.ChassisNumber, device.SlotNumber, device.EndpointIndex);
        }
    }
}
