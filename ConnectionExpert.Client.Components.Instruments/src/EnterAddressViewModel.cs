using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.Client.Presentation;
using Connectivity.Common;
using Connectivity.Presentation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Input;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides data and logic for a view model that manages LAN instrument address selection and configuration.
    /// </summary>
    /// <remarks>The EnterAddressViewModel class is designed to support scenarios where users need to enter
    /// or select LAN addresses for instrument connections, such as configuring interfaces or managing address clusters.
    /// It integrates with the application's service provider and supports property change notifications for data
    /// binding. This class is typically used within WPF or MVVM-based applications that automate or control
    /// instruments.</remarks>
    public class EnterAddressViewModel : NotifyChangeViewModel
    {
        private IServiceProvider mServiceProvider;
        private string mHostnameOrIpAddress = string.Empty;
        private bool mIsEditing = false;
        private string mSelectionParentInterface = string.Empty;
        private ObservableCollection<string> mParentInterfaces = new ObservableCollection<string>();
        private ObservableCollection<LanAddressClusterViewModel> mClusters = new ObservableCollection<LanAddressClusterViewModel>();
        private LanAddressClusterViewModel mSelectedCluster = null;
        private LanConnectionTestViewModel mConnectionTest;
        private ICommand mWebUiCommand;

        public EnterAddressViewModel(IServiceProvider serviceProvider, IEnumerable<string> parentInterfaces, IEnumerable<LanAddressClusterViewModel> clusters)
        {
            mServiceProvider = serviceProvider;
            mConnectionTest = new LanConnectionTestViewModel(mServiceProvider, this);

            foreach (var parentInterface in parentInterfaces)
            {
                ParentInterfaces.Add(parentInterface);
            }

            SelectionParentInterface = ParentInterfaces.FirstOrDefault();

            foreach (var cluster in clusters)
            {
                Clusters.Add(cluster);
            }

            SelectedCluster = Clusters.FirstOrDefault();
        }

        /// <summary>
        /// Provides instrument-specific metadata for LAN-connected instruments.
        /// </summary>
        public LanInstrumentMetadata InstrumentModel { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether an existing address is being edited.
        /// </summary>
        public bool IsEditing
        {
            get
            {
                return mIsEditing;
            }

            set
            {
                if (mIsEditing != value)
                {
                    mIsEditing = value;
                    OnPropertyChanged(nameof(IsEditing));
                }
            }
        }

        /// <summary>
        /// Gets or sets the hostname or IP address of the network device.
        /// </summary>
        /// <remarks>Setting this property to a new value updates the property and raises the <see
        /// cref="System.ComponentModel.INotifyPropertyChanged.PropertyChanged"/> event. If the new value is different
        /// from the current value, the <c>CanExecute</c> state of the test and Web UI commands is re-evaluated. If a cluster is
        /// selected, its address is also updated to match this property.</remarks>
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
                    mConnectionTest.UpdateStatus();
                    mWebUiCommand?.TryRaiseCanExecuteChanged();
                    if (mSelectedCluster != null && mSelectedCluster.HostnameOrIpAddress != mHostnameOrIpAddress)
                    {
                        mSelectedCluster.HostnameOrIpAddress = mHostnameOrIpAddress;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a collection of parent interface identifiers.
        /// </summary>
        /// <remarks>The collection contains string values representing the parent interfaces associated
        /// with the current context.</remarks>
        public ObservableCollection<string> ParentInterfaces
        {
            get
            {
                return mParentInterfaces;
            }
        }

        /// <summary>
        /// Gets or sets the selected parent interface.
        /// </summary>
        /// <remarks>Setting this property to a new value raises the property change notification.</remarks>
        public string SelectionParentInterface
        {
            get
            {
                return mSelectionParentInterface;
            }

            set
            {
                if (mSelectionParentInterface != value)
                {
                    mSelectionParentInterface = value;
                    OnPropertyChanged(nameof(SelectionParentInterface));
                }
            }
        }

        /// <summary>
        /// Gets the collection of address clusters.
        /// </summary>
        /// <remarks>The returned collection is observable, meaning it supports change notifications for
        /// updates.</remarks>
        public ObservableCollection<LanAddressClusterViewModel> Clusters
        {
            get
            {
                return mClusters;
            }
        }

        /// <summary>
        /// Gets or sets the currently selected cluster.
        /// </summary>
        /// <remarks>Setting this property updates the selected cluster and, if applicable,  refreshes
        /// dependent properties such as hostname and IDN permissions.</remarks>
        public LanAddressClusterViewModel SelectedCluster
        {
            get
            {
                return mSelectedCluster;
            }

            set
            {
                mSelectedCluster = value;
                OnPropertyChanged(nameof(SelectedCluster));
                if (mSelectedCluster != null)
                {
                    HostnameOrIpAddress = mSelectedCluster.HostnameOrIpAddress;
                    ConnectionTest.IsAllowIdn = mSelectedCluster.AllowIdn;
                }
            }
        }

        /// <summary>
        /// Gets the view model for the LAN connection test operation.
        /// </summary>
        public LanConnectionTestViewModel ConnectionTest => mConnectionTest;

        /// <summary>
        /// Gets or sets the command that displays the instrument's Web UI.
        /// </summary>
        public ICommand WebUiCommand
        {
            get
            {
                return mWebUiCommand;
            }

            set
            {
                mWebUiCommand = value;
                mWebUiCommand.TrySetCommandName(nameof(EnterAddressViewModel) + "_" + nameof(WebUiCommand));
            }
        }

        /// <summary>
        /// Retrieves the collection of selected LAN addresses from the specified address clusters.
        /// </summary>
        /// <remarks>Only addresses marked as selected are included in the result. The method processes each
        /// address and its sub-addresses, and addresses with the same remote name and credential are returned only once.</remarks>
        /// <param name="clusters">The collection of address clusters to evaluate for selected LAN addresses. Each cluster may contain multiple
        /// addresses to process.</param>
        /// <returns>An enumerable collection of <see cref="RawLanAddressViewModel"/> instances representing the selected LAN
        /// addresses. The collection will be empty if no addresses are selected in the provided clusters.</returns>
        public IEnumerable<RawLanAddressViewModel> GetSelectedAddresses(IEnumerable<LanAddressClusterViewModel> clusters)
        {
            var result = new List<RawLanAddressViewModel>();
            foreach (var cluster in clusters)
            {
                string hostnameOrIp = cluster.HostnameOrIpAddress.Trim();
                cluster.Addresses.ForEach(a =>
                {
                    if (a.SubAddresses.Count == 0)
                    {
                        RawLanAddressViewModel processedAddress = this.processAddress(cluster, hostnameOrIp, a);
                        if (processedAddress != null)
                        {
                            result.Add(processedAddress);
                        }
                    }
                    else
                    {
                        a.SubAddresses.ForEach(subAddr =>
                        {
                            RawLanAddressViewModel processedSubAddress = this.processAddress(cluster, hostnameOrIp, subAddr);
                            if (processedSubAddress != null)
                            {
                                result.Add(processedSubAddress);
                            }
                        });
                    }
                });
            }

            var returnResult = new List<RawLanAddressViewModel>();
            foreach (var addr in result)
            {
                if (!returnResult.Exists(x => x.RemoteName == addr.RemoteName && x.Credential.Value == addr.Credential.Value))
                {
                    returnResult.Add(addr);
                }
            }

            return returnResult;
        }

        /// <summary>
        /// Applies the cluster's host, credential and IDN setting to the given address.
        /// </summary>
        /// <param name="cluster">The cluster the address belongs to.</param>
        /// <param name="hostnameOrIp">The hostname or IP address, optionally preceded by a credential and '@'.</param>
        /// <param name="addr">The address to update.</param>
        /// <returns>The updated address if it is selected; otherwise, null.</returns>
        private RawLanAddressViewModel processAddress(LanAddressClusterViewModel cluster, string hostnameOrIp, RawLanAddressViewModel addr)
        {
            string credential = string.Empty;
            if (hostnameOrIp.Contains("@"))
            {
                int atIndex = hostnameOrIp.IndexOf("@");
                credential = hostnameOrIp.Substring(0, atIndex + 1);
                hostnameOrIp = hostnameOrIp.Substring(atIndex + 1);
            }

            if (IsIpv6(hostnameOrIp))
            {
                hostnameOrIp = FormulateIpv6(hostnameOrIp);
            }

            if (addr.Credential != null && !string.IsNullOrEmpty(addr.Credential.Value))
            {
                credential = addr.Credential.Value;
            }

            addr.UpdateVisaAddress(hostnameOrIp, credential, SelectionParentInterface);
            addr.HostnameOrIpAddress = hostnameOrIp;
            addr.IpAddress = string.Empty;
            addr.IpAddress = string.IsNullOrEmpty(addr.IpAddress) ? addr.HostnameOrIpAddress : addr.IpAddress;
            if (IsLegacyIpAddress(hostnameOrIp) || IsIpv6(hostnameOrIp))
            {
                addr.HostnameOrIpAddress = string.Empty;
            }

            addr.IsAllowIdn = cluster.AllowIdn;
            if (!addr.Model.StaticallyDefined)
            {
                addr.Model.StaticallyDefined = true;
            }

            if (!addr.Model.FavoriteConnection)
            {
                addr.Model.FavoriteConnection = true;
            }

            return addr.IsSelected ? addr : null;
        }

        /// <summary>
        /// Retrieves the collection of selected LAN addresses from all available clusters.
        /// </summary>
        /// <remarks>This method delegates to the overload that accepts a specific collection of clusters,
        /// using the instance's <c>Clusters</c> property as input.</remarks>
        /// <returns>An enumerable collection of <see cref="RawLanAddressViewModel"/> objects representing the selected LAN
        /// addresses. The collection will be empty if no addresses are selected.</returns>
        public IEnumerable<RawLanAddressViewModel> GetSelectedAddresses()
        {
            return GetSelectedAddresses(Clusters);
        }

        /// <summary>
        /// Determines whether the specified address string represents a valid IPv6 address.
        /// </summary>
        /// <param name="address">The address string to evaluate. This parameter cannot be null.</param>
        /// <returns>true if the specified address string represents a valid IPv6 address; otherwise, false.</returns>
        private static bool IsIpv6(string address)
        {
            IPAddress ip;
            return IPAddress.TryParse(address, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6;
        }

        /// <summary>
        /// Formats the specified IPv6 address by removing any surrounding brackets and scope identifiers, and encloses
        /// the resulting address in square brackets.
        /// </summary>
        /// <param name="ipv6">The IPv6 address to format. May include square brackets or a scope identifier.</param>
        /// <returns>A string representing the normalized IPv6 address, enclosed in square brackets.</returns>
        private static string FormulateIpv6(string ipv6)
        {
            if (ipv6.StartsWith("[") && ipv6.EndsWith("]"))
            {
                ipv6 = ipv6.Substring(1);
                int index1 = ipv6.LastIndexOf("]");
                ipv6 = ipv6.Substring(0, index1);
            }

            // remove scope identifier in Link-local Addresses
            int index = ipv6.IndexOf("%");
            if (index > 0)
            {
                ipv6 = ipv6.Substring(0, index);
            }

            StringBuilder builder = new StringBuilder();
            builder.Append("[").Append(ipv6).Append("]");
            return builder.ToString();
        }

        /// <summary>
        /// Determines whether the specified string is a valid IPv4 address.
        /// </summary>
        /// <param name="hostnameOrIpAddress">The string to evaluate as an IP address. Can be a hostname or an IP address.</param>
        /// <returns>true if the specified string is a valid IPv4 address; otherwise, false.</returns>
        private bool IsLegacyIpAddress(string hostnameOrIpAddress)
        {
            IPAddress ip;
            return IPAddress.TryParse(hostnameOrIpAddress, out ip) && ip.AddressFamily == AddressFamily.InterNetwork;
        }
    }
}
