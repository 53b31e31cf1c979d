/*
 * Maps agent identifiers to display headers and to functions that build a friendly name from a
 * RawAddressModel. The constructor fills both dictionaries with built-in entries. RegisterHeader
 * adds a header only if none exists, while RegisterFriendlyName replaces any existing creator.
 * Lookups fall back to the unknown display state for headers and to the plain VISA address for
 * names. Each dictionary is locked on itself for every read and write.
 */
namespace ConnectionExpert.Client.Components.Instruments {
	using System;
	using System.Collections.Generic;
	using ConnectionExpert.Client.InstrumentShared;
	using ConnectionExpert.DataContracts;
	using ConnectionExpert.Framework;
	using ConnectionExpert.Framework.Internal;

	public class DefaultAgentDeviceTranslation : IAgentDeviceTranslation {
		// connector for VISA address
		private const string VisaConnector = "::";

		// private fields for Agent device translation 
		private IDictionary<string, string> mAgentHeaderDictionary = new Dictionary<string, string>();
		private IDictionary<string, Func<RawAddressModel, string>> mAgentFriendlyNameDictionary = new Dictionary<string, Func<RawAddressModel, string>>();


		public DefaultAgentDeviceTranslation() {
			InitializeHeaderTranslators();
			InitializeFriendlyNameTranslators();
		}

		private void InitializeHeaderTranslators() {
			mAgentHeaderDictionary["IoAgentGpibPci"] = "GPIB";
			mAgentHeaderDictionary["IoAgentGpibUsb"] = "GPIB-USB";
			mAgentHeaderDictionary["IoAgentGpibRemote"] = "Remote GPIB";
			mAgentHeaderDictionary["IoAgentAsrl"] = "COM";
			mAgentHeaderDictionary["IoAgentAsrlRemote"] = "Remote Serial";
			mAgentHeaderDictionary["IoAgentTcpip"] = "LAN";
			mAgentHeaderDictionary["IoAgentPxi"] = "PXI";
			mAgentHeaderDictionary["IoAgentUsb"] = "USB";
			mAgentHeaderDictionary["IoAgentUsbRemote"] = "Remote USB";
			mAgentHeaderDictionary["IoAgentSdi"] = "MMI";
			// The enum member's name is used as a key, so that string maps to MMI as well as
			// IoAgentSdi.
			mAgentHeaderDictionary[VisaInterfaceType.Sdi.ToString()] = "MMI";
			mAgentHeaderDictionary["IoAgentGpibNi488"] = "NI GPIB";
			mAgentHeaderDictionary["IoAgentVxiFirewire"] = "VXI";
			mAgentHeaderDictionary["IoAgentGpibVxi"] = "GPIB VXI";
			mAgentHeaderDictionary["IoAgentHislipServer"] = "Software Servers";
		}

		private void InitializeFriendlyNameTranslators() {
			mAgentFriendlyNameDictionary["IoAgentGpibPci"] = VisaAddressTranslator;
			mAgentFriendlyNameDictionary["IoAgentGpibUsb"] = VisaAddressTranslator;
			mAgentFriendlyNameDictionary["IoAgentGpibRemote"] = VisaAddressTranslator;
			mAgentFriendlyNameDictionary["IoAgentAsrl"] = VisaAddressTranslator;
			mAgentFriendlyNameDictionary["IoAgentAsrlRemote"] = VisaAddressTranslator;
			mAgentFriendlyNameDictionary["IoAgentTcpip"] = (address) => {
				string hostIpAddress = string.Empty;
				try {
					if (address.VisaAddress.Contains("[") && address.VisaAddress.Contains("]")) {
						int start = address.VisaAddress.IndexOf("[");
						int end = address.VisaAddress.IndexOf("]");
						hostIpAddress = address.VisaAddress.Substring(start, end - start + 1);
					} else {
						int index = address.VisaAddress.IndexOf(VisaConnector) + VisaConnector.Length;
						string hostIp = address.VisaAddress.Substring(index);
						int i = hostIp.IndexOf(VisaConnector);
						hostIpAddress = hostIp.Substring(0, i);
						if (hostIpAddress.Contains("@")) {
							hostIpAddress = hostIpAddress.Substring(hostIpAddress.IndexOf("@") + 1);
						}
					}
				} catch {
					hostIpAddress = string.Empty;
				} finally {
					// HostOrIpAddress is overwritten on every call, with an empty string when
					// parsing failed.
					address.HostOrIpAddress = hostIpAddress;
				}
				return hostIpAddress;
			};
			mAgentFriendlyNameDictionary["IoAgentPxi"] = VisaAddressTranslator;
			mAgentFriendlyNameDictionary["IoAgentUsb"] = VisaAddressTranslator;
			mAgentFriendlyNameDictionary["IoAgentUsbRemote"] = VisaAddressTranslator;
			mAgentFriendlyNameDictionary["IoAgentSdi"] = VisaAddressTranslator;
			mAgentFriendlyNameDictionary[VisaInterfaceType.Sdi.ToString()] = VisaAddressTranslator;
		}

		private static readonly Func<RawAddressModel, string> VisaAddressTranslator = (address) => address.VisaAddress;

		private static readonly Func<RawAddressModel, string> SiclAddressTranslator = (address) => address.SiclAddress;

		public string GetHeader(string agentName) {
			string header = string.Empty;
			lock (mAgentHeaderDictionary)
			{
				// Agents never registered get KnownConstants.DisplayState_Unknown rather than an
				// empty header.
				if (false == mAgentHeaderDictionary.TryGetValue(agentName, out header))
				{
					header = KnownConstants.DisplayState_Unknown;
				}
			}

			return header;
		}

		public string GetFriendlyName(string agentId, RawAddressModel address) {
			// A null address returns empty before agentId is checked, so a null or empty agentId
			// only throws when an address is given.
			if (address == null) {
				return string.Empty;
			}

			if (string.IsNullOrEmpty(agentId)) throw new System.ArgumentNullException("agentId");
			string friendlyName = string.Empty;
			lock (mAgentFriendlyNameDictionary)
			{
				Func<RawAddressModel, string> f;
				// The creator runs while the lock is held, so a registered creator must not call
				// back into this registration.
				if (mAgentFriendlyNameDictionary.TryGetValue(agentId, out f))
				{
					friendlyName = f(address);
				}
				else
				{
					// Agents without a registered creator show the raw VISA address.
					friendlyName = VisaAddressTranslator(address);
				}
			}

			return friendlyName;
		}

		public IAgentDeviceTranslation RegisterHeader(string agentName, string header) {
			if (string.IsNullOrEmpty(agentName)) throw new System.ArgumentNullException("agentName");
			if (string.IsNullOrEmpty(header)) throw new System.ArgumentNullException("header");
			lock (mAgentHeaderDictionary) {
				// The first registration wins, so built-in headers cannot be replaced and repeated
				// calls for the same agent are ignored.
				if (!mAgentHeaderDictionary.ContainsKey(agentName)) {
					mAgentHeaderDictionary[agentName] = header;
				}
			}

			return this;
		}

		public IAgentDeviceTranslation RegisterFriendlyName(string agentId, System.Func<RawAddressModel, string> friendlyNameCreator) {
			if (string.IsNullOrEmpty(agentId)) throw new System.ArgumentNullException("agentId");
			if (null == friendlyNameCreator) throw new System.ArgumentNullException("friendlyNameCreator");
			lock (mAgentFriendlyNameDictionary) {
				// Unlike headers, a later registration replaces any existing creator, including
				// the built-in ones.
				mAgentFriendlyNameDictionary[agentId] = friendlyNameCreator;
			}
			return this;
		}

	}
}
