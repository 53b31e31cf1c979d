using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Events;
using Connectivity.Presentation;
using Microsoft.Practices.Prism.PubSubEvents;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Connectivity.Common;

namespace ConnectionExpert.Client.Components.Instruments
{
	public abstract class RemoteInterfaceBaseViewModel : InstrumentEditViewModel
	{
		private readonly ObservableCollection<string> mAvailableTcpipIds = new ObservableCollection<string>();
		private readonly ObservableCollection<int> mAvailableLus = new ObservableCollection<int>();

		private IEventAggregator mEventAggregator;
		private readonly InterfacesSearchViewModel mInterfaceSearchViewModel;
		private ICommand mFindInterfacesCommand;
		private string mToken;
		private string mTcpipInterfaceId;
		private string mHostName;
		private string mIpAddress;
		private string mHostnameOrIpAddress;
		private string mRemoteInterfaceName;

		public RemoteInterfaceBaseViewModel(IServiceProvider serviceProvider, IEventAggregator eventAggregator)
			: base(serviceProvider)
		{
			if (eventAggregator == null) throw new ArgumentNullException("eventAggregator");

			mEventAggregator = eventAggregator;
			mInterfaceSearchViewModel = serviceProvider.GetService<InterfacesSearchViewModel>();
			mEventAggregator.GetEvent<SelectedRemoteInterfaceChangedEvent>().Subscribe(SelectedInterfaceChanged, ThreadOption.UIThread);
		}

		public InterfacesSearchViewModel InterfaceSearchViewModel
		{
			get { return mInterfaceSearchViewModel; }
		}

		public ObservableCollection<string> AvailableTcpipIds
		{
			get { return mAvailableTcpipIds; }
		}

		public ObservableCollection<int> AvailableLus
		{
			get { return mAvailableLus; }
		}

		public string TcpipInterfaceId
		{
			get { return mTcpipInterfaceId; }
			set
			{
				if (value == null) return;
				mTcpipInterfaceId = value;
				OnPropertyChanged("TcpipInterfaceId");
			}
		}

		public string HostnameOrIpAddress
		{
			get { return mHostnameOrIpAddress; }
			set
			{
				if (mHostnameOrIpAddress != value)
				{
					mHostnameOrIpAddress = value;
					OnPropertyChanged("HostnameOrIpAddress");

					// determine if the value is an IP Address or Hostname , the binding property will be update those related properties
					IPAddress address;
					if (IPAddress.TryParse(mHostnameOrIpAddress, out address))
					{
						IpAddressProperty = mHostnameOrIpAddress;
					}
					else
					{
						Hostname = mHostnameOrIpAddress;
					}
				}
			}
		}

		public string Hostname
		{
			get { return mHostName; }
			set
			{
				if (mHostName != value)
				{
					mHostName = value;
					UpdateVisaAddress();
					OnPropertyChanged("Hostname");
				}
			}
		}

		public string IpAddressProperty
		{
			get { return mIpAddress; }
			set
			{
				if (mIpAddress != value)
				{
					mIpAddress = value;
					UpdateVisaAddress();
					OnPropertyChanged("IpAddressProperty");
				}
			}
		}

		public string RemoteInterfaceName
		{
			get { return mRemoteInterfaceName; }
			set
			{
				if (mRemoteInterfaceName != value)
				{
					mRemoteInterfaceName = value;
					UpdateVisaAddress();
					OnPropertyChanged("RemoteInterfaceName");
				}
			}
		}

		public ICommand FindInterfacesCommand
		{
			get
			{
				if (mFindInterfacesCommand == null)
				{
					mFindInterfacesCommand = new DelegateCommand(() =>
					{
						if (mInterfaceSearchViewModel.IsSearching)
						{
							StopFindInterfaces();
						}
						else
						{
							StartFindInterfaces();
						}
					}, () => CanFindInterfaces());
				}

				return mFindInterfacesCommand;
			}
		}

		protected override async Task LoadContent()
		{
			await base.LoadContent();

			// Clear old data whenever load again.
			mInterfaceSearchViewModel.Clear();

			// update agent name for interface search identity.
			mInterfaceSearchViewModel.CallingAgent = AgentName;

			mInterfaceSearchViewModel.SearchStatus = string.Empty;

			this.TcpipInterfaceId = Model.TcpipInterfaceId;
			this.HostnameOrIpAddress = Model.Hostname;
			this.RemoteInterfaceName = Model.RemoteSiclIntf;
		}

		protected override void OnUnload()
		{
			base.OnUnload();

			// cancel the listening when leaving from base page.
			if (mInterfaceSearchViewModel.IsSearching)
			{
				StopFindInterfaces();
			}
		}

		protected override async Task SaveChanges()
		{
			await base.SaveChanges();

			Model.TcpipInterfaceId = TcpipInterfaceId;
			Model.Hostname = HostnameOrIpAddress;
			Model.RemoteSiclIntf = RemoteInterfaceName;
		}

		/// <summary>
		/// Start the find interface
		/// </summary>
		protected async void StartFindInterfaces()
		{
			// use new Guid to uniquely identify each search
			mToken = Guid.NewGuid().ToString();
			var obj = new InterfaceSearchModel
			{
				Token = mToken,
				TcpIpInterfaceId = TcpipInterfaceId,
				DeviceName = this.DeviceName,
				AgentName = this.AgentName
			};
			await mInterfaceSearchViewModel.StartSearch(obj);
		}

		/// <summary>
		/// Generate the visa address
		/// </summary>
		/// <returns>Visa address string</returns>
		protected override string GenerateVisaAddress()
		{
			return this.VisaInterfaceId;
		}

		/// <summary>
		/// Stop the find interface
		/// </summary>
		protected virtual async void StopFindInterfaces()
		{
			var obj = new InterfaceSearchModel
			{
				Token = mToken,
				TcpIpInterfaceId = TcpipInterfaceId,
				DeviceName = this.DeviceName,
				AgentName = this.AgentName
			};
			await mInterfaceSearchViewModel.StopSearch(obj);
		}

		protected override void PrepareConnectionTest()
		{
			base.PrepareConnectionTest();

			if (Model != null)
			{
				Model.Hostname = HostnameOrIpAddress;
			}
		}

		/// <summary>
		/// Determine whether the instrument interface search is enabled
		/// </summary>
		/// <returns>true if successful. false if not.</returns>
		public virtual bool CanFindInterfaces()
		{
			// By default returns true, for configure new Instrument wizard
			// Derived class can overwrite this function and return false before configuration
			// In this case, it implies the application has already known the selected remote interface
			// and there's no need to find interface.
			// For connect to instrument wizard, will return false until the configuration is done.
			return true;
		}

		private void SelectedInterfaceChanged(RemoteInterfaceChangedEventArgs args)
		{
			if (args == null || args.Record == null || args.Agent != AgentName) return;

			HostnameOrIpAddress = string.IsNullOrEmpty(args.Record.IpAddress) ? args.Record.Hostname : args.Record.IpAddress;
			RemoteInterfaceName = args.Record.RemoteName;
		}

		public override bool CanAccept()
		{
			//This function determines if Finish/Save button is enabled
			return (!string.IsNullOrEmpty(HostnameOrIpAddress)
				&& !string.IsNullOrEmpty(RemoteInterfaceName)
				&& !string.IsNullOrEmpty(TcpipInterfaceId)
				&& !string.IsNullOrEmpty(VisaInterfaceId)
				&& this.IsDirty);
		}

		public bool CanTestInstrument()
		{
			return (!string.IsNullOrEmpty(HostnameOrIpAddress) && !string.IsNullOrEmpty(RemoteInterfaceName));
		}

		/// <summary>
		/// Commit updates,Add or update instrument
		/// </summary>
		/// <returns>Task object used for async operation</returns>
		protected override async Task CommitUpdates()
		{
			ShowBusyIndicator();
			try
			{
				OperationSession session = await ApiService.AddOrUpdateManualDevice(AgentName, DeviceName, Model);

				await ApiService.WaitSessionFinished(session, s => UpdateBusyIndicatorStatus(s?.Status));
			}
			finally
			{
				HideBusyIndicator();
			}

			mEventAggregator.GetEvent<RawInstrumentChangedEvent>().Publish(Model);
		}
	}
}
