using ConnectionExpert.Framework;

namespace ConnectionExpert.DataContracts
{
    /// <summary>Work status of an instrument or an address in the client.</summary>
    public enum WorkStatus
    {
        Online,
        Offline,
        Reserved,
        ResourceInUse,
        Refreshing,
        Completed,
        Ready
    }

    /// <summary>State shown for an element in the client.</summary>
    public enum UiStates
    {
        Normal,
        Online,
        Offline,
        Reserved,
        Updated
    }

    /// <summary>State of a chassis FPGA.</summary>
    public enum FpgaState
    {
        UpToDate,
        NotUpToDate
    }

    /// <summary>
    /// The chassis FPGA states under their other names: a working FPGA is an up-to-date one.
    /// </summary>
    public static class FpgaChassisStates
    {
        public const FpgaState Working = FpgaState.UpToDate;
        public const FpgaState Broken = FpgaState.NotUpToDate;
    }

    public static class UiStatesExtensions
    {
        /// <summary>
        /// Maps a display state sent by the server (an ElementDisplayState name) to the state shown.
        /// </summary>
        public static UiStates ConvertToUiState(this string displayState)
        {
            ElementDisplayState state;
            if (!System.Enum.TryParse(displayState, true, out state))
            {
                return UiStates.Normal;
            }

            switch (state)
            {
                case ElementDisplayState.New:
                case ElementDisplayState.Verified:
                case ElementDisplayState.Available:
                case ElementDisplayState.GenericInterface:
                    return UiStates.Online;

                case ElementDisplayState.Failed:
                case ElementDisplayState.Deleted:
                case ElementDisplayState.Disabled:
                case ElementDisplayState.ParentDisabled:
                    return UiStates.Offline;

                case ElementDisplayState.Warning:
                    return UiStates.Reserved;

                default:
                    return UiStates.Normal;
            }
        }
    }
}
