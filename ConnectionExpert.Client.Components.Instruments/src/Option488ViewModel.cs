/*
 * Edits the GPIB (488) settings of one instrument together with the 488 enable option fetched from
 * the API service. Initialize must run first. It remembers the parent edit view model, copies the
 * parent's model fields into the bindable properties when the parent implements
 * IGpibModelProvider, and fetches the current 488 options. SaveChanges copies the properties back
 * into that model, and writes the enable option to the service only when the user toggled it. The
 * overridden OnPropertyChanged links the two view models, so any change here raises the parent's
 * IsDirty.
 */
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Collections.Generic;
using System.Threading.Tasks;
using Connectivity.Presentation;
using System;

namespace ConnectionExpert.Client.Components.Instruments
{
	public class Option488ViewModel : ViewModel
	{
		private readonly IApiService mApiService;
		private readonly IEventAggregator mEventAggregator;
		private readonly IResourceProvider mResourceProvider;
		private readonly INotificationMessageRepository mNotificationRepository;

		/// <summary>
		/// Choice lists for the timeout, poll-duration and bus-timing pickers, read from AgentKeys
		/// only when first bound through IoTimeouts, PollDurations or BusTimings.
		/// </summary>
		private readonly Lazy<IEnumerable<string>> mIoTimeouts;
		private readonly Lazy<IEnumerable<string>> mPollDurations;
		private readonly Lazy<IEnumerable<string>> mBusTimings;

		private bool mIsGpibEnabled = false;
		private string mMessage;
		private bool mShowGpibEnablePane;
		private bool mHasInputError;

		private bool mInViewMode;
		private int mEosCharacter;
		private bool mTerminateOnReadEosChar;
		private bool mEolWithLastChar;
		private bool mEolWithEosChar;
		private bool mAutoPoll;
		private bool mAssert;
		private string mIoTimeout;
		private string mPollDuration;
		private string mBusTiming;

		/// <summary>
		/// Options as last fetched by Initialize; SaveChanges compares IsGpibEnabled against this
		/// and sends it back when they differ. While it is null, because Initialize has not
		/// finished, the enable toggle is never saved.
		/// </summary>
		private Option488Model m488Options;
		/// <summary>
		/// Parent edit view model whose IsDirty is set by every property change here; null until
		/// Initialize assigns it.
		/// </summary>
		private InstrumentEditViewModel mParent;

		public Option488ViewModel(IApiService apiService, IEventAggregator eventAggregator, IResourceProvider resourceProvider, INotificationMessageRepository notificationRepository)
		{
			if (apiService == null) throw new ArgumentNullException("apiService");
			if (eventAggregator == null) throw new ArgumentNullException("eventAggregator");
			if (resourceProvider == null) throw new ArgumentNullException("resourceProvider");
			if (notificationRepository == null) throw new ArgumentNullException("notificationRepository");

			mApiService = apiService;
			mEventAggregator = eventAggregator;
			mResourceProvider = resourceProvider;
			mNotificationRepository = notificationRepository;
			mIoTimeouts = new Lazy<IEnumerable<string>>(() => AgentKeys.Keysight488TMORange);
			mPollDurations = new Lazy<IEnumerable<string>>(() => AgentKeys.Keysight488PPollTimeRange);
			mBusTimings = new Lazy<IEnumerable<string>>(() => AgentKeys.Keysight488TimingRange);
		}

		public int EosCharacter
		{
			get { return mEosCharacter; }
			set
			{
				if (mEosCharacter != value)
				{
					mEosCharacter = value;
					OnPropertyChanged("EosCharacter");
				}
			}
		}

		public bool TerminateOnReadEosChar
		{
			get { return mTerminateOnReadEosChar; }
			set
			{
				if (mTerminateOnReadEosChar != value)
				{
					mTerminateOnReadEosChar = value;
					OnPropertyChanged("TerminateOnReadEosChar");
				}
			}
		}

		public bool EolWithLastChar
		{
			get { return mEolWithLastChar; }
			set
			{
				if (mEolWithLastChar != value)
				{
					mEolWithLastChar = value;
					OnPropertyChanged("EolWithLastChar");
				}
			}
		}

		public bool EolWithEosChar
		{
			get { return mEolWithEosChar; }
			set
			{
				if (mEolWithEosChar != value)
				{
					mEolWithEosChar = value;
					OnPropertyChanged("EolWithEosChar");
				}
			}
		}

		public bool AutoPoll
		{
			get { return mAutoPoll; }
			set
			{
				if (mAutoPoll != value)
				{
					mAutoPoll = value;
					OnPropertyChanged("AutoPoll");
				}
			}
		}

		public bool Assert
		{
			get { return mAssert; }
			set
			{
				if (mAssert != value)
				{
					mAssert = value;
					OnPropertyChanged("Assert");
				}
			}
		}

		public bool IsGpibEnabled
		{
			get { return mIsGpibEnabled; }
			set
			{
				if (mIsGpibEnabled != value)
				{
					mIsGpibEnabled = value;
					OnPropertyChanged("IsGpibEnabled");
				}
			}
		}

		public string Message
		{
			get { return mMessage; }
			set
			{
				if (mMessage != value)
				{
					mMessage = value;
					OnPropertyChanged("Message");
				}
			}
		}

		public bool ShowGpibEnablePane
		{
			get { return mShowGpibEnablePane; }
			set
			{
				if (mShowGpibEnablePane != value)
				{
					mShowGpibEnablePane = value;
					OnPropertyChanged("ShowGpibEnablePane");
				}
			}
		}

		public bool HasInputError
		{
			get { return mHasInputError; }
			set
			{
				if (mHasInputError != value)
				{
					mHasInputError = value;
					OnPropertyChanged("HasInputError");
				}
			}
		}

		public string IoTimeout
		{
			get { return mIoTimeout; }
			set
			{
				if (mIoTimeout != value)
				{
					mIoTimeout = value;
					OnPropertyChanged("IoTimeout");
				}
			}
		}

		public string PollDuration
		{
			get { return mPollDuration; }
			set
			{
				if (mPollDuration != value)
				{
					mPollDuration = value;
					OnPropertyChanged("PollDuration");
				}
			}
		}

		public string BusTiming
		{
			get { return mBusTiming; }
			set
			{
				if (mBusTiming != value)
				{
					mBusTiming = value;
					OnPropertyChanged("BusTiming");
				}
			}
		}

		/// <summary>
		/// Each Lazy runs its factory once, so every later read returns the sequence obtained on
		/// the first access.
		/// </summary>
		public IEnumerable<string> IoTimeouts { get { return mIoTimeouts.Value; } }
		public IEnumerable<string> PollDurations { get { return mPollDurations.Value; } }
		public IEnumerable<string> BusTimings { get { return mBusTimings.Value; } }

		public bool InViewMode
		{
			get { return mInViewMode; }
			set
			{
				if (mInViewMode != value)
				{
					mInViewMode = value;
					OnPropertyChanged("InViewMode");
				}
			}
		}

		/// <summary>
		/// Throws on a null parent; otherwise loads state in two steps, first the per-instrument
		/// fields from the parent's model, then the enable option from the service.
		/// </summary>
		public async Task Initialize(InstrumentEditViewModel viewModel)
		{
			if (viewModel == null) throw new ArgumentNullException("viewModel");

			mParent = viewModel;
			InViewMode = viewModel.InViewMode;

			// A parent without a GPIB model leaves the field properties unchanged, but the enable
			// state below is still loaded.
			var gpibModelProvider = viewModel as IGpibModelProvider;
			if (gpibModelProvider != null)
			{
				var metaData = gpibModelProvider.Model;
				EosCharacter = metaData.Agilent488EOSChar;
				TerminateOnReadEosChar = metaData.Agilent488EOSrd;
				EolWithLastChar = metaData.Agilent488EOSwrt;
				EolWithEosChar = metaData.Agilent488EOT;
				AutoPoll = metaData.Agilent488AUTOPOLL;
				Assert = metaData.Agilent488SRE;
				IoTimeout = metaData.Agilent488TMO;
				PollDuration = metaData.Agilent488PPollTime;
				BusTiming = metaData.Agilent488Timing;
			}

			// ShowGpibEnablePane takes the enabled state at load time only; SaveChanges updates
			// IsGpibEnabled but not this pane flag.
			m488Options = await mApiService.Get488OptionsAsync();
			IsGpibEnabled = m488Options.IsEnabled;
			ShowGpibEnablePane = IsGpibEnabled;
			Message = m488Options.Message;
		}

		/// <summary>
		/// A null or non-GPIB view model skips the field copy, but a changed enable flag is still
		/// sent to the service.
		/// </summary>
		public async Task SaveChanges(InstrumentEditViewModel viewModel)
		{
			if (viewModel != null)
			{
				var gpibModelProvider = viewModel as IGpibModelProvider;
				if (gpibModelProvider != null)
				{
					var metaData = gpibModelProvider.Model;
					metaData.Agilent488EOSChar = EosCharacter;
					metaData.Agilent488EOSrd = TerminateOnReadEosChar;
					metaData.Agilent488EOSwrt = EolWithLastChar;
					metaData.Agilent488EOT = EolWithEosChar;
					metaData.Agilent488AUTOPOLL = AutoPoll;
					metaData.Agilent488SRE = Assert;
					metaData.Agilent488TMO = IoTimeout;
					metaData.Agilent488PPollTime = PollDuration;
					metaData.Agilent488Timing = BusTiming;
				}
			}

			// Only a change of the enable flag calls the API. For example, loaded IsEnabled true
			// and the user clears the box: IsEnabled false is sent, the options are read again,
			// and a notification is added; if the box is left as loaded, nothing is sent.
			if (m488Options != null && m488Options.IsEnabled != IsGpibEnabled)
			{
				m488Options.IsEnabled = IsGpibEnabled;
				await mApiService.Update488OptionsAsync(m488Options);
				// Reading again after the update makes IsGpibEnabled, Message and the notification
				// text reflect what the service reports, not just what was requested.
				var gpibOption = await mApiService.Get488OptionsAsync();
				string message = string.Empty;
				IsGpibEnabled = gpibOption.IsEnabled;
				Message = gpibOption.Message;

				if (gpibOption.IsEnabled)
				{
					message = mResourceProvider.GetString("MessageKeysight488Enabled");
				}
				else
				{
					message = mResourceProvider.GetString("MessageKeysight488Disabled");
				}

				mNotificationRepository.Add(new NotificationMessage { Content = message });
			}
		}

		/// <summary>
		/// Every notifying property on this view model passes through here, so once mParent is set,
		/// any 488 edit also shows as a pending change on the parent.
		/// </summary>
		protected override void OnPropertyChanged(string propertyName)
		{
			base.OnPropertyChanged(propertyName);

			if (mParent != null)
			{
				mParent.IsDirty = true;
			}
		}
	}
}
