namespace ConnectionExpert.Server.Components.SDI
{
    using Keysight.ConnectionExpert.Public;
    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// SDI model instrument element
    /// </summary>
    public class ModelDeviceSdi : ModelDevice
    {
        private ICustomDevice _customDevice;

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelDeviceSdi" /> class
        /// </summary>
        public ModelDeviceSdi()
            : base()
        {
            this.AgentName = IoAgentModuleSdi.GetAgentId();
            this.ElementType = "SDI";
            this.FavoriteConnection = true;
        }

        /// <summary>
        /// Gets custom device
        /// </summary>
        public ICustomDevice CustomDevice
        {
            get { return this._customDevice; }
        }

        /// <summary>
        /// Gets software front panel launch path
        /// </summary>
        public string SoftFrontPanelPath 
        { 
            get
            {
                if (this._customDevice != null)
                {
                    return this._customDevice.SoftFrontPanelPath;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets software front panel launch arguments
        /// </summary>
        public string SoftFrontPanelArguments 
        { 
            get
            {
                if (this._customDevice != null)
                {
                    return this._customDevice.SoftFrontPanelArguments;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the visa address
        /// </summary>
        public override string VisaName
        {
            get
            {
                return this.BuildVisaAddress();
            }
        }

        /// <summary>
        /// Gets the sicl address
        /// </summary>
        public override string SiclAddress
        {
            get
            {
                return this.BuildSiclAddress();
            }
        }

        /// <summary>
        /// Gets or sets the instrument model number
        /// </summary>
        public override string ModelNumber
        {
            get
            {
                if (_customDevice != null)
                {
                    return _customDevice.ModelNumber;
                }

                return base.ModelNumber;
            }

            set
            {
                if (_customDevice == null)
                {
                    base.ModelNumber = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the instrument firmware revision
        /// </summary>
        public override string FirmwareRevision
        {
            get
            {
                if (_customDevice != null)
                {
                    return _customDevice.FirmwareRevision;
                }

                return base.FirmwareRevision;
            }

            set
            {
                if (_customDevice == null)
                {
                    base.FirmwareRevision = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the instrument manufacturer
        /// </summary>
        public override string Manufacturer
        {
            get
            {
                if (_customDevice != null)
                {
                    return _customDevice.Manufacturer;
                }

                return base.Manufacturer;
            }

            set
            {
                if (_customDevice == null)
                {
                    base.Manufacturer = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the instrument serial number
        /// </summary>
        public override string SerialNumber
        {
            get
            {
                if (_customDevice != null)
                {
                    return _customDevice.DeviceId;
                }

                return base.SerialNumber;
            }

            set
            {
                if (_customDevice == null)
                {
                    base.SerialNumber = value;
                }
            }
        }

        /// <summary>
        /// Gets friendly view name
        /// </summary>
        public string SdiViewName
        {
            get
            {
                if (this._customDevice == null)
                {
                    return string.Empty;
                }

                return string.Format("{0} instrument {1}", _customDevice.ViewName, _customDevice.DeviceId);
            }
        }

        /// <summary>
        /// Customizes the module device class for Sdi models only
        /// </summary>
        /// <param name="customDevice">The custom device object</param>
        /// <param name="agentName">The agent name</param>
        public void Customize(ICustomDevice customDevice, string agentName)
        {
            _customDevice = customDevice;
            this.AgentName = agentName;
        }

        /// <summary>
        /// Whether the element is equivalent
        /// </summary>
        /// <param name="element">The element for comparison</param>
        /// <returns>True if element is equivalent, otherwise false</returns>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelDeviceSdi elem = element as ModelDeviceSdi;

            return elem != null
                && this.AgentName == elem.AgentName
                && this.Manufacturer == elem.Manufacturer
                && this.ModelNumber == elem.ModelNumber
                && this.SerialNumber == elem.SerialNumber
                && ((this.CustomDevice != null
                     && this.CustomDevice.IsEquivalent(elem.CustomDevice))
                    || (this.CustomDevice == null
                     && elem.CustomDevice == null));
        }

        /// <summary>
        /// Whether the element is the same state as element with the same id
        /// </summary>
        /// <param name="element">The element to compare</param>
        /// <returns>Whether the element is same state</returns>
        public override bool IsSameState(ModelElement element)
        {
            bool baseState = base.IsSameState(element);
            ModelDeviceSdi moduleElement = element as ModelDeviceSdi;

            bool moduleState =
                moduleElement != null
                && ((this.CustomDevice != null
                     && this.CustomDevice.ISameState(moduleElement.CustomDevice))
                    || (this.CustomDevice == null
                     && moduleElement.CustomDevice == null));

            return baseState & moduleState;
        }

        /// <summary>
        /// Clones object
        /// </summary>
        /// <returns>The clone of object</returns>
        public override ModelElement Clone()
        {
            ModelDeviceSdi clone = new ModelDeviceSdi();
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

            ModelDeviceSdi newElement = element as ModelDeviceSdi;
            if (newElement == null)
            {
                return;
            }

            ICustomDevice customDevice = null;
            if (this.CustomDevice != null)
            {
                customDevice = this.CustomDevice.MakeCopy();
            }

            newElement.Customize(customDevice, newElement.AgentName);
        }

        /// <summary>
        /// Build SICL address
        /// </summary>
        /// <returns>The SICL address</returns>
        private string BuildSiclAddress()
        {
            return string.Empty;
        }

        /// <summary>
        /// Build visa address
        /// </summary>
        /// <returns>The visa address</returns>
        private string BuildVisaAddress()
        {
            var visa = string.Empty;

            if (this._customDevice != null)
            {
                visa = string.Format("{0}", this._customDevice.DeviceId);
            }

            return visa;
        }
    }
}
