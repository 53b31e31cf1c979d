namespace ConnectionExpert.Server.Components.PXI
{
	using System;
	using ConnectionExpert.DataContracts;
	using ConnectionExpert.Server.Framework;
	using Connectivity.Common;

	/// <summary>
	/// Provides a PXI PCIe instrument pipc data extension converter that extracts a few of properties needed by PXI PCI instruments.
	/// </summary>
	/// <seealso cref="ConnectionExpert.Server.Framework.IInstrumentExtensionConverter" />
	public class PxiInstrumentExtensionConverter : IInstrumentExtensionConverter
	{
		/// <summary>
		/// Converts the specified device into a pipc instrument extension object.
		/// </summary>
		/// <param name="device">The device.</param>
		/// <returns>
		/// A data model class containing data pertinent to the supplied device.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">device.</exception>
		public InstrumentDataPackage Convert(ModelDevice device)
		{
			if (device == null)
			{
				throw new ArgumentNullException(nameof(device));
			}
			
			var pxiDevice = device.As<ModelDevicePxi>();
			if (pxiDevice == null)
			{
				return null;
			}

			var module = new InstrumentModuleDataPackage()
			{
				ChassisNumber = pxiDevice.ChassisNumber,
				SlotNumber = pxiDevice.SlotNumber,
				BusNumber = pxiDevice.Bus,
				DeviceNumber = pxiDevice.Device,
				FunctionNumber = pxiDevice.Function,
				RawModelName = pxiDevice.RawModelName
			};
			return module;
		}
	}
}
