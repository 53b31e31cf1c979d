using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.NI488
{
	/// <summary>
	/// Ni488 Interface (model)
	/// </summary>
	public class ModelInterfaceGpibNi488 : ModelInterface
	{
		private const int NiBoardNumber_Default = 0;
		private const bool SystemController_Default = true;
		private const int BusAddress_Default = 0;
		private const int deviceCapacity_Default = 930;

		public ModelInterfaceGpibNi488() : base()
		{
			this.AgentName = IoAgentModuleGpibNi488.GetAgentId();
			this.TulipDriverName = IoAgentModuleGpibNi488.GetTulipDriverName();
			this.Exported = IoAgentModuleGpibNi488.GetEnableExportDefault();
			this.AutoDiscoverDevices = true;
			this.AutoPollForDevices = false;
			this.NiBoardNumber = NiBoardNumber_Default;
			this.NiSystemController = SystemController_Default;
			this.NiBusAddress = BusAddress_Default;
			this.NiStartWithRENTrue = true;
			this.NiIopenTimeout = 10000;
			this.NiIcloseDelay = 10;
			this.NiIrqLoopDelay = 30;
			this.DeviceCapacity = deviceCapacity_Default;
		}

		/// <summary>
		/// Ni488 Controller Board Number.
		/// </summary>
		public int NiBoardNumber
		{
			get => this.GetProperty<int>(KnownPropertyNames.NiBoardNumber);
			set => this.SetProperty(KnownPropertyNames.NiBoardNumber, value);
		}

		/// <summary>
		/// Ni488 Whether the current board is System Controller.
		/// </summary>
		public bool NiSystemController
		{
			get => this.GetProperty<bool>(KnownPropertyNames.NiSystemController);
			set => this.SetProperty(KnownPropertyNames.NiSystemController, value);
		}

		/// <summary>
		/// Ni488 System/Controller Address of the current board.
		/// </summary>
		public int NiBusAddress
		{
			get => this.GetProperty<int>(KnownPropertyNames.NiBusAddress);
			set => this.SetProperty(KnownPropertyNames.NiBusAddress, value);
		}

		/// <summary>
		/// Ni488 Start with REN Line asserted.
		/// </summary>
		public bool NiStartWithRENTrue
		{
			get => this.GetProperty<bool>(KnownPropertyNames.NiStartWithRENTrue);
			set => this.SetProperty(KnownPropertyNames.NiStartWithRENTrue, value);
		}

		/// <summary>
		/// Ni488 Ibopen timeout (msec).
		/// </summary>
		public int NiIopenTimeout
		{
			get => this.GetProperty<int>(KnownPropertyNames.NiIopenTimeout);
			set => this.SetProperty(KnownPropertyNames.NiIopenTimeout, value);
		}

		/// <summary>
		/// Ni488 IrqLoop idle delay (msec).
		/// </summary>
		public int NiIrqLoopDelay
		{
			get => this.GetProperty<int>(KnownPropertyNames.NiIrqLoopDelay);
			set => this.SetProperty(KnownPropertyNames.NiIrqLoopDelay, value);
		}

		/// <summary>
		/// Ni488 Close interface delay after each Gpib call.
		/// </summary>
		public int NiIcloseDelay
		{
			get => this.GetProperty<int>(KnownPropertyNames.NiIcloseDelay);
			set => this.SetProperty(KnownPropertyNames.NiIcloseDelay, value);
		}

		/// <summary>
		/// Visa Interface Type.
		/// </summary>
		public override VisaInterfaceType VisaInterfaceType => VisaInterfaceType.Gpib;

		/// <summary>
		/// Determines whether an element refers to the same entity
		/// </summary>
		public override bool IsEquivalent(ModelElement element)
		{
			return element is ModelInterfaceGpibNi488 e && this.NiBoardNumber == e.NiBoardNumber;
		}

		/// <summary>
		/// Determines whether an element has a duplicated state.
		/// </summary>
		public override bool IsSameState(ModelElement element)
		{
			var isEqual = base.IsSameState(element);
			var result = element is ModelInterfaceGpibNi488 e &&
			             this.NiBoardNumber == e.NiBoardNumber &&
			             this.NiSystemController == e.NiSystemController &&
			             this.NiBusAddress == e.NiBusAddress &&
			             this.NiStartWithRENTrue == e.NiStartWithRENTrue &&
			             this.NiIopenTimeout == e.NiIopenTimeout &&
			             this.NiIrqLoopDelay == e.NiIrqLoopDelay &&
			             this.NiIcloseDelay == e.NiIcloseDelay;

			return isEqual && result;
		}

		/// <summary>
		/// Clone this model interface element
		/// </summary>
		public override ModelElement Clone()
		{
			var clone = new ModelInterfaceGpibNi488();
			this.CopyDataTo(clone);
			return clone;
		}
	}
}
