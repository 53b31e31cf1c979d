/*
 * Backs the form for adding or editing a serial instrument. LoadContent awaits the base load,
 * copies the serial settings from SerialModel into bindable properties, fills the lists of free
 * VISA, SICL and logical-unit ids from the API service, and sets a header unless the view is
 * read-only. SaveChanges does the reverse copy before handing off to the base save, while
 * PrepareConnectionTest copies only AutoIdentify. IsEditMode decides between add and edit purely
 * from the DeviceName text. OnModelChanged looks up repository addresses matching the model's VISA
 * name and publishes them as an event.
 */
namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;
    using Connectivity.Common;
    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.Client.InstrumentShared;
    using ConnectionExpert.Framework;

    /// <summary>
    /// ViewModel for adding or editing a serial instrument.
    /// </summary>
    public class SerialInstrumentEditViewModel : InstrumentEditViewModel
    {
        private string mBaudRate;

        private string mStopBits;
        private string mDataSize;

        private string mParity;
        private string mFlowControl;
        private string mSrqCondition;
        private string mDescription;
        private bool mAutoIdentify;
        /// <summary>
        /// Filled in LoadContent by appending items, never reassigned, so anything bound to
        /// AvailableLus keeps watching the same collection instance.
        /// </summary>
        private readonly ObservableCollection<int> mAvailableLus = new ObservableCollection<int>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialInstrumentEditViewModel" /> class.
        /// Creates a new SerialInstrumentEditViewModel object.
        /// </summary>
        /// <param name="serviceProvider">Service provider instance.</param>
        public SerialInstrumentEditViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            // This initial DeviceName is text that IsEditMode later inspects by prefix and suffix,
            // so changing its wording changes how add and edit mode are told apart.
            this.DeviceName = "Serial instrument".Combine(" on");
            this.AgentName = "IoAgentAsrl";
        }

        /// <summary>
        /// Uses an `as` cast, so this is null whenever Model is not a SerialInterfaceMetadata;
        /// LoadContent, SaveChanges and PrepareConnectionTest all dereference it and therefore
        /// require the model loaded through LoadRawModel.
        /// </summary>
        private SerialInterfaceMetadata SerialModel => this.Model as SerialInterfaceMetadata;

        /// <summary>
        /// Gets or sets BaudRate.
        /// </summary>
        public string BaudRate
        {
            get
            {
                return this.mBaudRate;
            }

            set
            {
                // Like the other setters here, PropertyChanged fires only on an actual change,
                // compared with string equality, so assigning the same value again does not notify
                // bindings.
                if (this.mBaudRate != value)
                {
                    this.mBaudRate = value;
                    this.OnPropertyChanged(nameof(this.BaudRate));
                }
            }
        }

        /// <summary>
        /// Gets or sets StopBits.
        /// </summary>
        public string StopBits
        {
            get
            {
                return this.mStopBits;
            }

            set
            {
                if (this.mStopBits != value)
                {
                    this.mStopBits = value;
                    this.OnPropertyChanged(nameof(this.StopBits));
                }
            }
        }

        /// <summary>
        /// Gets or sets DataSize.
        /// </summary>
        public string DataSize
        {
            get
            {
                return this.mDataSize;
            }

            set
            {
                if (this.mDataSize != value)
                {
                    this.mDataSize = value;
                    this.OnPropertyChanged(nameof(this.DataSize));
                }
            }
        }

        /// <summary>
        /// Gets or sets Parity.
        /// </summary>
        public string Parity
        {
            get
            {
                return this.mParity;
            }

            set
            {
                if (this.mParity != value)
                {
                    this.mParity = value;
                    this.OnPropertyChanged(nameof(this.Parity));
                }
            }
        }

        /// <summary>
        /// Gets or sets FlowControl.
        /// </summary>
        public string FlowControl
        {
            get
            {
                return this.mFlowControl;
            }

            set
            {
                if (this.mFlowControl != value)
                {
                    this.mFlowControl = value;
                    this.OnPropertyChanged(nameof(this.FlowControl));
                }
            }
        }

        /// <summary>
        /// Gets or sets SrqCondition.
        /// </summary>
        public string SrqCondition
        {
            get
            {
                return this.mSrqCondition;
            }

            set
            {
                if (this.mSrqCondition != value)
                {
                    this.mSrqCondition = value;
                    this.OnPropertyChanged(nameof(this.SrqCondition));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether gets or sets the property value. Indicates whether AutoIdentify is or not
        /// </summary>
        public bool AutoIdentify
        {
            get
            {
                return this.mAutoIdentify;
            }

            set
            {
                if (this.mAutoIdentify != value)
                {
                    this.mAutoIdentify = value;
                    this.OnPropertyChanged(nameof(this.AutoIdentify));
                }
            }
        }

        /// <summary>
        /// Gets AvailableLus.
        /// </summary>
        public ObservableCollection<int> AvailableLus => this.mAvailableLus;

        /// <summary>
        /// Gets or sets PortNumber.
        /// </summary>
        public string PortNumber { get; set; }

        /// <summary>
        /// Gets or sets Description.
        /// </summary>
        public string Description
        {
            get
            {
                return this.mDescription;
            }

            set
            {
                if (this.mDescription != value)
                {
                    this.mDescription = value;
                    this.OnPropertyChanged(nameof(this.Description));
                }
            }
        }

        /// <summary>
        /// Loads content
        /// </summary>
        /// <returns>Task</returns>
        protected override async Task LoadContent()
        {
            // The base load runs first; the serial fields below are read from SerialModel only
            // after it returns.
            await base.LoadContent();

            this.PortNumber = this.SerialModel.PortNumber;
            this.BaudRate = this.SerialModel.BaudRate;
            this.StopBits = this.SerialModel.StopBits;
            this.DataSize = this.SerialModel.DataSize;
            this.Parity = this.SerialModel.Parity;
            // The model's Flow and SRQ fields feed the FlowControl and SrqCondition properties;
            // the names differ between the model and the view model.
            this.FlowControl = this.SerialModel.Flow;
            this.SrqCondition = this.SerialModel.SRQ;
            this.AutoIdentify = this.SerialModel.DeviceAutoIdentify;
            this.Description = this.SerialModel.Description;

            {
                // Fetches the interface ids already in use, then builds candidate lists with the
                // ASRL prefix for VISA and COM for SICL, each from its range start and count,
                // passing the used ids and this instrument's current id; results are appended to
                // AvailableVisaIds and AvailableSiclIds.
                var srModel = await this.ApiService.GetAllUsedInterfaceIdsAsync();

                CollectionExtensions.ForEach(
                    GenerateAvailableInterfaceList("ASRL", InstrumentConsts.MinVisaIDRange, InstrumentConsts.MaxVisaIDCount, srModel.VisaIds, this.VisaInterfaceId),
                    x => this.AvailableVisaIds.Add(x));
                CollectionExtensions.ForEach(
                    GenerateAvailableInterfaceList("COM", InstrumentConsts.MinSiclIDRange, InstrumentConsts.MaxSiclIDCount, srModel.SiclIds, this.SiclInterfaceId),
                    x => this.AvailableSiclIds.Add(x));
            }
            {
                // Logical units follow the same pattern: used LUs from the service, the range
                // constants and the current LogicalUnit go to GenerateAvailableLuList, and each
                // result is added to AvailableLus.
                IEnumerable<int> luIds = await this.ApiService.GetUsedLusAsync();

                CollectionExtensions.ForEach(
                    this.GenerateAvailableLuList(InstrumentConsts.MinLURange, InstrumentConsts.MaxLUCount, luIds, this.LogicalUnit),
                    x => this.AvailableLus.Add(x));
            }

            // In view mode the header is left unchanged; otherwise IsEditMode picks between the
            // edit and add resource keys.
            if (!this.InViewMode)
            {
                if (this.IsEditMode())
                {
                    this.Header = ResourceContainerExtensions.GetString(this.ResourceProvider, "HeaderAsrlEdit");
                }
                else
                {
                    this.Header = ResourceContainerExtensions.GetString(this.ResourceProvider, "HeaderAsrl");
                }
            }
        }

        /// <summary>
        /// Loads raw model
        /// </summary>
        /// <returns>Raw model and its concret type is SerialInterfaceMetadata</returns>
        protected override InstrumentMetadata LoadRawModel()
        {
            // Supplies the concrete SerialInterfaceMetadata that the SerialModel cast expects.
            return this.GetModel<SerialInterfaceMetadata>();
        }

        protected override string GenerateVisaAddress()
        {
            // Appends the INSTR resource suffix to the interface id; an id that prints as ASRL1
            // gives ASRL1::INSTR.
            return string.Format("{0}::INSTR", this.VisaInterfaceId);
        }

        /// <summary>
        /// Test connection
        /// </summary>
        protected override void PrepareConnectionTest()
        {
            base.PrepareConnectionTest();

            // After the base preparation only AutoIdentify is pushed into the model here; the
            // other serial settings are written back only in SaveChanges.
            this.SerialModel.DeviceAutoIdentify = this.AutoIdentify;
        }

        public override bool IsEditMode()
        {
            var asrlHeader = string.Format("{0} on ASRL", "Serial instrument");
            var comHeader = string.Format("{0} on ASRL", "Serial instrument");
            var instrSuffix = "::INSTR";

            // Traced through the checks: "Serial instrument on ASRL" lacks the suffix and returns
            // false, "Serial instrument on ASRL1::INSTR" has both prefix and suffix and returns
            // true, and any name without the prefix also returns false.
            if (this.DeviceName.StartsWith(asrlHeader) && !this.DeviceName.EndsWith(instrSuffix))
            {
                return false;
            }
            else if (this.DeviceName.StartsWith(comHeader) && this.DeviceName.EndsWith(instrSuffix))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Save edited intrument to service
        /// </summary>
        /// <returns>Save reesult</returns>
        protected override async Task SaveChanges()
        {
            // Every edited serial setting is copied back onto the model before the base save, so
            // the model handed on carries the form's current values.
            this.SerialModel.PortNumber = this.PortNumber;
            this.SerialModel.BaudRate = this.BaudRate;
            this.SerialModel.DataSize = this.DataSize;
            this.SerialModel.Flow = this.FlowControl;
            this.SerialModel.StopBits = this.StopBits;
            this.SerialModel.Parity = this.Parity;
            this.SerialModel.SRQ = this.SrqCondition;
            this.SerialModel.DeviceAutoIdentify = this.AutoIdentify;
            await base.SaveChanges();
        }

        protected override void OnModelChanged(InstrumentMetadata model)
        {
            // If no repository service is registered, nothing is published.
            var repo = this.ServiceProvider.GetService<IRawInstrumentRepository>();

            if (repo != null)
            {
                // Flattens the addresses of all instruments and keeps those whose VisaAddress
                // equals the model's VisaName; the LINQ query is lazy and is evaluated only when a
                // subscriber enumerates it.
                var selected =
                    repo.GetInstruments()
                        .SelectMany(i => i.GetAddresses())
                        .Where(a => a.VisaAddress == model.VisaName);

                if (selected != null)
                {
                    // Publishes the matching addresses, possibly an empty sequence, so other views
                    // can react to the change.
                    this.EventAggregator.GetEvent<AddressesChagnedEvent>().Publish(selected);
                }
            }
        }

        public override string GetHelpTopic()
        {
            // The help topic is chosen from the IsEdit property rather than from IsEditMode's
            // DeviceName test.
            if (this.IsEdit)
            {
                return "AsrlInstr_Edit";
            }
            return "AsrlInstr_Add";
        }
    }
}
