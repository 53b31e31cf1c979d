namespace ConnectionExpert.Client.Components.Instruments {
	using System;
	using System.Collections.Generic;
	using Connectivity.Common;
	using ConnectionExpert.Client.Framework;
	using ConnectionExpert.DataContracts;
	using ConnectionExpert.Framework;
	using ConnectionExpert.Framework.Internal;
	using Microsoft.Practices.Prism.PubSubEvents;

	public class DefaultDriversRepository : IDriversRepository {
		private readonly ILogger mLogger;
		private ICommunicationClient mClient;
		private IEventAggregator mEventAggregator;
		private List<RawDriverModel> mDriverList = new List<RawDriverModel>();
		private bool mInitialized = false;

		public DefaultDriversRepository(ICommunicationClient client, IEventAggregator eventAggregator, ILoggerFactory loggerFactory) {
			if (null == client) throw new ArgumentNullException("client");
			if (null == eventAggregator) throw new ArgumentNullException("eventAggregator");
			if (null == loggerFactory) throw new ArgumentNullException("loggerFactory");
			mClient = client;
			mEventAggregator = eventAggregator;
			mLogger = loggerFactory.CreateLogger("DriverRepository");
		}
		/// <summary>
		/// true if the repository get the first driver updated notification.
		/// </summary>
		public bool Initialized {
			get { return mInitialized; }
		}
		/// <summary>
		/// Get all of the IVI drivers.
		/// 
		/// The repository will hold the drivers until application quit.
		/// For some case get all drivers will over 2 Mins, so this interface will cache all of the drivers' information locally.
		/// 
		/// </summary>
		public IEnumerable<RawDriverModel> GetDrivers() {
			return mDriverList;
		}

		private void InitializeDriversChangedHandler() {
			mClient.Subscribe("DriverUpdates", OnDriverUpdated);
		}

		private void OnDriverUpdated(string topic, IResponseBody body) {
			mLogger.LogWarning(string.Format("Driver repository get notification'{0}'", topic));
			if (topic == "DriverUpdates") {
				var drivers = body.GetPropertyValue<MetaList>("IviDrivers").ConvertTo<IEnumerable<RawDriverModel>>();
				mDriverList = new List<RawDriverModel>(drivers);
				mEventAggregator.GetEvent<IviDriversUpdatedEvent>().Publish(this.GetDrivers());
			}
			mInitialized = true;
		}

		public void Initialize() {
			InitializeDriversChangedHandler();
		}
	}
}
