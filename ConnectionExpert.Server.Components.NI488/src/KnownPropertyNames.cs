namespace ConnectionExpert.Server.Components.NI488
{
	/// <summary>
	/// Provides the known property names.
	/// </summary>
	public sealed class KnownPropertyNames
	{
		/// <summary>
		/// Ni488 Controller Board Number.
		/// </summary>
		public const string NiBoardNumber = "NiBoardNumber";

		/// <summary>
		/// Ni488 Whether the current board is System Controller.
		/// </summary>
		public const string NiSystemController = "NiSystemController";

		/// <summary>
		/// Ni488 System/Controller Address of the current board.
		/// </summary>
		public const string NiBusAddress = "NiBusAddress";

		/// <summary>
		/// Ni488 Start with REN Line asserted.
		/// </summary>
		public const string NiStartWithRENTrue = "NiStartWithRENTrue";

		/// <summary>
		/// Ni488 Ibopen timeout (msec).
		/// </summary>
		public const string NiIopenTimeout = "NiIopenTimeout";

		/// <summary>
		/// Ni488 IrqLoop idle delay (msec).
		/// </summary>
		public const string NiIrqLoopDelay = "NiIrqLoopDelay";

		/// <summary>
		/// .Ni488 Close interface delay after each Gpib call.
		/// </summary>
		public const string NiIcloseDelay = "NiIcloseDelay";
	}
}
