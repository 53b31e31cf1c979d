using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.GPIB
{
    using Connectivity.Common;

    /// <summary>
    /// This class represents a GPIB device model element, it provides namespace specific features
    /// above those attributed to <see cref="ModelDevice"/>.
    /// </summary>
    public class ModelDeviceGpib : ModelDevice
    {
        private const int NoAddress = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelDeviceGpib"/> class.
        /// </summary>
        /// <param name="agentName">Name of the agent.</param>
        public ModelDeviceGpib(string agentName)
        {
            this.AgentName = agentName;
            this.PrimaryAddress = NoAddress;
            this.SecondaryAddress = NoAddress;
            this.OpenSessionCount = 0;
            this.AutoIdentify = true;
            this.LastKnownParentVisaName = string.Empty;
            this.LastKnownParentSiclInterfaceId = string.Empty;
            this.IdnFailCount = 0;
            this.FavoriteConnection = true;
        }

        /// <summary>
        /// Gets or sets the primary address.
        /// </summary>
        /// <value>
        /// The primary address.
        /// </value>
        public int PrimaryAddress
        {
            get
            {
                return this.GetProperty<int>(KnownGpibDevicePropertyNames.PrimaryAddress);
            }

            set
            {
                this.SetProperty(KnownGpibDevicePropertyNames.PrimaryAddress, value);
            }
        }

        /// <summary>
        /// Gets or sets the secondary address.
        /// </summary>
        /// <value>
        /// The secondary address.
        /// </value>
        public int SecondaryAddress
        {
            get
            {
                return this.GetProperty<int>(KnownGpibDevicePropertyNames.SecondaryAddress);
            }

            set
            {
                this.SetProperty(KnownGpibDevicePropertyNames.SecondaryAddress, value);
            }
        }

        /// <summary>
        /// Gets or sets the open session count.
        /// </summary>
        /// <value>
        /// The open session count.
        /// </value>
        public int OpenSessionCount
        {
            get
            {
                return this.GetProperty<int>(KnownGpibDevicePropertyNames.OpenSessionCount);
            }

            set
            {
                this.SetProperty(KnownGpibDevicePropertyNames.OpenSessionCount, value);
            }
        }

        public virtual int IdnFailCount
        {
            get
            {
                return this.GetProperty<int>(KnownGpibDevicePropertyNames.IdnFailCount);
            }

            set
            {
                this.SetProperty(KnownGpibDevicePropertyNames.IdnFailCount, value);
            }
        }

        /// <summary>
        /// Gets or sets a string containing the Last Known Parent VISA interface name.
        /// </summary>
        /// <remarks>
        /// This string is NOT a part of the VISA resource name; the <see cref="ModelDeviceGpib"/> is a singular
        /// element shared by GPIB and GPIB remote interfaces, and switching between the two types is permitted.
        /// </remarks>
        public override string LastKnownParentVisaName
        {
            get
            {
                return this.GetProperty<string>(KnownGpibDevicePropertyNames.LastKnownParentVisaName);
            }

            set
            {
                this.SetProperty(KnownGpibDevicePropertyNames.LastKnownParentVisaName, value);
            }
        }

        /// <summary>
        /// Gets or sets a string representing the last known parent SICL interface id.
        /// </summary>
        public override string LastKnownParentSiclInterfaceId
        {
            get
            {
                return this.GetProperty<string>(KnownGpibDevicePropertyNames.LastKnownParentSiclInterfaceId);
            }

            set
            {
                this.SetProperty(KnownGpibDevicePropertyNames.LastKnownParentSiclInterfaceId, value);
            }
        }

        /// <summary>
        /// Indicates whether this element is equivalent to another one.
        /// </summary>
        /// <param name="element">Element to check for equivalence.</param>
        /// <returns>
        /// Equivalence state of this element.
        /// </returns>
        /// <remarks>
        /// Unlike <see cref="ModelElement.IsSameState"/>, properties not used to determine equivalence may differ.
        /// </remarks>
        public override bool IsEquivalent(ModelElement element)
        {
            bool state = true;

            var self = element as ModelDeviceGpib;
            var myInterface = this.Parent as ModelInterface;
            var otherInterface = element.Parent as ModelInterface;

            state &= self != null && this.PrimaryAddress == self.PrimaryAddress &&
                 this.SecondaryAddress == self.SecondaryAddress &&
                 (myInterface == null ||  otherInterface == null || myInterface.VisaInterfaceId == otherInterface.VisaInterfaceId);

            return state;
        }

        /// <summary>
        /// Indicates whether a given element holds the same state as this one.
        /// </summary>
        /// <param name="element">Element to compare to this one.</param>
        /// <returns>True if element has the same state as this one.</returns>
        public override bool IsSameState(ModelElement element)
        {
            bool result = base.IsSameState(element);

            bool isSameState = false;

            var self = element as ModelDeviceGpib;
            isSameState = self != null &&
                this.PrimaryAddress == self.PrimaryAddress &&
                this.SecondaryAddress == self.SecondaryAddress &&
                this.LastKnownParentVisaName == self.LastKnownParentVisaName &&
                this.LastKnownParentSiclInterfaceId == self.LastKnownParentSiclInterfaceId &&
                this.IdnFailCount == self.IdnFailCount;
            
            return result && isSameState;
        }

        /// <summary>
        /// Creates a clone of this element.
        /// </summary>
        /// <returns>Clone of this element.</returns>
        public override ModelElement Clone()
        {
            var device = new ModelDeviceGpib(this.AgentName);
            this.CopyDataTo(device);

            return device;
        }

        /// <summary>
        /// Builds a GPIB SICL address using this element's instrument and parent interface SICL names.
        /// </summary>
        public string BuildSiclAddress()
        {
            var address = string.Empty;

            var anInterface = this.Parent as ModelInterface;

            if (anInterface != null)
            {
                if (this.SecondaryAddress == NoAddress)
                {
                    // Example: "gpib0,21"
                    address = string.Format("{0},{1}", anInterface.SiclInterfaceId, this.PrimaryAddress);
                }
                else
                {
                    // Example: "gpib1,29,10"
                    address = string.Format("{0},{1},{2}", anInterface.SiclInterfaceId, this.PrimaryAddress, this.SecondaryAddress);
                }
            }

            return address;
        }

        /// <summary>
        /// Builds the GPIB VISA address using this element's instrument and parent interface VISA names.
        /// </summary>
        /// <returns>GPIB resource name</returns>
        public string BuildVisaAddress()
        {
            var address = string.Empty;

            var anInterface = this.Parent as ModelInterface;

            if (anInterface != null)
            {
                if (this.SecondaryAddress == NoAddress)
                {
                    // Example: "GPIB0::21::INSTR"
                    address = string.Format("{0}::{1}::INSTR", anInterface.VisaInterfaceId, this.PrimaryAddress);
                }
                else
                {
                    // Example: "GPIB1::28::22::INSTR"
                    address = string.Format("{0}::{1}::{2}::INSTR", anInterface.VisaInterfaceId, this.PrimaryAddress, this.SecondaryAddress);
                }
            }

            return address;
        }

        /// <inheritdoc />
        /// <summary>
        /// This override is needed since GPIB remote instruments can appear with different parent interfaces; the
        /// base implementation of this property uses the instrument's name string as a key, which would make some
        /// GPIB remote instruments appear the same and cause problems for other logic; the extra code here appends
        /// the parent interface name to the key, such that the key is both the corresponding instrument name AND
        /// the parent interface name, and the resulting remote instruments will no longer appear the same.
        /// </summary>
        public override string InstrumentKey
        {
            get
            {
                var parentName = this.Parent != null ? this.Parent.PersistentId : string.Empty;

                switch (this.AgentName)
                {
                    case "IoAgentGpibRemote":
                        return base.InstrumentKey.Combine(parentName);

                    default:
                        return base.InstrumentKey;
                }
            }
        }
    }
}
