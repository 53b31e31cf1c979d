// The VISA status and SICL command numbers the GPIB PCI background process checks against: VI_ERROR_RSRC_NFOUND
// as the VISA specification gives it, secondary addresses below 31, icmd 41 = sessions on an address, 0 = success.
namespace ConnectionExpert.Server.Components.GpibPci
{
    internal static class IOConstants
    {
        public const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);
        public const int VI_MAX_SCONTROL_DEV = 31;
    }

    internal static class SICLConstants
    {
        public const int I_ASYNC_GAS_SYSPRESENT = 41;
        public const int I_CMPL_SUCCESS = 0;
    }
}
