/*
 * One device memory region: its BAR index, type, base and size.
 */
namespace Dorbelio.GartaLin.Connectivity
{
    public struct DeviceResource
    {
        public int bar_num;
        public int type;
        public ulong spaceBase;
        public ulong spaceSize;
    }
}
