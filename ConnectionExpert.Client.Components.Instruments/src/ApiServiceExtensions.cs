/*
 * Turns instrument, interface, alias, driver and chassis operations into named remote calls on
 * IApiService. Most methods build a MetaDictionary request or pass null, give CallAsync a success
 * and a failure callback that write into captured locals, await it with a timeout, then return
 * those locals, so they rely on a callback having run before the awaited task completes. A failed
 * call mostly leaves default values in place instead of throwing. ConvertToInstruments,
 * UpdateModuleInfo and Filter reshape response data, driver metadata is cached in an IDataPool
 * under one key, and CheckFingerprint blocks its thread by polling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Connectivity.Common;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.Client.Components.Instruments.Internal;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Internal;
using Keysight.ConnectionExpert.Public;
using Newtonsoft.Json;

namespace ConnectionExpert.Client.Components.Instruments
{
	/// <summary>
	/// Class ApiServiceExtensions.
	/// </summary>
	public static class ApiServiceExtensions
	{
        #region Private Methods

	    /// <summary>
	    /// Round-trips the whole response metadata through JSON text so Json.NET can build a
	    /// RawSnapshot from it; GetInstrumentsAsync uses this on each successful response.
	    /// </summary>
	    internal static RawSnapshot GetSnapshot(this IResponseBody body)
	    {
	        var json = body.GetMetadata().ToJson();
            JsonSerializerSettings settings = new JsonSerializerSettings();
            // The converter is registered in fresh settings on every call, so whatever types
            // DataPackageConverter handles are read by it rather than by Json.NET's default rules.
            JsonConverter[] converts = { new DataPackageConverter() };
            settings.Converters = converts;
	        return JsonConvert.DeserializeObject<RawSnapshot>(json, settings);
	    }

	    #endregion

        #region Public Methods

        /// <summary>
        /// Parses the instrument snap shot asynchronous.
        /// </summary>
        /// <param name="apiService">The instance of api service.</param>
        /// <returns>List&lt;AddressModel&gt;.</returns>
        public static async Task<IEnumerable<RawAddressModel>> GetInstrumentSnapShotAsync(this IApiService apiService)
        {
            // Only the success callback adds to this list, and the failure callback does nothing,
            // so an empty result can mean either no device changes or a failed call.
            var addresses = new List<RawAddressModel>();

            Action<IResponseBody> fillInstrument = (body) =>
            {
                // Converts the whole DeviceChanges list to RawAddressModel items in one step, then
                // appends them in their original order.
                body.GetPropertyValue<MetaList>("DeviceChanges")
                    .ConvertTo<IEnumerable<RawAddressModel>>()
                    .ForEach(x =>
                    {
                        addresses.Add(x);
                    });
            };

            Action<IResponseBody> failed = (error) =>
            {

            };

            // No request payload is sent; 5000 is the timeout value handed to CallAsync, as in
            // most calls below.
            await apiService.CallAsync("ACE-ConfigurationSnapshot", null, fillInstrument, failed, 5000);

            return addresses;
        }

        /// <summary>
        /// Gets the instruments.
        /// </summary>
        /// <param name="apiService">The API service.</param>
        /// <param name="configuration">The configuration.</param>
        /// <param name="logger">The logger.</param>
        /// <returns>IEnumerable&lt;InstrumentModel&gt;.</returns>
        public static async Task<IEnumerable<RawInstrumentModel>> GetInstrumentsAsync(this IApiService apiService, IConfiguration configuration, ILogger logger = null)
        {
            // Shared by both callbacks: success sets it false and failure sets it true, so after
            // each call it holds the outcome of the most recent attempt and drives the retry loop.
            bool isFailed = false;
            // Each successful call appends the snapshot's instruments here; since retries stop
            // after the first success, at most one successful response is added.
            var instrumentList = new List<RawInstrumentModel>();
            Action<IResponseBody> successCallback = (body) =>
            {
                // The whole response is converted into a RawSnapshot rather than one named
                // property being read, unlike the other methods here.
                var snapshot  = body.GetSnapshot();

                instrumentList.AddRange(snapshot.Instruments);
                isFailed = false;
            };

            Action<IResponseBody> fail = null;
            fail = (error) =>
            {
                isFailed = true;
            };

            // First attempt uses a timeout of 30000, larger than the 5000 used by most calls in
            // this class.
            await apiService.CallAsync("ACE-DoGetInstruments", null, successCallback, fail, 30000);

            // Retries happen only when the first attempt failed; a first success skips the loop.
            if (isFailed)
            {
                int retry = 0;
                // The configured value counts extra attempts after the first. With max 3 and every
                // attempt failing, the command is sent four times and an empty list is returned;
                // with max 0 or less the loop never runs.
                int max = configuration.GetConnectionRetryTimes();
                while (isFailed && retry < max)
                {
                    // The logger is optional, so the null-conditional call skips logging when none
                    // was passed; retry + 1 numbers the attempts from 1.
                    logger?.LogDebug(string.Format("Connect to discovery service faile, try {0} times. ", retry + 1));
                    await apiService.CallAsync("ACE-DoGetInstruments", null, successCallback, fail, 30000);
                    retry++;

                    // Leaves the loop as soon as a retry succeeds, without using the remaining
                    // attempts.
                    if (!isFailed)
                    {
                        break;
                    }
                }
            }

            // Returns the instruments from the successful call, or an empty list when every
            // attempt failed; failure is never reported as an exception.
            return instrumentList;
        }

        /// <summary>
        /// Parses the interfaces asynchronous.
        /// </summary>
        /// <param name="apiService">The instance of api service.</param>
        /// <returns>List&lt;AddressModel&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">apiService</exception>
        public static async Task<IEnumerable<RawInterfaceModel>> GetInterfacesAsync(this IApiService apiService)
        {
            // In an async method this exception is stored in the returned Task and surfaces when
            // the caller awaits it.
            if (apiService == null)
            {
                throw new ArgumentNullException(nameof(apiService));
            }

            // Stays empty if the call fails, because the failure callback below ignores the error.
            var interfaceList = new List<RawInterfaceModel>();

            Action<IResponseBody> fillTable = (body) =>
            {
                // Reads the InterfaceThumbs list and converts it to RawInterfaceModel items in one
                // step.
                var raw = body.GetPropertyValue<MetaList>("InterfaceThumbs").ConvertTo<IEnumerable<RawInterfaceModel>>();
                interfaceList.AddRange(raw);
            };

            Action<IResponseBody> failed = (error) =>
            {
            };

            // Nothing is sent with the request; the list filled by the callback is returned once
            // the call completes.
            await apiService.CallAsync("Ace-GetUsedInterfaceThumbs", null, fillTable, failed, 5000);
            return interfaceList;
        }

        /// <summary>
        /// Parses the interfaces discovery information asynchronous.
        /// </summary>
        /// <param name="apiService">The instance of api service.</param>
        /// <returns>List&lt;AddressModel&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">apiService</exception>
        public static async Task<IEnumerable<InterfaceDiscoveryInfoModel>> GetInterfaceDiscoveryInfoAsync(this IApiService apiService)
        {
            if (apiService == null)
            {
                throw new ArgumentNullException(nameof(apiService));
            }

            // Stays empty when the call fails, as in GetInterfacesAsync.
            var interfaceList = new List<InterfaceDiscoveryInfoModel>();

            Action<IResponseBody> fillTable = (body) =>
            {
                // Reads the same InterfaceThumbs property name as GetInterfacesAsync, but from a
                // different remote command and converted to InterfaceDiscoveryInfoModel.
                var raw = body.GetPropertyValue<MetaList>("InterfaceThumbs").ConvertTo<IEnumerable<InterfaceDiscoveryInfoModel>>();
                interfaceList.AddRange(raw);
            };

            Action<IResponseBody> failed = (error) =>
            {
            };

            await apiService.CallAsync("Ace-GetUsedInterfaceDiscoveryInformation", null, fillTable, failed, 5000);
            return interfaceList;
        }

        /// <summary>
        /// Converts to instruments.
        /// </summary>
        /// <param name="rawlist">The rawlist.</param>
        /// <returns>IEnumerable&lt;RawInstrumentModel&gt;.</returns>
        public static IEnumerable<RawInstrumentModel> ConvertToInstruments(this IMetaList rawlist)
        {
            // Builds one RawInstrumentModel per list entry, keeping the order of the incoming
            // list.
            var instrumentList = new List<RawInstrumentModel>();
            rawlist.ForEach((obj) =>
            {
                // The dictionary form is kept because UpdateModuleInfo reads the module fields
                // straight from it, not from the converted model.
                var instMetaData = obj.ConvertTo<MetaDictionary>();
                var instrument = instMetaData.ConvertTo<RawInstrumentModel>();
                instrument.UpdateAddresses(instrument.Addresses);
                // Runs after the conversion so module data is attached to the converted
                // instrument; it changes nothing unless the entry has IsPxi set.
                instrument.UpdateModuleInfo(instMetaData);
                // Copies manufacturer, model, firmware and serial number from the instrument onto
                // each of its addresses, so every address carries its owner's identity fields.
                instrument.GetAddresses().ForEach((address =>
                {
                    address.Manufacturer = instrument.Manufacturer;
                    address.Model = instrument.Model;
                    address.Firmware = instrument.Firmware;
                    address.SerialNumber = instrument.SerialNumber;
                }));
                instrumentList.Add(instrument);
            });

            return instrumentList;
        }

        /// <summary>
        /// Updates the module information.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="metadata">The metadata.</param>
        /// <exception cref="System.ArgumentNullException">
        /// instrument
        /// or
        /// metadata
        /// </exception>
        public static void UpdateModuleInfo(this RawInstrumentModel instrument, IMetaDictionary metadata)
        {
            // Both arguments are required; a null one throws before the instrument is touched.
            if (instrument == null)
            {
                throw new ArgumentNullException(nameof(instrument));
            }

            if (metadata == null)
            {
                throw new ArgumentNullException(nameof(metadata));
            }

            // Only entries flagged IsPxi get module data; otherwise the instrument is left as it
            // was. Each field below is read under the key named by nameof of the matching
            // property, so renaming a property changes which metadata key is read.
            if (metadata.GetBool("IsPxi"))
            {
                // Reuses an existing module package, so calling this again overwrites that
                // package's fields instead of adding a second package.
                var package = instrument.GetPackage<InstrumentModuleDataPackage>();

                if (package == null)
                {
                    package = new InstrumentModuleDataPackage();
                    // The package is added before its fields are set; it is a reference type,
                    // since it is compared with null, so the assignments that follow update the
                    // object already in Packages.
                    instrument.Packages.Add(package);
                }

                package.ChassisNumber = metadata.GetInt(nameof(InstrumentModuleDataPackage.ChassisNumber));
                package.BusNumber = metadata.GetInt(nameof(InstrumentModuleDataPackage.BusNumber));
                package.DeviceNumber = metadata.GetInt(nameof(InstrumentModuleDataPackage.DeviceNumber));
                package.SlotNumber = metadata.GetInt(nameof(InstrumentModuleDataPackage.SlotNumber));
                package.FunctionNumber = metadata.GetInt(nameof(InstrumentModuleDataPackage.FunctionNumber));
                package.SlotOffset = metadata.GetInt(nameof(InstrumentModuleDataPackage.SlotOffset));
                package.RawModelName = metadata.GetString(nameof(InstrumentModuleDataPackage.RawModelName));
            }
        }

        /// <summary>
        /// Gets the SDI instrument details user control.
        /// </summary>
        /// <param name="customViewProvider">The custom view provider.</param>
        /// <param name="sdiAgent">The SDI agent.</param>
        /// <returns>UserControl.</returns>
        /// <exception cref="System.ArgumentNullException">customViewProvider</exception>
        public static UserControl GetSdiInstrumentDetailsUserControl(this ISdiCustomViewsProvider customViewProvider, string sdiAgent)
        {
            // Throws for a null provider; a null sdiAgent is passed straight to GetDetailView.
            if (customViewProvider == null)
            {
                throw new ArgumentNullException(nameof(customViewProvider));
            }

            // When GetDetailView returns null, the null-conditional access yields null instead of
            // throwing.
            var details = customViewProvider.GetDetailView(sdiAgent);
            return details?.CustomDetailsView;
        }

        /// <summary>
        /// Same lookup as GetSdiInstrumentDetailsUserControl, but returns the view model half of
        /// the detail view, or null when no detail view comes back.
        /// </summary>
        public static ICustomUiViewModel GetSdiDetailViewModel(this ISdiCustomViewsProvider customViewProvider, string sdiAgent)
        {
            if (customViewProvider == null)
            {
                throw new ArgumentNullException(nameof(customViewProvider));
            }

            var details = customViewProvider.GetDetailView(sdiAgent);
            return details?.CustomDetailsViewModel;
        }

        /// <summary>
        /// Gets the SDI instrument details view model.
        /// </summary>
        /// <param name="apiService">The API service.</param>
        /// <param name="sdiAgent">The SDI agent.</param>
        /// <returns>System.Object.</returns>
        public static object GetSdiInstrumentDetailsViewModel(this IApiService apiService, string sdiAgent)
        {
            return new object();
        }

        /// <summary>
        /// Requests the ivi drivers.
        /// </summary>
        /// <param name="apiService">The API service.</param>
        /// <returns>Task.</returns>
        /// <exception cref="System.ArgumentNullException">apiService</exception>
        public static Task RequestIviDrivers(this IApiService apiService)
        {
            // This method is not async, so the exception is thrown at the call site rather than
            // through the returned Task.
            if (apiService == null)
            {
                throw new ArgumentNullException(nameof(apiService));
            }

            Action<IResponseBody> success = (body) =>
            {
            };

            Action<IResponseBody> fail = (body) =>
            {
            };

            // Both callbacks ignore the response, so the returned task only tells the caller that
            // the call finished, not whether it worked.
            return apiService.CallAsync("Ace-RequestIviDriversUpdate", null, success, fail, 5000);
        }

        /// <summary>
        /// Requests the driver downloads metadata.
        /// </summary>
        /// <param name="apiService">The API service.</param>
        /// <param name="serviceProvider">The service provider.</param>
        /// <returns>Task.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// apiService
        /// or
        /// serviceProvider
        /// </exception>
        public static Task RequestDriverMetadatas(this IApiService apiService, IServiceProvider serviceProvider)
        {
            // Not async, so both null checks throw immediately at the call site.
            if (apiService == null)
            {
                throw new ArgumentNullException(nameof(apiService));
            }

	        if (serviceProvider == null)
	        {
	            throw new ArgumentNullException(nameof(serviceProvider));
	        }

	        Action<IResponseBody> success = (body) =>
            {
                // Stores the response model under DriverMetadataCache, the same key
                // GetDriverMetadatas reads; changing one key without the other breaks the cache.
                var model = body.GetModel<DriverDownloadModel>();
                serviceProvider.GetService<IDataPool>().SetData("DriverMetadataCache", model);
            };

	        // On failure nothing is written, so the data pool keeps whatever it held before.
	        Action<IResponseBody> error = (body) =>
            {
                
            };

            return apiService.CallAsync("Ace-GetDriversAvailableForDownload", null, success, error, 5000);
        }

        /// <summary>
        /// Gets the driver metadatas.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <returns>Task&lt;DriverDownloadModel&gt;.</returns>
        public static async Task<DriverDownloadModel> GetDriverMetadatas(this IServiceProvider serviceProvider)
        {
            // Reads the data pool first and calls the remote command only on a cache miss.
            var dataPool = serviceProvider.GetService<IDataPool>();
            var result = dataPool.GetData<DriverDownloadModel>("DriverMetadataCache");

            // On a miss it requests the data and reads the pool again; if that request fails, the
            // second read is still null and null is returned.
            if (result == null)
            {
                // The IApiService is resolved from the same provider; if it resolves to null, the
                // ArgumentNullException from RequestDriverMetadatas ends up in this method's Task.
                await RequestDriverMetadatas(serviceProvider.GetService<IApiService>(), serviceProvider);
                result = dataPool.GetData<DriverDownloadModel>("DriverMetadataCache");
            }

            return result;
        }

        /// <summary>
        /// Finds the remote devices.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="model">The search model.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns>Task&lt;IEnumerable&lt;RemoteInterfaceModel&gt;&gt;.</returns>
        public static async Task<IEnumerable<RemoteInterfaceModel>> FindRemoteDevicesAsync(this IApiService service, InterfaceSearchModel model, int timeout = 240000)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }
            
            // Builds the nested request shape that StopFindRemoteDevices also sends.
            var request = ToMetaData(model);

            List<RemoteInterfaceModel> result = new List<RemoteInterfaceModel>();

            // The foreach casts each list element to MetaDictionary, so an element of any other
            // type throws InvalidCastException inside the callback.
            Action<IResponseBody> successCallback = (response) =>
            {
                var list = response.GetPropertyValue<MetaList>("DiscoveredRemoteDevices");
                foreach (MetaDictionary element in list)
                {
                    // Each element is converted whole with ConvertTo, whereas
                    // StopFindRemoteDevices reads three keys by hand.
                    RemoteInterfaceModel info = element.ConvertTo<RemoteInterfaceModel>();
                    result.Add(info);
                }
            };

            Action<IResponseBody> failed = body =>
            {
            };

            // The timeout comes from the caller and defaults to 240000, far longer than the 5000
            // used elsewhere; on failure the list is returned empty.
            await service.CallAsync("Ace-FindRemoteDevices", request, successCallback, failed, timeout);

            return result;
        }

        /// <summary>
        /// Maps the search model onto the request keys: AgentName and DeviceName go at the top
        /// level under AgentName and DeviceIdentifier, while Token and TcpIpInterfaceId are nested
        /// under DeviceParameters as FindSessionTag and LanHostVisaId.
        /// </summary>
        private static MetaDictionary ToMetaData(InterfaceSearchModel model)
        {
            MetaDictionary data = new MetaDictionary();
            data["AgentName"] = model.AgentName;
            data["DeviceIdentifier"] = model.DeviceName;

            MetaDictionary parameters = new MetaDictionary();
            parameters["FindSessionTag"] = model.Token;
            parameters["LanHostVisaId"] = model.TcpIpInterfaceId;

            data["DeviceParameters"] = parameters;
            return data;
        }

        /// <summary>
        /// Stops the find remote devices.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="model">The search model.</param>
        /// <returns>Task&lt;IEnumerable&lt;RemoteInterfaceModel&gt;&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">service</exception>
        public static async Task<IEnumerable<RemoteInterfaceModel>> StopFindRemoteDevices(this IApiService service, InterfaceSearchModel model)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // Sends the same payload as FindRemoteDevicesAsync, including the Token under
            // FindSessionTag.
            MetaDictionary data = ToMetaData(model);

            List<RemoteInterfaceModel> result = new List<RemoteInterfaceModel>();
            Action<IResponseBody> success = (response) =>
            {
                var list = response.GetPropertyValue<MetaList>("DiscoveredRemoteDevices");
                // A missing DiscoveredRemoteDevices list leaves the result empty instead of
                // failing.
                if (list != null)
                {
                    foreach (MetaDictionary element in list)
                    {
                        // Fields are filled from three keys, with string.Empty passed as the
                        // fallback value for each one.
                        RemoteInterfaceModel info = new RemoteInterfaceModel();
                        info.Hostname = element.GetString("RemoteHostname", string.Empty);
                        info.IpAddress = element.GetString("RemoteIpAddress", string.Empty);
                        info.RemoteName = element.GetString("RemoteSiclName", string.Empty);
                        result.Add(info);
                    }
                }
            };

            // No failure callback is passed, so on failure the method returns an empty list.
            await service.CallAsync("Ace-CancelRemoteFind", data, success, null, 5000);

            return result;
        }

        /// <summary>
        /// Filters the used interface ids by prefix.
        /// </summary>
        /// <param name="raw">The raw.</param>
        /// <param name="filter">The filter.</param>
        /// <returns>UsedInterfaceIdModel.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// raw
        /// or
        /// filter
        /// </exception>
        public static UsedInterfaceIdModel Filter(this UsedInterfaceIdModel raw, string filter)
        {
            if (raw == null)
            {
                throw new ArgumentNullException(nameof(raw));
            }

            // An empty filter is rejected the same way as null, with ArgumentNullException.
            if (string.IsNullOrEmpty(filter))
            {
                throw new ArgumentNullException(nameof(filter));
            }

            // A new model is returned; the input is not changed.
            var model = new UsedInterfaceIdModel();

            // VisaIds and SiclIds are parallel lists: entry i of one belongs with entry i of the
            // other, so SiclIds must hold at least as many items as VisaIds. Example: VisaIds
            // ["ABC1", "xyz2", "abc3"] with filter "abc" keeps indexes 0 and 2 from both lists,
            // matched case-insensitively.
            for (int index = 0; index < raw.VisaIds.Count; index++)
            {
                if (raw.VisaIds[index].StartsWith(filter, StringComparison.InvariantCultureIgnoreCase))
                {
                    model.VisaIds.Add(raw.VisaIds[index]);
                    model.SiclIds.Add(raw.SiclIds[index]);
                }
            }

            return model;
        }

        /// <summary>
        /// Gets the 488 1 options asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <returns>Task&lt;Option488Model&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">service</exception>
        public static async Task<Option488Model> Get488OptionsAsync(this IApiService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            // Starts with a default model; the success callback replaces it with the response, and
            // since no failure callback is passed, a failed call returns this default.
            Option488Model model = new Option488Model();
            await service.CallAsync("Ace-GetKeysight488Options", null, (body) =>
           {
               model = body.GetModel<Option488Model>();
           }, null, 5000);

            return model;
        }

        /// <summary>
        /// Updates the 488 1 options asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="model">The application service model.</param>
        /// <returns>Task.</returns>
        /// <exception cref="ArgumentNullException">
        /// service
        /// or
        /// model
        /// </exception>
        public static Task Update488OptionsAsync(this IApiService service, Option488Model model)
        {
            // Not async, so a null service or model throws at the call site.
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // The model object itself is sent as the request rather than a MetaDictionary; the
            // empty success callback means nothing from the response is read.
            return service.CallAsync("Ace-UpdateKeysight488Options", model, body =>
            {
            }, null, 5000);
        }

        /// <summary>
        /// Changes the addresses favorite setting asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="instrumentKey">The instrument key.</param>
        /// <param name="addressIds">The address ids.</param>
        /// <param name="isFavorite">if set to <c>true</c> [is favorite].</param>
        /// <returns>Task.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// instrumentKey
        /// or
        /// addressIds
        /// </exception>
        public static async Task<bool> ChangeAddressesFavoriteSettingAsync(this IApiService service, string instrumentKey, IEnumerable<string> addressIds, bool isFavorite)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            // An empty key is rejected as well as null.
            if (string.IsNullOrEmpty(instrumentKey))
            {
                throw new ArgumentNullException(nameof(instrumentKey));
            }

            if (addressIds == null)
            {
                throw new ArgumentNullException(nameof(addressIds));
            }

            // Becomes true only in the success callback, so it stays false if the call fails or
            // neither callback runs.
            bool success = false;
            var parameters = new MetaDictionary();
            var metalist = new MetaList();
            // Copies the ids into a MetaList in order; an empty sequence sends an empty list.
            addressIds.ForEach((id) =>
            {
                metalist.Add(id);
            });

            parameters["UniqueInstrumentIdentity"] = instrumentKey;
            parameters["AddressesIds"] = metalist;
            // The flag is sent as the strings "On" or "Off", the same encoding
            // GetInstrumentFavoriteState reads back.
            parameters["InstrumentFavoriteSetting"] = isFavorite ? "On" : "Off";

            Action<IResponseBody> successCallback = body =>
            {
                success = true;
            };

            Action<IResponseBody> failedCallback = error =>
            {
                success = false;
            };

            await service.CallAsync("Ace-ChangeAddressesFavoriteSetting", parameters, successCallback, failedCallback, 5000);

            return success;
        }

        /// <summary>
        /// Makes the addresses sticky.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="addressIds">The address ids.</param>
        /// <returns>Task.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// addressIds
        /// </exception>
        public static async Task<bool> MakeAddressesSticky(this IApiService service, IEnumerable<string> addressIds)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (addressIds == null)
            {
                throw new ArgumentNullException(nameof(addressIds));
            }

            // False unless the success callback runs, as in ChangeAddressesFavoriteSettingAsync.
            bool success = false;
            var parameters = new MetaDictionary();
            var metalist = new MetaList();
            addressIds.ForEach((id) =>
            {
                metalist.Add(id);
            });

            // Only the address ids are sent; unlike the favorite change, no instrument key goes
            // with them.
            parameters["AddressesIds"] = metalist;

            Action<IResponseBody> successCallback = body =>
            {
                success = true;
            };

            Action<IResponseBody> failedCallback = error =>
            {
                success = false;
            };

            await service.CallAsync("Ace-MakeAddressesSticky_Method", parameters, successCallback, failedCallback, 5000);

            return success;
        }

        /// <summary>
        /// Gets the instrument favorite state.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;InstrumentFavoriteStateSetting&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// id
        /// </exception>
        public static async Task<InstrumentFavoriteStateSetting> GetInstrumentFavoriteState(this IApiService service, string id)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            var metaData = new MetaDictionary();
            metaData["UniqueInstrumentIdentity"] = id;
            // InstrumentId is set in advance so the result names the instrument even when the call
            // fails; IsFavorite then keeps its default.
            InstrumentFavoriteStateSetting setting = new InstrumentFavoriteStateSetting { InstrumentId = id };

            Action<IResponseBody> successCallback = body =>
            {
                var fav = body.GetPropertyValue<string>("InstrumentFavoriteSetting");
                // Uses an ordinal comparison, so only the exact string "On" counts as favorite;
                // "on", null or any other value gives false.
                setting.IsFavorite = fav == "On";
            };

            Action<IResponseBody> failedCallback = error =>
            {
            };

            await service.CallAsync("Ace-GetInstrumentFavoriteSetting", metaData, successCallback, failedCallback, 5000);

            return setting;
        }

        /// <summary>
        /// Deletes the connection.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;OperationSession&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// id
        /// </exception>
        public static async Task<OperationSession> DeleteConnection(this IApiService service, string id)
        {
            // Created before the argument checks; the success callback replaces it with the
            // session from the response.
            OperationSession session = new OperationSession();
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            var metaData = new MetaDictionary();
            // Stays empty unless the failure callback runs, which stores the raw response text.
            string error = string.Empty;
            metaData.Add("PersistentId", id);

            Action<IResponseBody> success = (success1) =>
            {
                session = success1.GetModel<OperationSession>();
            };
            Action<IResponseBody> fail = (success2) =>
            {
                error = success2.Raw.ToString();
            };

            await service.CallAsync("Ace-DeleteInstrument", metaData, success, fail, 5000);

            // A session that is not valid, either because no success came back or because the
            // returned one is invalid, gets the error text as its status and is marked finished;
            // with no failure callback run that status is empty.
            if (!session.IsValid)
            {
                session.Status = error;
                session.IsFinished = true;
            }

            return session;
        }

        /// <summary>
        /// Gets the instrument in fav settings.
        /// </summary>
        /// <param name="apiService">The API service.</param>
        /// <param name="instrumentKey">The instrument key.</param>
        /// <returns>Task&lt;CommunicationResult&lt;System.Boolean&gt;&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// apiService
        /// or
        /// instrumentKey
        /// </exception>
        public static async Task<CommunicationResult<bool>> GetInstrumentInFavSettings(this IApiService apiService, string instrumentKey)
        {
            // Kept separate so the caller can tell a false answer from a failed call;
            // CommunicationResult carries both values.
            bool success = false;
            bool result = false;
            if (apiService == null)
            {
                throw new ArgumentNullException(nameof(apiService));
            }

            if (string.IsNullOrEmpty(instrumentKey))
            {
                throw new ArgumentNullException(nameof(instrumentKey));
            }

            var metaData = new MetaDictionary();
            metaData.Add("UniqueInstrumentIdentity", instrumentKey);

            Action<IResponseBody> successCallback = body =>
            {
                // Both values are set together, so Success is true only when Result came from a
                // response.
                result = body.GetPropertyValue<bool>("InFavoriteSettings");
                success = true;
            };

            Action<IResponseBody> failedCallback = error =>
            {
                success = false;
            };

            await apiService.CallAsync("Ace-GetInstrumentInFavSettings", metaData, successCallback, failedCallback, 5000);

            return new CommunicationResult<bool>
            {
                Success = success,
                Result = result
            };
        }

        /// <summary>
        /// Gets the manually addable device information asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <returns>Task&lt;List&lt;DeviceModel&gt;&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">service</exception>
        public static async Task<IEnumerable<DeviceModel>> GetManuallyAddableDeviceInformationAsync(this IApiService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            var models = new List<DeviceModel>();

            Action<IResponseBody> successCallback = body =>
            {
                // Shares its parsing with the editable-device query and differs only in the list
                // property name; this call uses a 30000 timeout.
                ParseAddEditDeviceInfo(body, models, "ManuallyAddableDevices");
            };

            Action<IResponseBody> failedCallback = error =>
            {
            };

            await service.CallAsync("Ace-GetManuallyAddableDevices", null, successCallback, failedCallback, 30000);
            return models;
        }

        /// <summary>
        /// Gets the manually editable device list asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <returns>Task&lt;IEnumerable&lt;DeviceModel&gt;&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">service</exception>
        public static async Task<IEnumerable<DeviceModel>> GetManuallyEditableDeviceListAsync(this IApiService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            var models = new List<DeviceModel>();

            Action<IResponseBody> successCallback = body =>
            {
                ParseAddEditDeviceInfo(body, models, "ManuallyEditableDevices");
            };

            // No failure callback is passed, so a failed call returns an empty list.
            await service.CallAsync("Ace-GetManuallyEditableDevices", null, successCallback, null, 5000);
            return models;
        }

        /// <summary>
        /// Parses the add edit device information.
        /// </summary>
        /// <param name="body">The body.</param>
        /// <param name="models">The models.</param>
        /// <param name="listName">Name of the list.</param>
        private static void ParseAddEditDeviceInfo(IResponseBody body, List<DeviceModel> models, string listName)
        {
            // Each element of the list is itself a MetaList holding the device name at index 0 and
            // the driver or agent name at index 1.
            var list = body.GetPropertyValue<MetaList>(listName);

            foreach (MetaList element in list)
            {
                string deviceName = element.GetString(0);
                // The lower-cased copy is used only to classify the device; deviceName keeps its
                // original case for display.
                string deviceKey = element.GetString(0).ToLowerInvariant();
                string deviceDriverName = element.GetString(1);
                bool isSdi = false;

                // The prefix test ignores case, but Replace is ordinal and case-sensitive.
                // Example: "SdiDevice.RemoteInstrumentA" becomes "RemoteInstrumentA" with IsSdi
                // true, IsRemote true, IsInstrument true and IsInterface false; "sdidevice.X"
                // still sets IsSdi but keeps its prefix.
                if (deviceKey.StartsWith("SdiDevice.", StringComparison.CurrentCultureIgnoreCase))
                {
                    deviceName = deviceName.Replace("SdiDevice.", string.Empty);
                    isSdi = true;
                }

                var model = new DeviceModel { DeviceName = deviceName, AgentName = deviceDriverName };
                model.IsSdi = isSdi;
                // Both tests search the lower-cased key, so "remote" and "instrument" match in any
                // case and anywhere in the name, including inside the SdiDevice prefix.
                model.IsRemote = deviceKey.Contains("remote");
                model.IsInstrument = deviceKey.Contains("instrument");
                // Interface and instrument are exclusive: any device not classed as an instrument
                // is treated as an interface.
                model.IsInterface = !model.IsInstrument;

                models.Add(model);
            }
        }

        /// <summary>
        /// Gets the instrument information asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="model">The model.</param>
        /// <returns>Task&lt;RawInstrumentInfo&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">service</exception>
        /// <exception cref="System.ArgumentException">model</exception>
        public static async Task<RawInstrumentInfo> GetInstrumentInformationAsync(this IApiService service, string model)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (string.IsNullOrEmpty(model))
            {
                // Unlike the other checks, this passes the parameter name as the exception message
                // of an ArgumentException.
                throw new ArgumentException(nameof(model));
            }

            // Replaced by the response model on success; a failed call returns this empty
            // instance.
            RawInstrumentInfo result = new RawInstrumentInfo();
            var metaData = new MetaDictionary();
            metaData["Model"] = model;

            Action<IResponseBody> successCallback = body =>
            {
                result = body.GetModel<RawInstrumentInfo>();
            };

            Action<IResponseBody> failedCallback = body =>
            {
            };

            await service.CallAsync("Ace-GetInstrumentModelInformation", metaData, successCallback, failedCallback, 5000);

            return result;
        }

        /// <summary>
        /// Refreshes the instrument asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="instrumentKey">The instrument key.</param>
        /// <returns>Task&lt;OperationSession&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// instrumentKey
        /// </exception>
        public static async Task<OperationSession> RefreshInstrumentAsync(this IApiService service, string instrumentKey)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (string.IsNullOrEmpty(instrumentKey))
            {
                throw new ArgumentNullException(nameof(instrumentKey));
            }

            var metaData = new MetaDictionary();
            metaData["UniqueInstrumentIdentity"] = instrumentKey;

            // A new GUID request id is made on each call, along with refresh-specific success,
            // failure and indeterminate codes, and sent with the request under AckParameters.
            var ack = new AcknowledgementModel
            {
                AckRequestId = Guid.NewGuid().ToString(),
                AckSuccessCode = "RefreshInstrumentOk",
                AckFailureCode = "RefreshInstrumentFailed",
                AckIndeterminateCode = "RefreshInstrumentIndeterminate"
            };

            // This is the generic ToModel<T>, a different method from the non-generic
            // ToModel(AcknowledgementModel) in this class.
            metaData["AckParameters"] = ack.ToModel<MetaDictionary>();
            string error = string.Empty;

            OperationSession operation = new OperationSession();

            Action<IResponseBody> success = (success1) =>
            {
                operation = success1.GetModel<OperationSession>();
            };
            Action<IResponseBody> fail = (success2) =>
            {
                error = success2.Raw.ToString();
            };

            await service.CallAsync("Ace-DoRefreshInstrumentManually", metaData, success, fail, 5000);

            // Same fallback as DeleteConnection: an invalid session takes the error text as its
            // status and is marked finished.
            if (!operation.IsValid)
            {
                operation.Status = error;
                operation.IsFinished = true;
            }

            return operation;
        }

        /// <summary>
        /// Refreshes the interface asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="interfaceKey">The interface key.</param>
        /// <returns>Task&lt;OperationSession&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// interfaceKey
        /// </exception>
        public static async Task<OperationSession> RefreshInterfaceAsync(this IApiService service, string interfaceKey)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (string.IsNullOrEmpty(interfaceKey))
            {
                throw new ArgumentNullException(nameof(interfaceKey));
            }

            var metaData = new MetaDictionary();

            // Interfaces are keyed by PersistentId, the key DeleteConnection also uses, while
            // instrument refresh uses UniqueInstrumentIdentity.
            metaData["PersistentId"] = interfaceKey;

            var ack = new AcknowledgementModel
            {
                AckRequestId = Guid.NewGuid().ToString(),
                AckSuccessCode = "RefreshInterfaceOk",
                AckFailureCode = "RefreshInterfaceFailed",
                AckIndeterminateCode = "RefreshInterfaceIndeterminate"
            };

            // Attached under AckParameters, like the instrument refresh, with interface-specific
            // codes.
            metaData["AckParameters"] = ack.ToModel<MetaDictionary>();
            string error = string.Empty;

            OperationSession operation = new OperationSession();

            Action<IResponseBody> success = (success1) =>
            {
                operation = success1.GetModel<OperationSession>();
            };
            Action<IResponseBody> fail = (success2) =>
            {
                error = success2.Raw.ToString();
            };

            await service.CallAsync("Ace-DoRefreshInterfaceManually", metaData, success, fail, 5000);

            if (!operation.IsValid)
            {
                operation.Status = error;
                operation.IsFinished = true;
            }

            return operation;
        }

        /// <summary>
        /// Gets the visa alias asynchronous.
        /// </summary>
        /// <param name="service">The client API service.</param>
        /// <returns>Task&lt;List&lt;RawAliasModel&gt;&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">service</exception>
        public static async Task<IEnumerable<RawAliasModel>> GetVisaAliasAsync(this IApiService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            var aliasList = new List<RawAliasModel>();

            // An empty dictionary is sent rather than null.
            MetaDictionary metaData = new MetaDictionary();

            Action<IResponseBody> successCallback = body =>
            {
                var metaAlias = body.GetPropertyValue<MetaDictionary>("AliasVisaAliases");

                // Each pair is an alias entry: the key is passed first and the value's text
                // second; a null value would throw NullReferenceException inside the callback.
                foreach (KeyValuePair<string, object> pair in metaAlias)
                {
                    var model = new RawAliasModel(pair.Key, pair.Value.ToString());
                    aliasList.Add(model);
                }
            };

            Action<IResponseBody> failedCallback = error =>
            {
            };

            await service.CallAsync("Ace-GetVisaAliases", metaData, successCallback, failedCallback, 5000);

            return aliasList;
        }

        /// <summary>
        /// Adds the or update alias asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="alias">The alias.</param>
        /// <param name="visaName">Name of the visa.</param>
        /// <param name="siclAddress">The sicl address.</param>
        /// <param name="oldName">The old name.</param>
        /// <returns>Task.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// alias
        /// or
        /// visaName
        /// </exception>
        public static async Task AddOrUpdateAliasAsync(this IApiService service, string alias, string visaName, string siclAddress, string oldName = null)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (string.IsNullOrEmpty(alias))
            {
                throw new ArgumentNullException(nameof(alias));
            }

            if (string.IsNullOrEmpty(visaName))
            {
                throw new ArgumentNullException(nameof(visaName));
            }

            // Optional arguments are normalized to empty strings so every key below is always
            // present in the request.
            if (string.IsNullOrEmpty(siclAddress))
            {
                siclAddress = string.Empty;
            }

            if (string.IsNullOrEmpty(oldName))
            {
                oldName = string.Empty;
            }

            MetaDictionary metaData = new MetaDictionary();

            // An empty AliasOldName is what is sent when no previous name is given.
            metaData["AliasOldName"] = oldName;
            metaData["AliasName"] = alias;
            metaData["AliasVisaId"] = visaName;
            metaData["AliasSiclId"] = siclAddress;

            Action<IResponseBody> successCallback = success =>
            {
            };

            Action<IResponseBody> failedCallback = error =>
            {
            };

            // Both callbacks are empty, so the call finishing tells the caller nothing about
            // whether the alias was stored.
            await service.CallAsync("Ace-AddOrUpdateVisaAlias", metaData, successCallback, failedCallback, 5000);
        }

        /// <summary>
        /// Deletes the alias asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="alias">The alias.</param>
        /// <returns>Task.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// alias
        /// </exception>
        public static async Task DeleteAliasAsync(this IApiService service, RawAliasModel alias)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (alias == null)
            {
                throw new ArgumentNullException(nameof(alias));
            }

            MetaDictionary metaData = new MetaDictionary();

            // Only the alias name is sent; the model's other fields are not used.
            metaData["AliasName"] = alias.Name;

            Action<IResponseBody> successCallback = success =>
            {
            };

            Action<IResponseBody> failedCallback = error =>
            {
            };

            await service.CallAsync("Ace-DeleteVisaAlias", metaData, successCallback, failedCallback, 5000);
        }

        /// <summary>
        /// Generates the unique alias asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="aliasSeed">The alias seed.</param>
        /// <returns>Task&lt;System.String&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// aliasSeed
        /// </exception>
        public static async Task<string> GenerateUniqueAliasAsync(this IApiService service, string aliasSeed)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (string.IsNullOrEmpty(aliasSeed))
            {
                throw new ArgumentNullException(nameof(aliasSeed));
            }

            // Returned as empty when the call fails or the response lacks GeneratedAliasName.
            string generated = string.Empty;

            MetaDictionary metaData = new MetaDictionary();

            metaData["GenerateAliasSeed"] = aliasSeed;

            Action<IResponseBody> successCallback = success =>
            {
                generated = success.GetPropertyValue<string>("GeneratedAliasName");
            };

            Action<IResponseBody> failedCallback = error =>
            {
            };

            await service.CallAsync("Ace-GenerateUniquealias", metaData, successCallback, failedCallback, 5000);

            return generated;
        }

        /// <summary>
        /// Refresh instrument list.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <exception cref="System.ArgumentNullException">service</exception>
        public static Task RefreshInstrumentList(this IApiService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            MetaDictionary metaData = new MetaDictionary();

            // Same acknowledgement shape as the single refreshes, but with codes for the whole
            // list, stored under AcknowledgmentRequestParameters instead of AckParameters.
            var ack = new AcknowledgementModel
            {
                AckRequestId = Guid.NewGuid().ToString(),
                AckSuccessCode = "RefreshAllOk",
                AckFailureCode = "RefreshAllFailed",
                AckIndeterminateCode = "RefreshAllIndeterminate"
            };
            metaData["AcknowledgmentRequestParameters"] = ack.ToModel<MetaDictionary>();

            Action<IResponseBody> successCallback = success =>
            {
            };

            Action<IResponseBody> failedCallback = error =>
            {
            };

            // Not async, so a null service throws at the call site; the returned task carries no
            // result.
            return service.CallAsync("InitiateRescan", metaData, successCallback, failedCallback, 5000);
        }

        /// <summary>
        /// Locates the VXI firewire chassis.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="siclId">The sicl identifier.</param>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// siclId
        /// </exception>
        public static async Task<bool> LocateVxiFirewireChassis(this IApiService service, string siclId)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (string.IsNullOrEmpty(siclId))
            {
                throw new ArgumentNullException(nameof(siclId));
            }

            MetaDictionary metaData = new MetaDictionary();

            metaData["SiclAddress"] = siclId;

            // True only after the success callback runs; a failure or a missing callback both give
            // false.
            bool complete = false;

            Action<IResponseBody> successCallback = success =>
            {
                complete = true;
            };

            Action<IResponseBody> failedCallback = error =>
            {
                complete = false;
            };

            await service.CallAsync("Ace-LocateVxiFirewireChassis", metaData, successCallback, failedCallback, 5000);

            return complete;
        }

        /// <summary>
        /// Gets the name of the host.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="visaName">Name of the visa.</param>
        /// <returns>Task&lt;System.String&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// visaName
        /// </exception>
        public static async Task<string> GetHostNameAsync(this IApiService service, string visaName)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (string.IsNullOrEmpty(visaName))
            {
                throw new ArgumentNullException(nameof(visaName));
            }

            // Empty on failure, so an empty result cannot be told apart from a failed lookup.
            string hostname = string.Empty;

            MetaDictionary metaData = new MetaDictionary();

            metaData["VisaAddress"] = visaName;

            Action<IResponseBody> successCallback = success =>
            {
                hostname = success.GetPropertyValue<string>("HostName");
            };

            Action<IResponseBody> failedCallback = error =>
            {
                hostname = string.Empty;
            };

            await service.CallAsync("Ace-GetHostName", metaData, successCallback, failedCallback, 5000);

            return hostname;
        }

        /// <summary>
        /// Creates an empty meta data for the acknowledgement model.
        /// </summary>
        /// <param name="model">The acknowledgement model.</param>
        /// <returns>The created meta data.</returns>
        public static IMetaDictionary ToModel(this AcknowledgementModel model)
        {
            // Returns a new empty dictionary whatever the model holds; the refresh methods above
            // use the generic ToModel<MetaDictionary>() instead.
            return new MetaDictionary();
        }

        /// <summary>
        /// Updates the FPGA state asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="chassisId">The chassis id.</param>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// chassisId
        /// </exception>
        public static async Task<bool> UpdateFpgaStateAsync(this IApiService service, string chassisId)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (string.IsNullOrEmpty(chassisId))
            {
                throw new ArgumentNullException(nameof(chassisId));
            }

            MetaDictionary metaData = new MetaDictionary();

            metaData["PxiChassisID"] = chassisId;

            // Takes the chassis state from the response; false is returned both for a false state
            // and for a failed call.
            bool result = false;

            Action<IResponseBody> successCallback = success =>
            {
                // Reads the same PxiFpgaChassisState property that GetFpgaStateAsync reads.
                result = success.GetPropertyValue<bool>("PxiFpgaChassisState");
            };

            Action<IResponseBody> failedCallback = error =>
            {
                result = false;
            };

            await service.CallAsync("AceUpdateFpgaState", metaData, successCallback, failedCallback, 5000);

            return result;
        }

        /// <summary>
        /// Gets the FPGA state asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="chassisId">The chassis id.</param>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// service
        /// or
        /// chassisId
        /// </exception>
        public static async Task<bool> GetFpgaStateAsync(this IApiService service, string chassisId)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (string.IsNullOrEmpty(chassisId))
            {
                throw new ArgumentNullException(nameof(chassisId));
            }

            MetaDictionary metaData = new MetaDictionary();

            metaData["PxiChassisID"] = chassisId;

            // Same result handling as UpdateFpgaStateAsync, but it sends the AceGetFpgaState
            // command.
            bool result = false;

            Action<IResponseBody> successCallback = success =>
            {
                result = success.GetPropertyValue<bool>("PxiFpgaChassisState");
            };

            Action<IResponseBody> failedCallback = error =>
            {
                result = false;
            };

            await service.CallAsync("AceGetFpgaState", metaData, successCallback, failedCallback, 5000);

            return result;
        }

        /// <summary>
        /// Checks the fingerprint.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="fingerprint">The fingerprint.</param>
        /// <returns>System.Boolean.</returns>
        public static bool CheckFingerprint(this IApiService service, string fingerprint)
        {
            // Runs synchronously through Call instead of CallAsync and has no null check, so a
            // null service throws NullReferenceException at the Call line.
            bool result = false;

            MetaDictionary metaData = new MetaDictionary();

            metaData["Fingerprint"] = fingerprint;

            // Set by the callbacks; the polling loop below waits until one of them becomes true.
            bool isSuccess = false;
            bool isError = false;

            service.Call("Ace-CheckFingerprint", metaData, success =>
            {
                result = success.GetPropertyValue<bool>("IsValidFinerprint");
                isSuccess = true;
            }, error =>
            {
                result = false;
                isError = true;
            }, 5000);

            // Polls every 10 ms until the success or error callback sets a flag, blocking the
            // calling thread meanwhile; the loop has no other exit, so the method returns only
            // once Call has invoked one of the callbacks.
            while (true)
            {
                if (isSuccess || isError)
                {
                    break;
                }

                System.Threading.Thread.Sleep(10);
            }

            // True only when the success callback read a true value; the error path forces false.
            return result;
        }

        #endregion
    }
}
