/*
 * Runs a remote-interface search for the UI and keeps the bound state in step with it. StartSearch
 * starts the finder subscriber and subscribes RemoteInterfaceStatusUpdate to status events on the
 * UI thread, so progress text lands in SearchStatus. It then awaits the API search and refills
 * Records. StopSearch asks the API to stop and appends the usable partial results. Both methods
 * pick SearchStatus from HasRecords and WasCancelled, and both unsubscribe through
 * mFindingEventToken, which only StartSearch sets.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Connectivity.Presentation;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.Components.Instruments
{
	public class InterfacesSearchViewModel : ViewModel
	{
		/// <summary>
		/// Every dependency is null-checked and an ArgumentNullException names the missing
		/// parameter. The command label starts as the find label, which StartSearch swaps for the
		/// stop label while a search runs.
		/// </summary>
		public InterfacesSearchViewModel(IApiService apiService, ICommunicationClient client, ILoggerFactory loggerFactory, IEventAggregator eventAggregator, IResourceProvider resourceProvider, IRemoteInterfaceFinderSubscriber finderSubscriber)
		{
			if (apiService == null)
			{
				throw new ArgumentNullException("apiService");
			}
			if (client == null)
			{
				throw new ArgumentNullException("client");
			}
			if (loggerFactory == null)
			{
				throw new ArgumentNullException("loggerFactory");
			}
			if (eventAggregator == null)
			{
				throw new ArgumentNullException("eventAggregator");
			}
			if (resourceProvider == null)
			{
				throw new ArgumentNullException("resourceProvider");
			}
			if (finderSubscriber == null)
			{
				throw new ArgumentNullException("finderSubscriber");
			}
			mResourceProvider = resourceProvider;
			mClient = client;
			mApiService = apiService;
			mLogger = loggerFactory.CreateLogger<InterfacesSearchViewModel>();
			mEventAggregator = eventAggregator;
			mFinderSubscriber = finderSubscriber;
			mSearchCommandLabel = mResourceProvider.GetString("LabelFindInterface");
			WasCancelled = false;
		}

		public string SearchCommandLabel
		{
			get
			{
				return mSearchCommandLabel;
			}
			set
			{
				if (mSearchCommandLabel != value)
				{
					mSearchCommandLabel = value;
					OnPropertyChanged("SearchCommandLabel");
				}
			}
		}

		public string SearchStatus
		{
			get
			{
				return mSearchStatus;
			}
			set
			{
				if (mSearchStatus != value)
				{
					mSearchStatus = value;
					OnPropertyChanged("SearchStatus");
				}
			}
		}

		/// <summary>
		/// Has no change notification. Its value travels as Agent in every selection event that
		/// SelectedRecord publishes.
		/// </summary>
		public string CallingAgent
		{
			get
			{
				return mCallingAgent;
			}
			set
			{
				mCallingAgent = value;
			}
		}

		public bool IsSearching
		{
			get
			{
				return mIsSearching;
			}
			set
			{
				if (mIsSearching != value)
				{
					mIsSearching = value;
					OnPropertyChanged("IsSearching");
				}
			}
		}

		/// <summary>
		/// StartSearch resets this and StopSearch sets it. It chooses between the two no-results
		/// messages.
		/// </summary>
		public bool WasCancelled { get; set; }

		public bool HasRecords
		{
			get
			{
				return mHasRecords;
			}
			set
			{
				if (mHasRecords != value)
				{
					mHasRecords = value;
					OnPropertyChanged("HasRecords");
				}
			}
		}

		public bool ShowRecords
		{
			get
			{
				return mShowRecords;
			}
			set
			{
				if (mShowRecords != value)
				{
					mShowRecords = value;
					OnPropertyChanged("ShowRecords");
				}
			}
		}

		/// <summary>
		/// The same collection instance lasts for the view model's life. Searches clear and add to
		/// it, so bindings to it stay valid.
		/// </summary>
		public ObservableCollection<RemoteInterfaceModel> Records
		{
			get
			{
				return mRecords;
			}
		}

		public RemoteInterfaceModel SelectedRecord
		{
			get
			{
				return mSelectedRecord;
			}
			// Publishes SelectedRemoteInterfaceChangedEvent only on a real change, and before the
			// property notification. Setting null publishes an event whose Record is null.
			set
			{
				if (mSelectedRecord != value)
				{
					mSelectedRecord = value;
					mEventAggregator.GetEvent<SelectedRemoteInterfaceChangedEvent>().Publish(new RemoteInterfaceChangedEventArgs
					{
						Record = mSelectedRecord,
						Agent = CallingAgent
					});
					OnPropertyChanged("SelectedRecord");
				}
			}
		}

		public void Clear()
		{
		}

		/// <summary>
		/// A null or empty DeviceName returns at once, before any label, subscription or finder
		/// call, so the finally block does not run either.
		/// </summary>
		public async Task StartSearch(InterfaceSearchModel model)
		{
			if (string.IsNullOrEmpty(model.DeviceName))
			{
				return;
			}
			SearchCommandLabel = mResourceProvider.GetString("LabelStopFindInterface");
			try
			{
				mFinderSubscriber.BeginSearchRemoteInterfaces();
				// Subscribing on the UI thread lets the handler set the bound SearchStatus
				// directly. The token is kept so both search methods can unsubscribe.
				mFindingEventToken = mEventAggregator.GetEvent<ServiceFindRemoteInterfacesStatusEvent>().Subscribe(RemoteInterfaceStatusUpdate, ThreadOption.UIThread);
				IsSearching = true;
				// State is reset before the await, so a search that yields nothing shows no rows
				// from the previous search.
				Records.Clear();
				HasRecords = false;
				ShowRecords = false;
				WasCancelled = false;
				System.Threading.Thread.Sleep(50);
				var ret = await mApiService.FindRemoteDevicesAsync(model, 240000);
				foreach (RemoteInterfaceModel item in ret)
				{
					Records.Add(item);
				}
				HasRecords = Records.Any();
				ShowRecords = HasRecords;
				// If any records came back, the status is cleared. With no records, a StopSearch
				// that ran during the await has set WasCancelled, so the cancelled message is
				// shown instead of the not-found one.
				if (HasRecords)
				{
					SearchStatus = string.Empty;
				}
				else if (WasCancelled)
				{
					SearchStatus = mResourceProvider.GetString("LabelNoInterfacesFoundBecauseCancelled");
				}
				else
				{
					SearchStatus = mResourceProvider.GetString("LabelNoInterfaceFound");
				}
				SearchCommandLabel = mResourceProvider.GetString("LabelFindInterface");
				IsSearching = false;
			}
			catch (Exception ex)
			{
				// Only the label and IsSearching are restored here. The error text carries the
				// agent, the device and the exception message, and it goes to ex.Handle with the
				// logger.
				SearchCommandLabel = mResourceProvider.GetString("LabelFindInterface");
				IsSearching = false;
				string error = string.Format("Error getting remote devices, Agent={0}, Device={1}. Error return\n{2}", model.AgentName, model.DeviceName, ex.Message);
				ex.Handle(mLogger, error);
			}
			finally
			{
				// Runs on success and on failure: it ends the finder search, publishes the done
				// event with 0, and drops the status subscription.
				mFinderSubscriber.EndSearchRemoteInterfaces();
				mEventAggregator.GetEvent<FindRemoteInterfacesDoneEvent>()?.Publish(0);
				mEventAggregator.GetEvent<ServiceFindRemoteInterfacesStatusEvent>()?.Unsubscribe(mFindingEventToken);
			}
		}

		/// <summary>
		/// A null model throws. Results are appended to Records without clearing it, so they join
		/// whatever StartSearch has already added.
		/// </summary>
		public async Task StopSearch(InterfaceSearchModel model)
		{
			if (model == null)
			{
				throw new ArgumentNullException("model");
			}
			SearchCommandLabel = SR.GetString("LabelFindInterface");
			try
			{
				var ret = await mApiService.StopFindRemoteDevices(model);
				foreach (RemoteInterfaceModel item in ret)
				{
					// Items missing a hostname, an IP address or a remote name are dropped.
					if (!string.IsNullOrEmpty(item.Hostname) && !string.IsNullOrEmpty(item.IpAddress) && !string.IsNullOrEmpty(item.RemoteName))
					{
						Records.Add(item);
					}
				}
				HasRecords = Records.Any();
				ShowRecords = HasRecords;
				IsSearching = false;
				WasCancelled = true;
				if (HasRecords)
				{
					SearchStatus = string.Empty;
				}
				else if (WasCancelled)
				{
					SearchStatus = mResourceProvider.GetString("LabelNoInterfacesFoundBecauseCancelled");
				}
				else
				{
					SearchStatus = mResourceProvider.GetString("LabelNoInterfaceFound");
				}
				SearchCommandLabel = mResourceProvider.GetString("LabelFindInterface");
			}
			catch (Exception ex)
			{
				string error = string.Format("Error stopping remote devices, Agent={0}, Device={1}. Error return\n{2}", model.AgentName, model.DeviceName, ex.Message);
				ex.Handle(mLogger, error);
			}
			finally
			{
				// The token is null until StartSearch has subscribed at least once.
				if (mFindingEventToken != null)
				{
					mEventAggregator.GetEvent<ServiceFindRemoteInterfacesStatusEvent>().Unsubscribe(mFindingEventToken);
				}
			}
		}

		private void RemoteInterfaceStatusUpdate(RemoteInterfaceModel model)
		{
			// The localized template gets the status message, hostname, IP address and remote name
			// as arguments {0} to {3}.
			string status = string.Format(mResourceProvider.GetString("LabelRemoteInterfaceSearch_StatusUpdateFormat"), model.StatusMessage, model.Hostname, model.IpAddress, model.RemoteName);
			SearchStatus = status;
		}

		private readonly ObservableCollection<RemoteInterfaceModel> mRecords = new ObservableCollection<RemoteInterfaceModel>();

		private string mSearchCommandLabel;

		private string mSearchStatus;

		private string mCallingAgent;

		private bool mIsSearching;

		private bool mHasRecords;

		private bool mShowRecords;

		private readonly IApiService mApiService;

		private readonly ICommunicationClient mClient;

		private readonly ILogger mLogger;

		private readonly IEventAggregator mEventAggregator;

		private readonly IResourceProvider mResourceProvider;

		private readonly IRemoteInterfaceFinderSubscriber mFinderSubscriber;

		private RemoteInterfaceModel mSelectedRecord;

		private SubscriptionToken mFindingEventToken;
	}
}
