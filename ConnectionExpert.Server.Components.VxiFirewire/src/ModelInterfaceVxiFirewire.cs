/*
 * Models a VXI chassis reached over FireWire as a VISA interface, carrying the VME bus, trigger,
 * clock, cage id and resource manager settings. The constructor fills in defaults from the agent
 * module and the constants below, and marks the interface as statically defined. Equivalence is
 * decided by the cage id pair alone, while IsSameState also requires every setting to match. A
 * settings change therefore keeps the same interface identity but reports a new state. Clone
 * builds a default instance and lets CopyDataTo overwrite both the base fields and the VXI fields.
 */
using System;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Components.VxiFirewire
{
    /// <summary>
    /// Represents a VXI interface that is connected via FireWire
    /// </summary>
    public class ModelInterfaceVxiFirewire : ModelInterface
    {
        /// <summary>
        /// Default for DeviceCapacity, set in the constructor and then copied and compared like the
        /// other settings.
        /// </summary>
        private const int deviceCapacity_Default = 255;

        #region Constants

        /// <summary>
        /// Limits for the VME bus request level run from 0 to 3, and 3 is the default the
        /// constructor uses.
        /// </summary>
        private const int VmeBusRequestLevelMin = 0;
        private const int VmeBusRequestLevelMax = 3;
        private const int VmeBusRequestLevel_Default = 3;
        /// <summary>
        /// Resource manager delay runs from 0 to 120 in steps of 1 and defaults to 5.
        /// </summary>
        private const int ResourceManagerDelayMin = 0;
        private const int ResourceManagerDelayMax = 120;
        private const int ResourceManagerDelayIncrement = 1;
        private const int ResourceManagerDelayDefault = 5;

        /// <summary>
        /// Range and step for the external trigger input level, whose constructor default is 1.6.
        /// </summary>
        private const float TrigInLevelMin = -30.0f;
        private const float TrigInLevelMax = 30.0f;
        private const float TrigInLevelIncrement = 0.01f;

        #endregion

        public ModelInterfaceVxiFirewire()
        {
            AgentName = IoAgentModuleVxiFirewire.GetAgentId();
            TulipDriverName = IoAgentModuleVxiFirewire.GetTulipDriverName();
            Exported = IoAgentModuleVxiFirewire.GetEnableExportDefault();
            AutoDiscoverDevices = true;
            AutoPollForDevices = false;
            // The bus timeout is a string whose default is "Auto", and it is compared and copied
            // as text.
            VmeBusTimeout = @"Auto";
            VmeBusRequestLevel = VmeBusRequestLevel_Default;
            UseAllOfA24A32 = false;
            EnableExternalClock = false;
            TriggerOutPolarity = "HL";
            TriggerInPolarity = "HL";
            ExternalTrigInLevel = 1.6f;
            ExternalTrigInLogicFamily = "TTL";
            CageIdLo = 0;
            CageIdHi = 0;
            ResourceManagerDelay = ResourceManagerDelayDefault;
            DeviceCapacity = deviceCapacity_Default;
            this.StaticallyDefined = true;
        }

        public String VmeBusTimeout
        {
            get;
            set;
        }

        public int VmeBusRequestLevel
        {
            get;
            set;
        }

        public bool UseAllOfA24A32
        {
            get;
            set;
        }

        public bool EnableExternalClock
        {
            get;
            set;
        }

        public float ExternalTrigInLevel
        {
            get;
            set;
        }

        public String ExternalTrigInLogicFamily
        {
            get;
            set;
        }

        public String TriggerInPolarity
        {
            get;
            set;
        }

        public String TriggerOutPolarity
        {
            get;
            set;
        }

        /// <summary>
        /// The low and high cage ids together identify the chassis for IsEquivalent, and both start
        /// at 0.
        /// </summary>
        public UInt32 CageIdLo
        {
            get;
            set;
        }
        public UInt32 CageIdHi
        {
            get;
            set;
        }
        public int ResourceManagerDelay
        {
            get;
            set;
        }

        /// <summary>
        /// The VISA interface type.
        /// </summary>
        public override VisaInterfaceType VisaInterfaceType
        {
            // Fixed, so every instance reports the VXI FireWire VISA type.
            get { return VisaInterfaceType.VxiFirewire; }
        }

        #region ModelInterface overrides

        /// <summary>
        /// Two interfaces with the same cage id pair match even if every other setting differs.
        /// </summary>
        public override Boolean IsEquivalent(ModelElement element)
        {
            var target = element as ModelInterfaceVxiFirewire;
            return target != null &&
                (CageIdHi == target.CageIdHi &&
                 CageIdLo == target.CageIdLo);
        }

        /// <summary>
        /// On top of the base state check, all settings must match exactly, including the float
        /// trigger level.
        /// </summary>
        public override Boolean IsSameState(ModelElement element)
        {
            var result = base.IsSameState(element);
            bool same = false;
            var gpib = element as ModelInterfaceVxiFirewire;
            same = gpib != null &&
                   (CageIdLo == gpib.CageIdLo &&
                    CageIdHi == gpib.CageIdHi &&
                    DeviceCapacity == gpib.DeviceCapacity &&
                    VmeBusTimeout == gpib.VmeBusTimeout &&
                    VmeBusRequestLevel == gpib.VmeBusRequestLevel &&
                    UseAllOfA24A32 == gpib.UseAllOfA24A32 &&
                    EnableExternalClock == gpib.EnableExternalClock &&
                    ExternalTrigInLevel == gpib.ExternalTrigInLevel &&
                    ExternalTrigInLogicFamily == gpib.ExternalTrigInLogicFamily &&
                    TriggerOutPolarity == gpib.TriggerOutPolarity &&
                    TriggerInPolarity == gpib.TriggerInPolarity &&
                    ResourceManagerDelay == gpib.ResourceManagerDelay);

            return result && same;
        }

        public override ModelElement Clone()
        {
            var newMi = new ModelInterfaceVxiFirewire();
            this.CopyDataTo(newMi);
            return newMi;
        }

        /// <summary>
        /// When the target is not this type, only the base data is copied.
        /// </summary>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            var newMi = element as ModelInterfaceVxiFirewire;
            if (newMi == null)
            {
                return;
            }
            newMi.CageIdLo = CageIdLo;
            newMi.CageIdHi = CageIdHi;
            newMi.DeviceCapacity = DeviceCapacity;
            newMi.VmeBusTimeout = VmeBusTimeout;
            newMi.VmeBusRequestLevel = VmeBusRequestLevel;
            newMi.UseAllOfA24A32 = UseAllOfA24A32;
            newMi.EnableExternalClock = EnableExternalClock;
            newMi.ExternalTrigInLevel = ExternalTrigInLevel;
            newMi.ExternalTrigInLogicFamily = ExternalTrigInLogicFamily;
            newMi.TriggerOutPolarity = TriggerOutPolarity;
            newMi.TriggerInPolarity = TriggerInPolarity;
            newMi.ResourceManagerDelay = ResourceManagerDelay;
        }

        #endregion
    }
}
