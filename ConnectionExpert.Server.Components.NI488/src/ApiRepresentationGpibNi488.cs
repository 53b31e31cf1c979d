using System;
using System.Collections.Generic;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Components.GPIB;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.NI488
{
	/// <summary>
	/// This class takes ModelInterface and ModelDevice objects and transforms
	/// them into API representations that can be exposed in the API.
	/// </summary>
	public class ApiRepresentationGpibNi488
	{
		/// <summary>
		/// Makes an interface parameter structure that can be marshaled and returned to the client.  
		/// </summary>
		/// <param name="module">The NI488 module.</param>
		/// <param name="intf">The model interface object that represents the interface in the api tree.</param>
		/// <param name="usedAddresses">The addresses of devices already on the interface</param>
		/// <returns></returns>
		public static IMetaDictionary MakeInterfaceParameters(IoAgentModuleGpibNi488 module, ModelInterfaceGpibNi488 intf, System.Collections.Generic.List<Tuple<int, int>> usedAddresses)
		{
			var res = new MetaDictionary();

			IMetaList addressList = MakeUsedAddresss(usedAddresses);
			res["UsedAddressesOnThisInterface"] = addressList;

			// The DeviceIdentifier has to be set, since the API client uses it to figure out what is going on in the metalist
			res["DeviceIdentifier"] = intf.VisaInterfaceId;

			// Append the interface representation
			var representation = module.CreateInterfaceRepresentation(intf);
			foreach (var name in representation.GetAllPropertyNames())
			{
				res[name] = representation.GetProperty(name);
			}

			// Name
			res["Name"] = intf.SiclInterfaceId;

			// Logical unit
			res["LU"] = intf.LogicalUnit;
			return res;
		}

		/// <summary>
		/// Makes a device parameter structure that can be marshaled and returned to the client.  
		/// </summary>
		/// <param name="module">The NI488 module.</param>
		/// <param name="device">The model device object that represents the device in the api tree.</param>
		/// <param name="usedAddresses">The addresses of devices already on the interface</param>
		/// <returns></returns>
		public static IMetaDictionary MakeDeviceParameters(IoAgentModuleGpibNi488 module, ModelDeviceGpib device, System.Collections.Generic.List<Tuple<int, int>> usedAddresses)
		{
			IMetaDictionary res = new MetaDictionary();

			IMetaList addressList = MakeUsedAddresss(usedAddresses);
			res["UsedAddressesOnThisInterface"] = addressList;

			//The DeviceIdentifier has to be set, since the API client uses it to figure out what is going on in the metalist
			res["DeviceIdentifier"] = device.VisaName;

			// Append the device representation
			var representation = module.CreateDeviceRepresentation(device);
			foreach (var name in representation.GetAllPropertyNames())
			{
				res[name] = representation.GetProperty(name);
			}

			return res;
		}

		private static IMetaList MakeUsedAddresss(List<Tuple<int, int>> usedAddresses)
		{
			var result = new MetaList();

			// Return the used addresses
			foreach (var item in usedAddresses)
			{
				if (item.Item1 >= 0 && item.Item1 <= 31)
				{
					var pair = new MetaList();
					pair.Add(item.Item1);
					pair.Add(item.Item2);
					result.Add(pair);
				}
			}

			return result;
		}
	}
}
