/*
 * Models a VXI-11 server interface as a model element that carries GPIB-style settings alongside
 * the base interface data. The constructor seeds every setting from local defaults or from
 * IoAgentModuleVxi11Server values. Clone builds a fresh default instance and then overwrites it
 * through CopyDataTo, so a new setting has to be added to the constructor, CopyDataTo and
 * IsSameState together to survive copies and comparisons. IsEquivalent treats two interfaces as
 * the same interface by VisaName alone, while IsSameState also needs the base state and every
 * listed setting to match.
 */
using System;
using System.Security;

using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Collections;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.Vxi11Server
{
    public class ModelInterfaceVxi11Server : ModelInterface
    {
        #region Types

        // Hold default values for properties
        private const int GPIBInterfaceAddress_default = 21;
        private const int logErrors_default = 0;
        private const int multiInst_default = 0;
        private const int Keysight488AUTOPOLL_default = 1;
        private const int Keysight488BoardNumber_default = -1;
        private const int Keysight488EOSChar_default = 0;
        private const int Keysight488EOSrd_default = 0;
        private const int Keysight488EOSwrt_default = 0;
        private const int Keysight488EOT_default = 1;
        private const int Keysight488PPollTime_default = 0;
        private const int Keysight488SRE_default = 0;
        private const int Keysight488Timing_default = 500;
        private const int Keysight488TMO_default = 13;
        #endregion

        // Maintain alphabetical order within the regions.
        #region Constructors
        public ModelInterfaceVxi11Server()
        {
            // Sets the VXI-11 server flag through the base-class helper; the assignments that
            // follow only seed defaults, which CopyDataTo overwrites when an instance is cloned.
            this.SetIsVxi11Server( true );
            LegacyRegistrySupported    = true;

            // Uses the same agent id that Vxi11ServerComponent registers IoAgentModuleVxi11Server
            // under, which ties this interface to that agent.
            AgentName                  = IoAgentModuleVxi11Server.GetAgentId();
            TulipDriverName            = IoAgentModuleVxi11Server.GetTulipDriverName();
            // The export default comes from the agent module rather than from a local constant.
            Exported                   = IoAgentModuleVxi11Server.GetEnableExportDefault();
            AutoDiscoverDevices        = false;
            AutoPollForDevices         = false;
            BusAddress                 = GPIBInterfaceAddress_default;
            LogErrors                  = logErrors_default;
            MultiInst                  = multiInst_default;
            IntfSection                = string.Empty;
            FriendlyName               = string.Empty;
            Keysight488AUTOPOLL        = Keysight488AUTOPOLL_default;
            Keysight488EOSChar         = Keysight488EOSChar_default;
            Keysight488EOSrd           = Keysight488EOSrd_default;
            Keysight488EOSwrt          = Keysight488EOSwrt_default;
            Keysight488EOT             = Keysight488EOT_default;
            Keysight488PPollTime       = Keysight488PPollTime_default;
            Keysight488SRE             = Keysight488SRE_default;
            Keysight488Timing          = Keysight488Timing_default;
            Keysight488TMO             = Keysight488TMO_default;
        }
        #endregion

        #region Properties (Public)
        // Add a public property accessor for each property not exposed by
        // ComponentPropertyDefinitions.
        public int BusAddress { get; set; }
        public int LogErrors { get; set; }
        public int MultiInst { get; set; }
        public string IntfSection { get; set; }
        public int Keysight488AUTOPOLL { get; set; }
        /// <summary>
        /// Read-only view of MainBoardNumber on this object; having no setter, it is neither
        /// assigned in the constructor nor copied or compared by this class.
        /// </summary>
        public int Keysight488BoardNumber { get { return MainBoardNumber; } }
        public int Keysight488EOSChar { get; set; }
        public int Keysight488EOSrd { get; set; }
        public int Keysight488EOSwrt { get; set; }
        public int Keysight488EOT { get; set; }
        public int Keysight488PPollTime { get; set; }
        public int Keysight488SRE { get; set; }
        public int Keysight488Timing { get; set; }
        public int Keysight488TMO { get; set; }

        // Either Tulip or Visa are used for communication. Override this property
        // to indicate which category based on module information. This governs the
        // IO module against which new devices are created.
        public override VisaInterfaceType VisaInterfaceType
        {
            // Returns a constant, so no setting on this interface changes the reported type.
            get { return VisaInterfaceType.GpibInstrument; }
        }

        #endregion

        #region Methods (Public)
        public override Boolean IsEquivalent( ModelElement element )
        {
            // A null element or one of another type yields null here, which makes the result
            // false.
            var iface = element as ModelInterfaceVxi11Server;

            // Now compare data members to see if all are the same.
            return (iface != null) && (VisaName == iface.VisaName);
        }

		public override bool IsSameState(ModelElement element)
		{
			// The base comparison and the VXI-11 comparison must both hold. For example, two
			// servers with equal VisaName but Keysight488TMO values of 13 and 14 pass IsEquivalent
			// yet fail this check.
			bool baseEqual = base.IsSameState( element );

            var iface = element as ModelInterfaceVxi11Server;
            // If element is not this type, iface is null and the result is false whatever the base
            // comparison returned.
            bool sameVxi11Server = iface != null &&
                TulipDriverName == iface.TulipDriverName &&
                IntfSection == iface.IntfSection &&
                BusAddress == iface.BusAddress &&
                MultiInst == iface.MultiInst &&
                LogErrors == iface.LogErrors &&
                Keysight488AUTOPOLL == iface.Keysight488AUTOPOLL &&
                Keysight488EOSChar == iface.Keysight488EOSChar &&
                Keysight488EOSrd == iface.Keysight488EOSrd &&
                Keysight488EOSwrt == iface.Keysight488EOSwrt &&
                Keysight488EOT == iface.Keysight488EOT &&
                Keysight488PPollTime == iface.Keysight488PPollTime &&
                Keysight488SRE == iface.Keysight488SRE &&
                Keysight488Timing == iface.Keysight488Timing &&
                Keysight488TMO == iface.Keysight488TMO;

			return baseEqual && sameVxi11Server;
		}
        public override ModelElement Clone()
        {
            // Constructor defaults are set first and then replaced by CopyDataTo, so any setting
            // that CopyDataTo skips keeps its default value in the clone.
            var clone = new ModelInterfaceVxi11Server();
            this.CopyDataTo( clone );

            return clone;
        }
        #endregion

        #region Methods (Protected)
        /// <summary>
        /// Copy data from this instance to another instance.
        /// </summary>
        /// <param name="element">
        /// The element to copy to.
        /// </param>
        /// <remarks>
        /// This method must copy all necessary data from this instance to element,
        /// including properties declared in derived classes.
        /// </remarks>
        protected override void CopyDataTo( ModelElement element )
        {
            // Base data is copied even when element is not this type; only the VXI-11 settings
            // below need the derived type.
            base.CopyDataTo( element );

            ModelInterfaceVxi11Server vxi11Server = element as ModelInterfaceVxi11Server;
            if (vxi11Server == null)
                return;

            // Copies every setting that IsSameState compares in this class, plus FriendlyName, so
            // a clone matches the source on all of those checks.
            vxi11Server.TulipDriverName          = this.TulipDriverName;
            vxi11Server.BusAddress               = this.BusAddress;
            vxi11Server.LogErrors                = this.LogErrors;
            vxi11Server.Keysight488AUTOPOLL      = this.Keysight488AUTOPOLL;
            vxi11Server.Keysight488EOSChar       = this.Keysight488EOSChar;
            vxi11Server.Keysight488EOSrd         = this.Keysight488EOSrd;
            vxi11Server.Keysight488EOSwrt        = this.Keysight488EOSwrt;
            vxi11Server.Keysight488EOT           = this.Keysight488EOT;
            vxi11Server.Keysight488PPollTime     = this.Keysight488PPollTime;
            vxi11Server.Keysight488SRE           = this.Keysight488SRE;
            vxi11Server.Keysight488Timing        = this.Keysight488Timing;
            vxi11Server.Keysight488TMO           = this.Keysight488TMO;
            vxi11Server.FriendlyName             = this.FriendlyName;
            vxi11Server.IntfSection              = this.IntfSection;
            vxi11Server.MultiInst                = this.MultiInst;         
        }

        #endregion
    }
}
