/*
 * Models a GPIB-VXI interface whose VisaInterfaceId devices use to form their VISA addresses. It
 * adds a command-module interface name and primary address, both held as strings. Equivalence and
 * the extra state check compare only those two fields, and Clone copies them after the base data.
 */
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.GpibVxi
{
    public class ModelInterfaceGpibVxi : ModelInterface
    {
        private const string VisaInterfaceId_Default = "GPIB-VXI0";
        private const string CmdModIntf_Default = "GPIB0";
        private const string CmdModPrimAddr_Default = "9";

        public ModelInterfaceGpibVxi()
            : base()
        {
            AgentName = IoAgentModuleGpibVxi.GetAgentId();

            VisaInterfaceId = VisaInterfaceId_Default;
            CmdModIntf = CmdModIntf_Default;
            CmdModPrimAddr = CmdModPrimAddr_Default;
        }

        public string CmdModIntf { get; set; }

        public string CmdModPrimAddr { get; set; }

        /// <summary>
        /// This property and IsAtnDelaySaved are not compared or copied by CopyDataTo, so a clone
        /// holds 0 and false here.
        /// </summary>
        public int SavedAtnDelayValue { get; set; }

        public bool IsAtnDelaySaved { get; set; }

        public override bool IsEquivalent(ModelElement element)
        {
            ModelInterfaceGpibVxi intfc = element as ModelInterfaceGpibVxi;

            // Identity rests only on the two command-module strings, compared ordinally, so "9"
            // and "09" count as different interfaces. VisaInterfaceId and base data are not
            // consulted.
            bool same = (intfc != null)
                       && CmdModIntf == intfc.CmdModIntf
                       && CmdModPrimAddr == intfc.CmdModPrimAddr;

            return same;
        }

        public override bool IsSameState(ModelElement element)
        {
            bool sameBase = base.IsSameState(element);

            ModelInterfaceGpibVxi intfc = element as ModelInterfaceGpibVxi;

            bool sameVxi = (intfc != null)
                       && CmdModIntf == intfc.CmdModIntf
                       && CmdModPrimAddr == intfc.CmdModPrimAddr;

            bool same = sameBase && sameVxi;

            return same;
        }

        public override ModelElement Clone()
        {
            ModelInterfaceGpibVxi clone = new ModelInterfaceGpibVxi();
            this.CopyDataTo(clone);
            return clone;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);

            ModelInterfaceGpibVxi intfc = element as ModelInterfaceGpibVxi;

            if (intfc == null)
            {
                return;
            }

            intfc.CmdModIntf = this.CmdModIntf;
            intfc.CmdModPrimAddr = this.CmdModPrimAddr;
        }

        public override ConnectionExpert.Framework.VisaInterfaceType VisaInterfaceType
        {
            get
            {
                return ConnectionExpert.Framework.VisaInterfaceType.GpibVxiModule;
            }
        }
    }
}
