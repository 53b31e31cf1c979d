/*
 * Plain settings holder for the active resource manager and trigger manager names, each with its
 * own IsRmAuto or IsTmAuto flag.
 */
namespace ConnectionExpert.Server.Components.PXI
{
    /// <summary>
    /// for PXI system settings
    /// </summary>
    public class PxiSystemSettingModel
    {
        public string ActiveResourceManager { get; set; }
        public string ActiveTriggerManager { get; set; }
        public bool IsRmAuto { get; set; }
        public bool IsTmAuto { get; set; }
    }
}
