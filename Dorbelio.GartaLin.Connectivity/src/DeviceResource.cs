/*
 * One resource range of a PCI device as SetupAPIWrapper.GetResources records it: descriptor type,
 * BAR index and the allocated range min..max.
 * KtPxiDeviceInfo holds another struct of this name (base/size), in its own assembly.
 */
namespace Dorbelio.GartaLin.Connectivity
{
    public struct DeviceResource
    {
        public int bar_num;
        public int type;
        public ulong min;
        public ulong max;
    }
}
