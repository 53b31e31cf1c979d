/*
 * Wraps one LAN instrument address (HiSLIP, VXI-11 or socket) for editing, or, when built from a
 * protocol string alone, a header node with no model whose SubAddresses holds such address items.
 * Most properties read and write the LanInstrumentMetadata directly, while host name and IP are
 * kept locally and pushed back by updateToModel, which for HiSLIP adds the credential text in
 * front of them. Credential edits trigger the same write-back and then OnNotifyChanged.
 * UpdateVisaAddress builds the model's VISA address from the current protocol, and AddCommand
 * appends new HiSLIP entries to SubAddresses. Each IsSelected change calls SelectionChangeHandler
 * so an owner can react.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Collections.ObjectModel;

using Connectivity.Presentation;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// <typeparamref name="RawLanAddressViewModel"/> represents the Lan Instrument model.
    /// </summary>
    public class RawLanAddressViewModel : NotifyChangeViewModel, INotifyValidation
    {

        #region Class Data Members

        #region interface

        /// <summary>
        /// Display headers for the three protocols; the constructors pick one by the protocol
        /// string.
        /// </summary>
        private const string HiSlipHeader = "HiSLIP";
        private const string Vxi11Header = "Instrument (VXI-11)";
        private const string SocketHeader = "Socket";

        #endregion

        private string mId = string.Empty;
        private string mHeader = string.Empty;
        private string mDescription = string.Empty;
        private string mErrorMessage = string.Empty;
        private string mHostNameOrIp = string.Empty;
        private string mIpAddress = string.Empty;

        /// <summary>
        /// Protocol flags kept mutually exclusive by their private setters: setting one to true
        /// clears the other two.
        /// </summary>
        private bool mIsHislip;
        private bool mIsVxi11;
        private bool mIsSocket;
        private bool mIsSelected;
        private bool mIsAutoDiscovered;
        private bool mHasError;

        /// <summary>
        /// Both stay null on a header node built by the protocol-string constructor.
        /// </summary>
        private CredentialViewModel mCredential = null;
        private LanInstrumentMetadata mModel = null;

        #region sub address 

        private bool mMultiSubAddresses = false;

        /// <summary>
        /// Entries grouped under a header node; addSubAddressOfHislip appends to it.
        /// </summary>
        private ObservableCollection<RawLanAddressViewModel> mSubAddresses = new ObservableCollection<RawLanAddressViewModel>();

        #endregion sub address 

        #region protocol

        private System.Windows.Input.ICommand mAddCommand = null;

        private bool mProtocolSelected = false;

        private string mProtocolHeader;

        #endregion

        #endregion Class Data Members

        #region Constructors

        /// <summary>
        /// Header node: only ProtocolHeader is set, by exact, case-sensitive match on "HISlip" or
        /// "Vxi11"; any other string, null included, gives the socket header. Model and Credential
        /// stay null here, so the model-backed properties and IsSelected are not usable on this
        /// node.
        /// </summary>
        public RawLanAddressViewModel(string protocol)
        {
            if (protocol == "HISlip"){
                ProtocolHeader = HiSlipHeader;

            }else if (protocol == "Vxi11"){
                ProtocolHeader = Vxi11Header;

            }else {
                ProtocolHeader = SocketHeader;
            }

        }

        /// <summary>
        /// Holds the given metadata itself rather than a copy, so every setter below writes into
        /// the caller's object. Each instance gets a new GUID Id.
        /// </summary>
        public RawLanAddressViewModel(LanInstrumentMetadata model)
        {
            if (model == null)
            {
                throw new System.ArgumentNullException("model");
            }

            mModel = model;
            Id = Guid.NewGuid().ToString();
            mCredential = new CredentialViewModel();
            // A credential change first rewrites the model's host and IP with the new credential
            // prefix, then notifies, so listeners see the updated model.
            mCredential.NotifyChangeHandler = () =>
            {
                updateToModel();
                OnNotifyChanged();
            };
            
            // Protocol match is exact and case-sensitive; a value such as "hislip" falls through
            // to the socket branch.
            if (mModel.TcpipProtocol == "HISlip")
            {
                IsHislip = true;
                Header = HiSlipHeader;
                PortNumber = model.TcpipPort;
                RemoteName = model.TcpipRemoteName;
                
                // Only HiSLIP entries split a credential prefix off host and IP; the other two
                // branches copy them verbatim.
                initFromModel();

            }else if (mModel.TcpipProtocol == "Vxi11") {
                // VXI-11 entries start selected. This runs before IsVxi11 is set, while mIsHislip
                // is false, so the credential's Validate flag becomes false.
                IsSelected = true; 
                IsVxi11 = true;
                Header = Vxi11Header;
                RemoteName = model.TcpipRemoteName;
                
                mIpAddress = model.TcpipIpAddressString;
                mHostNameOrIp = mModel.TcpipHostName;

            }else {
                IsSocket = true;
                Header = SocketHeader;
                PortNumber = model.TcpipPort;
                
                mIpAddress = model.TcpipIpAddressString;
                mHostNameOrIp = mModel.TcpipHostName;
            }

        }

        #endregion Constructors

        public LanInstrumentMetadata Model { get { return mModel; } }

        #region property

        public string Id
        {
            get
            {
                return mId;
            }
            set
            {
                if (mId != value)
                {
                    mId = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public string Header
        {
            get
            {
                return mHeader;
            }
            set
            {
                if (mHeader != value)
                {
                    mHeader = value;
                    OnPropertyChanged("Header");

                }
            }
        }

        /// <summary>
        /// Invoked after every change of IsSelected, once the property change and credential
        /// validation are done.
        /// </summary>
        public System.Action SelectionChangeHandler { get; set; }

        public bool IsSelected
        {
            get
            {
                return mIsSelected;   
            }
            set
            {
                if (mIsSelected != value)
                {
                    mIsSelected = value;
                    OnPropertyChanged("IsSelected");
                    // Credential validation is turned on only for a selected HiSLIP entry, the
                    // only protocol whose addresses carry credential text in updateToModel.
                    mCredential.Validate = this.mIsHislip && this.mIsSelected ;
                    if (SelectionChangeHandler != null)
                    {
                        SelectionChangeHandler();
                    }
                    
                }
            }
        }

        /// <summary>
        /// RemoteName, PortNumber, Protocol and IsAllowIdn read and write the model directly, with
        /// no local copy.
        /// </summary>
        public string RemoteName
        {
            get
            {
                return mModel.TcpipRemoteName;
            }
            set
            {
                if (mModel.TcpipRemoteName != value)
                {
                    mModel.TcpipRemoteName = value;
                    OnPropertyChanged("RemoteName");
                }
            }
        }

        public string Description
        {
            get
            {
                return mDescription;
            }
            set
            {
                if (mDescription != value)
                {
                    mDescription = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        public int PortNumber
        {
            get
            {
                return mModel.TcpipPort;
            }
            set
            {
                if (mModel.TcpipPort != value)
                {
                    mModel.TcpipPort = value;
                    OnPropertyChanged("PortNumber");
                }
            }
        }

        public string Protocol
        {
            get
            {
                return mModel.TcpipProtocol;
            }
            set
            {
                if (mModel.TcpipProtocol != value)
                {
                    mModel.TcpipProtocol = value;
                    OnPropertyChanged("Protocol");
                }
            }
        }

        /// <summary>
        /// Setting one protocol flag to true clears the others; setting it to false leaves them as
        /// they are. None of these setters raises PropertyChanged.
        /// </summary>
        public bool IsHislip
        {
            get
            {
                return mIsHislip;
            }
            private set
            {
                if (mIsHislip != value){
                    mIsHislip = value;
                    if (mIsHislip)
                    {
                        IsVxi11 = false;
                        IsSocket = false;
                    }
                }
            }
        }

        public bool IsVxi11
        {
            get
            {
                return mIsVxi11;
            }
            private set
            {
                if (mIsVxi11 != value)
                {
                    mIsVxi11 = value;
                    if (mIsVxi11)
                    {
                        IsHislip = false;
                        IsSocket = false;
                    }
                }
            }
        }

        public bool IsSocket
        {
            get
            {
                return mIsSocket;
            }
            private set
            {
                if (mIsSocket != value)
                {
                    mIsSocket = value;
                    if (mIsSocket)
                    {
                        IsHislip = false;
                        IsVxi11 = false;
                    }
                }
            }
        }

		/// <summary>
		/// Writes the model through updateToModel before raising PropertyChanged, so bindings
		/// refreshed by the event see the updated model; IpAddress does the same.
		/// </summary>
		public string HostnameOrIpAddress
        {
            get
            {
                return mHostNameOrIp;
            }
            set
            {
                if (mHostNameOrIp != value)
                {
                    mHostNameOrIp = value;
                    updateToModel();
                    OnPropertyChanged("HostnameOrIpAddress");
                }
            }
        }
        public CredentialViewModel Credential
        {
            get
            {
                return mCredential;
            }
        }

        public string IpAddress
        {
            get
            {
                return mIpAddress;
            }
            set
            {
                if (mIpAddress != value)
                {
                    mIpAddress = value;
                    updateToModel();
                    OnPropertyChanged("IpAddress");
                }
            }
        }

        
        public bool IsAllowIdn
        {
            get
            {
                return mModel.AutoIdentify;
            }
            set
            {
                if (mModel.AutoIdentify != value)
                {
                    mModel.AutoIdentify = value;
                    OnPropertyChanged("IsAllowIdn");
                }
            }
        }

		public bool IsAutoDiscovered
        {
            get
            {
                return mIsAutoDiscovered;
            }
            set
            {
                if (mIsAutoDiscovered != value)
                {
                    mIsAutoDiscovered = value;
                    OnPropertyChanged("IsAutoDiscovered");
                }
            }
        }

        public bool HasError
        {
            get
            {
                return mHasError;
            }
            set
            {
                if (mHasError != value)
                {
                    mHasError = value;
                    OnPropertyChanged("HasError");
                }
            }
        }


        public string ErrorMessage
        {
            get
            {
                return mErrorMessage;
            }
            set
            {
                if (mErrorMessage != value)
                {
                    mErrorMessage = value;
                    OnPropertyChanged("ErrorMessage");
                }
            }
        }

        public ObservableCollection<RawLanAddressViewModel> SubAddresses
        {
            get
            {
                return mSubAddresses;
            }
        }
        public bool MultiSubAddresses {
            get
            {
                return mMultiSubAddresses;
            }
            set
            {
                if (mMultiSubAddresses != value)
                {
                    mMultiSubAddresses = value;
                    OnPropertyChanged("MultiSubAddresses");
                }
            }
        }

        /// <summary>
        /// Setting true selects the first sub-address, so SubAddresses must hold at least one entry
        /// first, since First throws on an empty collection. Setting false clears the selection of
        /// every sub-address.
        /// </summary>
        public bool ProtocolSelected
        {
            get
            {
                return mProtocolSelected;
            }
            set
            {
                if (mProtocolSelected != value)
                {
                    mProtocolSelected = value;
                    OnPropertyChanged("ProtocolSelected");
                    if (mProtocolSelected)
                    {
                        mSubAddresses.First().IsSelected = true;
                    }else{
                        foreach(var item in mSubAddresses)
                        {
                            item.IsSelected = false;    
                        }
                    }
                }
            }
        }

        public string ProtocolHeader
        {
            get
            {
                return mProtocolHeader;
            }
            set
            {
                if (mProtocolHeader != value)
                {
                    mProtocolHeader = value;
                    OnPropertyChanged("ProtocolHeader");

                }
            }
        }
        
        public ICommand AddCommand
        {
            get
            {
                if (mAddCommand == null)
                {
                    mAddCommand = new DelegateCommand(()=> {
                        addSubAddressOfHislip();
                    });
                    mAddCommand.TrySetCommandName("RawLanAddressViewModel_AddCommand");
                }

                return mAddCommand;
            }
        }
        /// <summary>
        /// Updates the Visa Address for the Raw LAN instrument element.
        /// </summary>
        /// <param name="hostOrIp">The name or IP address of the LAN instrument.</param>
        /// <param name="decorator">The hostname decorator -- used if a hostname is applicable.</param>
        /// <param name="visaInterfaceId">The VISA interface ID of the LAN instrument.</param>
        public void UpdateVisaAddress(string hostOrIp, string decorator, string visaInterfaceId)
        {


            string visaAddress = string.Empty;
            string remoteName = string.Empty;
            // A host containing ':' is treated as an IPv6 literal and wrapped in brackets, adding
            // only the missing ones: "fe80::1" becomes "[fe80::1]".
            if (hostOrIp.Contains(":"))
            {
                if (!hostOrIp.StartsWith("["))
                {
                    hostOrIp = "[" + hostOrIp;
                }
                if (!hostOrIp.EndsWith("]"))
                {
                    hostOrIp = hostOrIp + "]";
                }
            }

            if (IsHislip)
            {
                remoteName = RemoteName.Length>0?RemoteName:"hislip0";
                visaAddress = string.Format("{0}::{1}{2}::{3}::INSTR", visaInterfaceId, decorator, hostOrIp, remoteName);

            }else if (IsSocket)
            {
                visaAddress = string.Format("{0}::{1}::{2}::SOCKET", visaInterfaceId, hostOrIp, PortNumber.ToString());

            }else{
                // Every non-HiSLIP, non-socket entry, VXI-11 included, gets the INSTR form with
                // "inst0" as the default remote name.
                remoteName = RemoteName.Length>0?RemoteName:"inst0";
                visaAddress = string.Format("{0}::{1}::{2}::INSTR", visaInterfaceId, hostOrIp, remoteName);
            }

            mModel.VisaAddress = visaAddress;
        }

        #endregion

        #region private methods
        
        /// <summary>
        /// Splits a credential prefix off the stored host name and IP at the first '@': for
        /// "user@host1" the text "user@", '@' included, is passed to the credential's SetValue and
        /// "host1" becomes the local value. When both fields carry a prefix, the IP's prefix is set
        /// last.
        /// </summary>
        private void initFromModel()
        {
            if (!string.IsNullOrEmpty(mModel.TcpipHostName))
            {
                string hostname = mModel.TcpipHostName;

                int pos_s = hostname.IndexOf("@");
                if (pos_s != -1)
                {
                    mCredential.SetValue(hostname.Substring(0 , pos_s+1));
                    mHostNameOrIp = hostname.Substring(pos_s+1 , hostname.Length - pos_s -1);

                }else {
                    mHostNameOrIp = hostname;
                
                }
            }

            // Empty or null fields are skipped, leaving the local value as it was.
            if (!string.IsNullOrEmpty(mModel.TcpipIpAddressString))
            {
                string ip = mModel.TcpipIpAddressString;
                
                int pos_s = ip.IndexOf("@");
                if (pos_s != -1)
                {
                    mCredential.SetValue(ip.Substring(0 , pos_s+1));
                    mIpAddress = ip.Substring(pos_s+1 , ip.Length - pos_s -1);
                
                }else {
                    mIpAddress = ip;
                
                }
            }

        }

        /// <summary>
        /// Update RawLanAddressViewModel data to Model. 
        /// </summary>
        private void updateToModel()
        {
            // Only HiSLIP entries get the credential prefix: Value "user@" and host "host1" give
            // "user@host1", with nothing added between them. An empty host or IP stays empty even
            // when a credential is set.
            if (mModel.TcpipProtocol == "HISlip")
            {
                string hostName = string.Empty;
                if (!string.IsNullOrEmpty(mHostNameOrIp))
                {
                    if (!string.IsNullOrEmpty(mCredential.Value))
                    {
                        hostName = string.Format("{0}{1}", mCredential.Value, mHostNameOrIp);
                    }else {
                        hostName = mHostNameOrIp;
                    }
                }
                mModel.TcpipHostName = hostName;

                string ipAddress = string.Empty;
                if (!string.IsNullOrEmpty(mIpAddress))
                {
                    if (!string.IsNullOrEmpty(mCredential.Value))
                    {
                        ipAddress = string.Format("{0}{1}", mCredential.Value, mIpAddress);
                    }else {
                        ipAddress = mIpAddress;
                    }
                }
                mModel.TcpipIpAddressString = ipAddress;

            }else{
                // Other protocols store host and IP exactly as entered.
                mModel.TcpipHostName = mHostNameOrIp;
                mModel.TcpipIpAddressString = mIpAddress;
            }
        }

        /// <summary>
        /// Returns false for an empty SubAddresses.
        /// </summary>
        public bool HasSubAddressSelected()
        {
            foreach(RawLanAddressViewModel item in SubAddresses)
            {
                if (item.IsSelected)
                {
                    return true;                    
                }
            }

            return false;
        }

        /// <summary>
        /// Adds a new selected HiSLIP entry to SubAddresses and marks this node as holding several.
        /// </summary>
        private void addSubAddressOfHislip()
        {
            // On a header node (no model) the first sub-address serves as template, so
            // SubAddresses must not be empty; otherwise this entry is the template.
            RawLanAddressViewModel lvm = this.mModel==null ? SubAddresses.First() : this;
            LanInstrumentMetadata subModel = mModel==null ? SubAddresses.First().Model.GenerateByProtocol("HISlip") : mModel.GenerateByProtocol("HISlip");

            string cred = lvm.Credential.Value;

            // Every occurrence of the template's credential text is removed from the four address
            // fields of the generated model before it is wrapped.
            if (!string.IsNullOrEmpty(cred))
            {
                subModel.SiclAddress = subModel.SiclAddress.Replace(cred, "");
                subModel.TcpipIpAddressString = subModel.TcpipIpAddressString.Replace(cred, "");
                subModel.VisaAddress = subModel.VisaAddress.Replace(cred, "");
                subModel.TcpipHostName = subModel.TcpipHostName.Replace(cred, "");

            }

            // The new entry is created through the model constructor, so the protocol of subModel
            // chooses its branch and initFromModel runs for HiSLIP.
            RawLanAddressViewModel itemVm = new RawLanAddressViewModel(subModel);

            itemVm.IsSelected = true;
            SubAddresses.Add(itemVm);

            this.MultiSubAddresses = true;
        }

        /// <summary>
        /// True when any sub-address matches both the credential Value and the remote name exactly;
        /// false for an empty SubAddresses.
        /// </summary>
        public bool isExistSubAddress(string srcCred, string srcRemoteName )
        {
            foreach(RawLanAddressViewModel item in SubAddresses)
            {
                    if (item.Credential.Value == srcCred && item.RemoteName == srcRemoteName)
                {
                        return true; 

                }
            }

            return false;
        }


        #endregion
    }
}
