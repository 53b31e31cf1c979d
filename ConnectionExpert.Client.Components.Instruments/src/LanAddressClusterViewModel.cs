/*
 * Presents one instrument's LAN addresses as three protocol entries keyed "Vxi11", "HISlip" and
 * "ScpiRaw", added in that order. With no existing addresses it generates one leaf address per
 * protocol from the metadata. Otherwise it groups the given addresses under one entry per protocol
 * and fills any missing protocol with an unselected default. AllowIdn is the AND of the IsAllowIdn
 * flags of those addresses, and IsValid and HasError walk the same two-level tree.
 */
using Connectivity.Common;
using Connectivity.Presentation;
using ConnectionExpert.Client.Components.Instruments;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class LanAddressClusterViewModel : NotifyChangeViewModel
    {
        private bool mAllowIdn;
        private string mHostnameOrIpAddress = string.Empty;
        private ObservableCollection<RawLanAddressViewModel> mAddresses = new ObservableCollection<RawLanAddressViewModel>();

        public LanAddressClusterViewModel(LanInstrumentMetadata lanInstrumentModel, string address, IEnumerable<RawLanAddressViewModel> addresses = null)
        {
            if (lanInstrumentModel == null)
                throw new ArgumentNullException(nameof(lanInstrumentModel));
            mHostnameOrIpAddress = address;
            var allowIdn = true;
            if (addresses == null)
            {
                var vxi11 = new RawLanAddressViewModel(lanInstrumentModel.GenerateByProtocol("Vxi11")) { Description = address };
                var hislip = new RawLanAddressViewModel(lanInstrumentModel.GenerateByProtocol("HISlip")) { Description = address };
                var scpiraw = new RawLanAddressViewModel(lanInstrumentModel.GenerateByProtocol("ScpiRaw")) { Description = address };
                Addresses.Add(vxi11);
                Addresses.Add(hislip);
                Addresses.Add(scpiraw);
                Addresses.ForEach(a => allowIdn &= a.IsAllowIdn);
            }
            else
            {
                var addressMap = GenerateAddressDictionary(lanInstrumentModel, address, addresses);
                // Indexing by the three keys cannot fail, because GenerateAddressDictionary adds
                // any protocol that is missing. Entries with other protocol names stay in the map
                // but are not shown.
                Addresses.Add(addressMap["Vxi11"]);
                Addresses.Add(addressMap["HISlip"]);
                Addresses.Add(addressMap["ScpiRaw"]);
                foreach (var kvp in addressMap)
                {
                    // Reads every grouped sub-address, including added defaults and those under
                    // protocols not shown; the protocol entries' own flags are not used.
                    addressMap[kvp.Key].SubAddresses.ForEach(addr => allowIdn &= addr.IsAllowIdn);
                }
            }
            AllowIdn = allowIdn;
        }

        /// <summary>
        /// Groups addresses by Protocol using the default case-sensitive comparer and drops those
        /// with a null or empty Protocol. The first address of a protocol creates its container, a
        /// second one sets MultiSubAddresses, and a protocol counts as selected if any of its
        /// addresses is selected. Example: two "HISlip" addresses, one selected, give one entry
        /// with two sub-addresses, MultiSubAddresses true and ProtocolSelected true.
        /// </summary>
        private IDictionary<string, RawLanAddressViewModel> GenerateAddressDictionary(LanInstrumentMetadata lanInstrumentModel, string address, IEnumerable<RawLanAddressViewModel> addresses)
        {
            var addressMap = new Dictionary<string, RawLanAddressViewModel>();
            foreach (var addr in addresses)
            {
                if (!string.IsNullOrEmpty(addr.Protocol))
                {
                    if (!addressMap.ContainsKey(addr.Protocol))
                    {
                        addressMap[addr.Protocol] = new RawLanAddressViewModel(addr.Protocol);
                        addressMap[addr.Protocol].SubAddresses.Add(addr);
                    }
                    else
                    {
                        var protocol = addressMap[addr.Protocol];
                        protocol.SubAddresses.Add(addr);
                        protocol.MultiSubAddresses = true;
                    }
                    addr.SelectionChangeHandler = onSubAddressSelectionChanged;
                    addressMap[addr.Protocol].ProtocolSelected |= addr.IsSelected;
                }
            }
            // A default for a missing protocol is unselected and sits in an unselected container,
            // so IsValid skips it.
            if (!addressMap.ContainsKey("Vxi11"))
            {
                var defaultVx = new RawLanAddressViewModel(lanInstrumentModel.GenerateByProtocol("Vxi11"));
                defaultVx.IsSelected = false; defaultVx.Description = address;
                var vxi11Protocol = new RawLanAddressViewModel("Vxi11") { ProtocolSelected = false, SelectionChangeHandler = onSubAddressSelectionChanged };
                vxi11Protocol.SubAddresses.Add(defaultVx);
                addressMap["Vxi11"] = vxi11Protocol;
            }
            if (!addressMap.ContainsKey("HISlip"))
            {
                var defaultHislip = new RawLanAddressViewModel(lanInstrumentModel.GenerateByProtocol("HISlip"));
                defaultHislip.IsSelected = false; defaultHislip.Description = address;
                var hislipProtocol = new RawLanAddressViewModel("HISlip") { ProtocolSelected = false, SelectionChangeHandler = onSubAddressSelectionChanged };
                hislipProtocol.SubAddresses.Add(defaultHislip);
                addressMap["HISlip"] = hislipProtocol;
            }
            if (!addressMap.ContainsKey("ScpiRaw"))
            {
                var defaultScpiRaw = new RawLanAddressViewModel(lanInstrumentModel.GenerateByProtocol("ScpiRaw"));
                defaultScpiRaw.IsSelected = false; defaultScpiRaw.Description = address;
                var scpiRawProtocol = new RawLanAddressViewModel("ScpiRaw") { ProtocolSelected = false, SelectionChangeHandler = onSubAddressSelectionChanged };
                scpiRawProtocol.SubAddresses.Add(defaultScpiRaw);
                addressMap["ScpiRaw"] = scpiRawProtocol;
            }
            return addressMap;

        }

        public string HostnameOrIpAddress
        {
            get
            {
                return mHostnameOrIpAddress;
            }
            set
            {
                if (mHostnameOrIpAddress != value)
                {
                    mHostnameOrIpAddress = value;
                    OnPropertyChanged(nameof(HostnameOrIpAddress));
                }
            }
        }

        public bool AllowIdn
        {
            get
            {
                return mAllowIdn;
            }
            set
            {
                if (mAllowIdn != value)
                {
                    mAllowIdn = value;
                    OnPropertyChanged(nameof(AllowIdn));
                }
            }
        }
        public ObservableCollection<RawLanAddressViewModel> Addresses
        {
            get
            {
                return mAddresses;
            }
        }

        /// <summary>
        /// Pushes the handler down to every protocol entry and sub-address present at the time of
        /// setting; entries added later do not receive it.
        /// </summary>
        public override Action NotifyChangeHandler
        {
            get
            {
                return base.NotifyChangeHandler;
            }

            set
            {
                base.NotifyChangeHandler = value;
                foreach (var address in Addresses)
                {
                    address.NotifyChangeHandler = value;
                    foreach (var subAddress in address.SubAddresses)
                    {
                        subAddress.NotifyChangeHandler = value;
                    }
                }
            }
        }

        /// <summary>
        /// A protocol entry with sub-addresses is checked only when ProtocolSelected, and then only
        /// its selected sub-addresses; a leaf entry is checked when selected. A socket address
        /// needs a port from 0 to 65535, any other a non-empty RemoteName. Example: a selected
        /// socket sub-address on port 70000 gives false, and nothing selected gives true.
        /// </summary>
        public bool IsValid()
        {
            var valid = true;
            foreach (var addr in Addresses)
            {
                if (addr.SubAddresses.Count > 0)
                {
                    if (addr.ProtocolSelected)
                    {
                        foreach (var sub in addr.SubAddresses)
                        {
                            if (sub.IsSelected)
                            {
                                if (sub.IsSocket)
                                {
                                    valid &= sub.PortNumber >= 0 && sub.PortNumber <= 65535;
                                }
                                else
                                {
                                    valid &= !string.IsNullOrEmpty(sub.RemoteName);
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (addr.IsSelected)
                    {
                        if (addr.IsSocket)
                        {
                            valid &= addr.PortNumber >= 0 && addr.PortNumber <= 65535;
                        }
                        else
                        {
                            valid &= !string.IsNullOrEmpty(addr.RemoteName);
                        }
                    }
                }
            }
            return valid;
        }

        /// <summary>
        /// Ignores selection: an error flag on any address or sub-address, or on its credential,
        /// counts. The loop stops at the first entry with an error.
        /// </summary>
        public bool HasError()
        {
            var hasError = false;
            foreach (var addr in Addresses)
            {
                if (addr.SubAddresses.Count > 0)
                {
                    hasError = addr.SubAddresses.Any(a => a.HasError || a.Credential.HasError);
                }
                else
                {
                    hasError |= (addr.HasError || addr.Credential.HasError);
                }

                if (hasError)
                    break;
            }
            return hasError;
        }

        /// <summary>
        /// Clears ProtocolSelected on each protocol entry with no selected sub-address. It returns
        /// at the first entry without sub-addresses, leaving later entries unchecked.
        /// </summary>
        private void onSubAddressSelectionChanged()
        {
            foreach (var addr in Addresses)
            {
                if (addr.SubAddresses.Count == 0)
                    return;
                if (!addr.HasSubAddressSelected())
                {
                    addr.ProtocolSelected = false;
                }
            }
        }
    }
}
