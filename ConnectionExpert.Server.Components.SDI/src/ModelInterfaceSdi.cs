namespace ConnectionExpert.Server.Components.SDI
{
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// SDI model interface element
    /// </summary>
    public class ModelInterfaceSdi : ModelInterface
    {
        private ICustomInterface _customInterface;

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelInterfaceSdi" /> class
        /// </summary>
        public ModelInterfaceSdi()
            : base()
        {
            this.AgentName = IoAgentModuleSdi.GetAgentId();
            this.AutoDiscoverDevices = false;
            this.AutoPollForDevices = false;
            this.SiclInterfaceId = string.Empty;
            this.LogicalUnit = string.Empty;
            this.TulipDriverName = string.Empty;
            this.Exported = false;
            this.RebootRequired = false;
            this.DeviceCapacity = 1;
            this.RemotelyShared = false;
            this.MainBoardNumber = -1;
            this.IsRemoteInterface = false;
            this.SupportsBackplane = false;
            this.SupportsIntfc = false;
            this.SupportsMemacc = false;
        }

        /// <summary>
        /// Gets the VISA interface type for SDI.
        /// </summary>
        public override VisaInterfaceType VisaInterfaceType
        {
            get { return VisaInterfaceType.Sdi; }
        }

        /// <summary>
        /// Gets a value indicating whether manual adding of discovered devices is allowed
        /// </summary>
        public override bool ManuallyAddingDevicesAllowed
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether this is a computer standard interface
        /// </summary>
        public override bool ComputerStandardInterface
        {
            get { return false; }
        }

        /// <summary>
        /// Gets custom interface
        /// </summary>
        public ICustomInterface CustomInterface
        {
            get { return this._customInterface; }
        }

        /// <summary>
        /// Customizes the module interface for Sdi models only
        /// </summary>
        /// <param name="customInterface">The custom interface class</param>
        /// <param name="agentName">The agent name</param>
        public void Customize(ICustomInterface customInterface, string agentName)
        {
            this.AgentName = agentName;
            this._customInterface = customInterface;
        }

        /// <summary>
        /// Whether the element is same state
        /// </summary>
        /// <param name="element">The element to compare</param>
        /// <returns>Whether the element is same state</returns>
        public override bool IsSameState(ModelElement element)
        {
            var baseState = base.IsSameState(element);
            var sdiState = false;
            var moduleElement = element as ModelInterfaceSdi;

            if (moduleElement != null && this.AgentName == moduleElement.AgentName &&
                ((this.CustomInterface != null && this.CustomInterface.IsSameState(moduleElement.CustomInterface)) || 
                (this.CustomInterface == null && moduleElement.CustomInterface == null)))
            {
                sdiState = true;
            }

            return baseState & sdiState;
        }

        /// <summary>
        /// Whether the element is equivalent
        /// </summary>
        /// <param name="element">The element to compare</param>
        /// <returns>Whether the element is equivalent</returns>
        public override bool IsEquivalent(ModelElement element)
        {
            var baseState = base.IsEquivalent(element);
            var sdiState = false;
            var moduleElement = element as ModelInterfaceSdi;

            if (moduleElement != null && this.AgentName == moduleElement.AgentName &&
                ((this.CustomInterface != null && this.CustomInterface.IsEquivalent(moduleElement.CustomInterface)) ||
                (this.CustomInterface == null && moduleElement.CustomInterface == null)))
            {
                sdiState = true;
            }

            return baseState & sdiState;
        }

        /// <summary>
        /// Clones object
        /// </summary>
        /// <returns>The clone of object</returns>
        public override ModelElement Clone()
        {
            ModelInterfaceSdi clone = new ModelInterfaceSdi();
            this.CopyDataTo(clone);
            return clone;
        }

        /// <summary>
        /// Copys to a model element object
        /// </summary>
        /// <param name="element">The destination element</param>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);

            ModelInterfaceSdi newElement = element as ModelInterfaceSdi;
            if (newElement == null)
            {
                return;
            }

            ICustomInterface customInterface = null;

            if (this.CustomInterface != null)
            {
                customInterface = this.CustomInterface.MakeCopy();
            }

            newElement.Customize(customInterface, newElement.AgentName);
        }
    }
}
