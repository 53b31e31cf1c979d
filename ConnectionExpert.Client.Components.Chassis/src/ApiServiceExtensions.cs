/*
 * Extension methods on IApiService that send named server calls through CallAsync and turn the
 * responses into client models. Each method passes a success callback and an error callback. Those
 * callbacks write into locals that the method returns after awaiting the call, so the result
 * depends on which callback ran. GetAllChassisAsync and ReloadAddresses both read the server's
 * configuration snapshot: the first maps its ChassisChanges list through ToModel, and the second
 * reloads an address repository from DeviceChanges. The renumber and delete calls return an
 * OperationSession; when the server gives no valid session, it is marked finished with the error
 * text.
 */
namespace ConnectionExpert.Client.Components.Chassis
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Framework;
    using Connectivity.Common;

    public static class ApiServiceExtensions
    {
        #region Constants and Fields

        /// <summary>
        /// Default wait passed to CallAsync for the snapshot and for UpdateChassisInfoAsync.
        /// </summary>
        private const int Timeout = 10000;
        /// <summary>
        /// Used only by GetTriggerInformationAsync, five times the default.
        /// </summary>
        private const int TriggerTimeout = 50000;

        #endregion

        #region Public Methods and Operators

        public static Task GetServerSnapshotAsync(
            this IApiService service,
            Action<IResponseBody> successCallback,
            int timeout = Timeout)
        {
            // The error callback is empty, so a failure reaches the caller only as a success
            // callback that never ran; callers must gather their result inside successCallback.
            return service.CallAsync("ACE-ConfigurationSnapshot", null, successCallback, s => { }, timeout);
        }

        public static async Task<IEnumerable<RawChassisModel>> GetAllChassisAsync(this IApiService service)
        {
            // Filled by the callback below; a failed call or a snapshot without ChassisChanges
            // returns this list empty rather than null.
            var models = new List<RawChassisModel>();

            Action<IResponseBody> success = body =>
                {
                    var metas = body.GetPropertyValue<IMetaList>("ChassisChanges");
                    if (metas != null)
                    {
                        foreach (var meta in metas)
                        {
                            // Each change entry is read as a dictionary and mapped by ToModel,
                            // keeping the server's order.
                            models.Add(meta.As<IMetaDictionary>().ToModel());
                        }
                    }
                };

            await service.GetServerSnapshotAsync(success);

            return models;
        }

        public static async Task<OperationSession> RenumberChassisAsync(
            this IApiService service,
            int oldNumber,
            int newNumber)
        {
            var errorMessage = default(string);

            var request = new RawChassisRenumberModel();
            // A single old-to-new mapping, so moving chassis 2 to 5 sends {2: 5}.
            request.NumberMappings[oldNumber] = newNumber;

            // Starts with a fresh session so the IsValid check below has an object even when the
            // success callback never runs; a successful response replaces it.
            var session = new OperationSession();

            await service.CallAsync(
                "Ace-RenumberChassis",
                request,
                s => { session = s.GetModel<OperationSession>(); },
                body => { errorMessage = body.Raw.ToString(); },
                60000);

            // When no valid session came back, including the untouched default, the error
            // callback's text becomes the status and IsFinished is set, so callers treat the
            // operation as done.
            if (session.IsValid == false)
            {
                session.Status = errorMessage;
                session.IsFinished = true;
            }

            return session;
        }

        public static RawChassisModel ToModel(this IMetaDictionary metadata)
        {
            if (metadata == null)
            {
                throw new ArgumentNullException("metadata");
            }

            // ChassisNumber and ParentNumber default to -1 and ChassisType to 0 when absent;
            // BackplaneAddress comes from the same VisaAddress entry as VisaAddress, and Deletable
            // is true only when the stored number is exactly 1.
            var model = new RawChassisModel
                            {
                                PersistentId = metadata.GetString("PersistentId"),
                                VisaAddress = metadata.GetString("VisaAddress"),
                                Manufacturer = metadata.GetString("Manufacturer"),
                                Model = metadata.GetString("Model"),
                                SerialNumber = metadata.GetString("SerialNumber"),
                                ChassisNumber = metadata.GetInt("ChassisNumber", -1),
                                ChassisID = metadata.GetString("PxiChassisID"),
                                ParentNumber = metadata.GetInt("ChassisParent", -1),
                                AgentName = metadata.GetString("AgentName"),
                                Description = metadata.GetString("Description"),
                                ChassisTechnology = metadata.GetString("ChassisTechnology"),
                                ChassisType = metadata.GetInt("ChassisType", 0),
                                IsIdentifyChassisSupported = metadata.GetBool("IsIdentifyChassisSupported"),
                                IsRemoteChassis = metadata.GetBool("IsRemoteChassis"),
                                SlotListRaw = metadata.GetString("SlotList"),
                                PciBusNumberList = metadata.GetString("PciBusNumberList"),
                                PciBusSegmentList = metadata.GetString("PciBusSegmentList"),
                                TriggerBusList = metadata.GetString("TriggerBusList"),
                                TriggerSlotList = metadata.GetString("TriggerSlotList"),
                                SfpPath = metadata.GetString("ChassisSfpPath"),
                                ControllerAddress = metadata.GetString("ChassisControllerAddress"),
                                ShelfManagerAddress = metadata.GetString("ShelfManagerAddress"),
                                BackplaneAddress = metadata.GetString("VisaAddress"),
                                Deletable = metadata.GetProperty<int>("Deletable") == 1,
                                Connected = metadata.GetProperty<bool>("Connected"),
                                Action = metadata.GetString("Action")
                            };

            // The slot count is the number of comma-separated entries, so "2,3,4" gives 3.
            if (String.IsNullOrEmpty(model.SlotListRaw))
            {
                model.Slots = 0;
            }
            else
            {
                model.Slots = model.SlotListRaw.Split(',').Length;
            }
            // A non-empty list always splits into at least one entry, so this fallback to
            // SlotCount applies only when SlotList is missing or empty.
            if (model.Slots <= 0)
            {
                model.Slots = metadata.GetInt("SlotCount");
            }

            // New, Snapshot and Updated map to Updated; Removed and any other value, including a
            // missing (null) Action, map to Normal.
            switch (model.Action)
            {
                case "New":
                case "Snapshot":
                    {
                        model.State = UiStates.Updated;
                        break;
                    }

                case "Removed":
                    {
                        model.State = UiStates.Normal;
                        break;
                    }

                case "Updated":
                    {
                        model.State = UiStates.Updated;
                        break;
                    }

                default:
                    {
                        model.State = UiStates.Normal;
                        break;
                    }
            }

            return model;
        }

        public static Task GetTriggerInformationAsync(
            this IApiService service,
            int chassisNumber,
            Action<IResponseBody> successCallback,
            Action<IResponseBody> errorCallback = null)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }

            var request = new RawChassisRequest { ChassisNumber = chassisNumber };

            // errorCallback is passed through as given, including its null default.
            return service.CallAsync("Ace-GetTriggerInformation", request, successCallback, errorCallback, TriggerTimeout);
        }

        public static async Task<RawChassisRounteModel> GetChassisRoutesAsync(
            this IApiService service,
            int chassisNumber)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }

            // Stays null when the call fails, the body is null or no model can be read from it, so
            // callers must check the result for null.
            var chassisInfo = default(RawChassisRounteModel);

            Action<IResponseBody> onSuccess = body =>
                {
                    if (body == null)
                    {
                        return;
                    }

                    chassisInfo = body.GetModel<RawChassisRounteModel>();
                    if (chassisInfo == null)
                    {
                        return;
                    }

                    // Verify runs only on a model that was actually read.
                    chassisInfo.Verify();
                };

            // Failures are ignored here and show up only as a null result.
            Action<IResponseBody> onError = body => { };

            await service.GetTriggerInformationAsync(chassisNumber, onSuccess, onError);

            return chassisInfo;
        }

        public static async Task<RawChassisRounteModel> UpdateChassisInfoAsync(
            this IApiService service,
            RawChassisRounteModel chassisInfo)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }

            if (chassisInfo == null)
            {
                throw new ArgumentNullException("chassisInfo");
            }

            var response = default(RawChassisRounteModel);

            Action<IResponseBody> onSuccess = body =>
            {
                // The result is null when the call fails or the body holds no model; Verify is
                // skipped in both cases.
                response = body.GetModel<RawChassisRounteModel>();
                if (response == null)
                {
                    return;
                }

                response.Verify();
            };

            await service.CallAsync("Ace-UpdateTriggerInformation", chassisInfo, onSuccess, body => { }, Timeout);

            return response;
        }

        public static async Task<int> GetUseLegacyPxiFormat(this IApiService service, int timeout = 1000)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }

            // A failed call returns the UseLegacyPxiFormat of this freshly constructed model,
            // while a response that yields a null model returns 2.
            var options = new VisaOptionModel();

            Action<IResponseBody> onSuccess = body => options = body.GetModel<VisaOptionModel>();

            await service.CallAsync("Ace-GetVisaOptions", null, onSuccess, body => { }, timeout);

            return options == null ? 2 : options.UseLegacyPxiFormat;
        }

        public static async Task<OperationSession> DeleteChassisAsync(this IApiService service, int chassisNumber)
        {
            // Same contract as RenumberChassisAsync: the default session is kept if the success
            // callback never runs, and it is finished below with the error text when invalid.
            var session = new OperationSession();

            var errorMessage = default(string);
            
            var request = new RawChassisRequest { ChassisNumber = chassisNumber };

            await service.CallAsync(
                "Ace-DeleteChassis",
                request,
                body => { session = body.GetModel<OperationSession>(); },
                body => { errorMessage = body.Raw.ToString(); },
                15000);

            if (session.IsValid == false)
            {
                session.Status = errorMessage;
                session.IsFinished = true;
            }

            return session;
        }

        public static async Task<OperationSession> DeleteDisconnectedChassisAsync(this IApiService service, int chassisNumber)
        {
            // Same pattern as DeleteChassisAsync, but sent as Ace-DeleteRemoteChassis.
            var session = new OperationSession();

            var errorMessage = default(string);

            var request = new RawChassisRequest { ChassisNumber = chassisNumber };

            await service.CallAsync(
                "Ace-DeleteRemoteChassis",
                request,
                body => { session = body.GetModel<OperationSession>(); },
                body => { errorMessage = body.Raw.ToString(); },
                15000);

            if (session.IsValid == false)
            {
                session.Status = errorMessage;
                session.IsFinished = true;
            }

            return session;
        }

        public static Task InitializeAddresses(this IApiService apiService, IAddressRepository repository)
        {
            if (apiService == null)
            {
                throw new ArgumentNullException("apiService");
            }

            if (repository == null)
            {
                throw new ArgumentNullException("repository");
            }

            // Loads from the server only when the repository is empty; otherwise it returns a
            // short delay, so callers always get a task to await without a server call.
            if (!repository.GetAddresses().Any())
            {
                return apiService.ReloadAddresses(repository);
            }

            return Task.Delay(10);
        }

        public static Task ReloadAddresses(this IApiService apiService, IAddressRepository repository)
        {
            if (apiService == null)
            {
                throw new ArgumentNullException("apiService");
            }

            if (repository == null)
            {
                throw new ArgumentNullException("repository");
            }

            // The PXI address format is set only for PXI entries: 1 gives IBDF, 2 BDF and 3 CSF.
            // For example, IsPxi true with format 2 sets only IsBDFFormat, while a non-PXI entry
            // leaves all three false whatever its format.
            Func<MetaDictionary, RawAddressModel> process = raw =>
            {
                var address = raw.ConvertTo<RawAddressModel>();
                var format = raw.GetInt("AddressFormat");
                var isPxi = raw.GetBool("IsPxi");

                address.IsBDFFormat = isPxi && format == 2;
                address.IsIBDFFormat = isPxi && format == 1;
                address.IsCSFFormat = isPxi && format == 3;
                return address;
            };

            return apiService.GetServerSnapshotAsync(
                body =>
                {
                    var list = body.GetPropertyValue<MetaList>("DeviceChanges");
                    // Entries that are not dictionaries are skipped. The query is lazy, so process
                    // runs only when Initialize enumerates it.
                    var models = list == null
                        ? Enumerable.Empty<RawAddressModel>()
                        : list.Where(x => x is MetaDictionary).Select(x => process(x as MetaDictionary));

                    // Clearing first makes the snapshot replace the stored addresses rather than
                    // merge with them; a snapshot without DeviceChanges clears the repository and
                    // initializes it with no addresses.
                    repository.Clear();
                    repository.Initialize(models);
                });
        }

        public static Task RequestIviDrivers(this IApiService apiService)
        {
            if (apiService == null)
            {
                throw new ArgumentNullException("apiService");
            }

            Action<IResponseBody> handler = body => { };
            // Both callbacks ignore the response, so the returned task only signals that the call
            // ended within 5000.
            return apiService.CallAsync("Ace-RequestIviDriversUpdate", null, handler, error => { }, 5000);
        }

        #endregion
    }
}
