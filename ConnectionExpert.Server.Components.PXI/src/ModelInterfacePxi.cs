/*
 * Models the PXI interface element that chassis and module elements sit under, identified only by
 * its interface number. Its VISA interface id is formed from the interface type string and that
 * number, and setting the id parses the number back out. ModelChassis reads VisaInterfaceId from
 * its parent to build its backplane name.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Components.PXI.IoAgent;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.PXI
{
    public class ModelInterfacePxi : ConnectionExpert.Server.Framework.ModelInterface
    {
        private int _interfaceNumber;

        public ModelInterfacePxi()
        {
            this.AgentName = IoAgentModulePxi.GetAgentId();
            this.TulipDriverName = IoAgentModulePxi.GetTulipDriverName();

            this.AutoDiscoverDevices = true;
            this.AutoPollForDevices = false;
            this.InterfaceNumber = 0;
            this.StaticallyDefined = false;
        }

        public override VisaInterfaceType VisaInterfaceType
        {
            get
            {
                // There is no VISA interface type for PXI so we define one specially for Tulip
                return (VisaInterfaceType)VisaInterfaceType.PXI;
            }
        }

        #region VisaName
        /// <summary>
        /// Writes the current id into the base VisaName on every read, so base.VisaName follows
        /// InterfaceNumber changes.
        /// </summary>
        public override string VisaName
        {
            get
            {
                base.VisaName = VisaInterfaceId;
                return base.VisaName;
            }
        }

        public override string VisaInterfaceId
        {
            get { return $"{VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType)}{InterfaceNumber.ToString()}"; }
            // Skips as many leading characters as the enum name of VisaInterfaceType has and
            // parses the rest; if that name is PXI, "PXI3" sets InterfaceNumber to 3. A
            // non-numeric remainder leaves the number unchanged, and null or empty is ignored.
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    int index = VisaInterfaceType.ToString().Length;

                    string num = value.Substring(index);
                    int interfaceNumber = -1;

                    if (int.TryParse(num, out interfaceNumber))
                    {
                        InterfaceNumber = interfaceNumber;
                    }
                }
            }
        }
        #endregion

        #region DisplayState
        public override ElementDisplayState DisplayState
        {
            get
            {
                // in DLL Server version, we cannot change its value by updating building id unless we change
                // its raw data (for example, moidify its vb.net version source code, recompile it, and replace old dll) 
                // as workaround. We use "generic interface" as display name for now. In the future, we can use new name
                return ElementDisplayState.GenericInterface;
            }
        }
        #endregion

        public int InterfaceNumber
        {
            get { return _interfaceNumber; }
            set{ _interfaceNumber = value; }
        }
        /// <summary>
        /// Does not call the base check, so any two PXI interfaces with the same number are
        /// equivalent; IsSameState also requires the base state to match.
        /// </summary>
        public override bool IsEquivalent(Framework.ModelElement element)
        {
            ModelInterfacePxi pxiInterface = element as ModelInterfacePxi;

            return ((pxiInterface != null) 
                        && (this.InterfaceNumber == pxiInterface.InterfaceNumber)
                        );
        }
        public override bool IsSameState(Framework.ModelElement element)
        {
            bool isSameState = base.IsSameState(element);
            ModelInterfacePxi pxiInterface = element as ModelInterfacePxi;

            bool pxiSameState = ((pxiInterface != null)
                        && (this.InterfaceNumber == pxiInterface.InterfaceNumber)
                        );
            return isSameState && pxiSameState;
        }
        public override Framework.ModelElement Clone()
        {
            ModelInterfacePxi newElement = new ModelInterfacePxi();
            this.CopyDataTo(newElement);
            return newElement;
        }
        /// <summary>
        /// Copies InterfaceNumber after the base copy; a target of another type gets only the base
        /// copy.
        /// </summary>
        protected override void CopyDataTo(Framework.ModelElement element)
        {
            base.CopyDataTo(element);

            ModelInterfacePxi pxiInterface = element as ModelInterfacePxi;
            if (pxiInterface == null)
            {
                return;
            }

            pxiInterface.InterfaceNumber = this.InterfaceNumber;
        }
    }
}
