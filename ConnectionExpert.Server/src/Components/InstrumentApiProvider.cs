/*
 * Exposes operations on the instrument model as named request handlers that a request repository
 * can invoke. Register binds each name to a private handler taking a RequestContext. The handler
 * reads its inputs from the request metadata and consults the working repository, the safe
 * repository, the raw instrument repository or agent services looked up by agent name. It answers
 * through context.Response with either a result or an error string. Changes to the model are sent
 * to the discovery engine as work items. Delete, manual add and refresh register an
 * OperationSession, reply with it at once, then block the calling thread while polling until the
 * work settles, and finally mark the session finished.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Connectivity.Common;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

#endregion

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Stateless apart from the injected services: every handler works only on its RequestContext
    /// and the repositories below, so handlers share no per-request state with one another.
    /// </summary>
    public sealed class InstrumentApiProvider : IApiProvider
    {
        private readonly ILogger mLogger;
        private readonly IServiceProvider mServiceProvider;
        /// <summary>
        /// Resolved from the service provider at construction rather than injected; the instrument
        /// refresh and favorite-setting handlers read raw instruments through it.
        /// </summary>
        private readonly IRawInstrumentRepository mRawInstrumentRepository;
        /// <summary>
        /// Working repository that almost every handler reads; verification and discovery results
        /// are looked up here.
        /// </summary>
        private readonly IInstrumentRepository mInstrumentRepository;
        /// <summary>
        /// Safe repository used when deleting, to find the device and its agent, and when
        /// re-parenting a manually added device under a new interface.
        /// </summary>
        private readonly IInstrumentSafeRepository mGoldenModel;
        private readonly IInstrumentDiscoveryEngine mEngine;
        private readonly IAliasRepository mAliasRepository;
        /// <summary>
        /// Holds the OperationSession objects that long-running handlers register before replying
        /// and keep updating afterwards.
        /// </summary>
        private readonly IOperationSessionRepository mSessionRepository;

        public InstrumentApiProvider(IServiceProvider serviceProvider, IInstrumentRepository workingRepository, IInstrumentSafeRepository goldenRepository, IInstrumentDiscoveryEngine engine, IAliasRepository aliasRepository, INotificationPublisher publisher, ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            mInstrumentRepository = workingRepository;
            mGoldenModel = goldenRepository;
            mEngine = engine;
            mAliasRepository = aliasRepository;
            mLogger = loggerFactory.CreateLogger<InstrumentApiProvider>();
            // Both services are fetched once here. A provider that cannot supply them leaves these
            // fields as whatever GetService returns, and the handlers that depend on them fail
            // inside their own try blocks.
            mRawInstrumentRepository = serviceProvider.GetService<IRawInstrumentRepository>();
            mSessionRepository = serviceProvider.GetService<IOperationSessionRepository>();
        }

        /// <summary>
        /// Answers whether an instrument has any favorite setting: the reply flag
        /// InFavoriteSettings is true for every FavoriteValue except Unavailable. For example, an
        /// id whose setting is Off still reports true.
        /// </summary>
        private void DoGetIsInstrumentInFavoriteSettings(RequestContext context)
        {
            var id = string.Empty;
            MetaDictionary response = new global::ConnectionExpert.Framework.MetaDictionary();
            try
            {
                // The identity is assigned before any failure can occur, so the catch block can
                // name it in the log message; it stays empty when the metadata read throws.
                id = context.GetMetadata().GetString("UniqueInstrumentIdentity");
                if (!string.IsNullOrEmpty(id))
                {
                    var fServiceSetting = this.mServiceProvider.GetService<IInstrumentFavoriteService>();
                    var favoriteSetting = fServiceSetting.GetInstrumentFavoriteSettingValue(id);
                    response["UniqueInstrumentIdentity"] = id;
                    // Unlike DoGetInstrumentFavoriteSetting, the favorite service is used without
                    // a null check, so a missing service ends up in the catch block instead of
                    // producing a specific message.
                    response["InFavoriteSettings"] = favoriteSetting != FavoriteValue.Unavailable;
                    context.Response(response, null);
                }
                else
                {
                    context.Response(null, "Error parameters");
                }
            }
            catch (Exception e)
            {
                string message =
                    string.Format(
                        "Error get instrument in  favorite settings with id {0}. Message is\n{1}", id,
                        e.Message);
                e.Handle(mLogger, message);
                context.Response(null, "Unable to delete the requested instrument");
            }
        }

        /// <summary>
        /// Deletes a device through the agent that owns it, then feeds every element the agent
        /// reports back to the discovery engine. If the device is still present in the working
        /// model, the handler waits for its removal through a session. Background processes stay
        /// paused for the whole operation.
        /// </summary>
        private void DoDeleteDeviceConnection(RequestContext context)
        {
            var id = string.Empty;
            // The pause is taken before the try so that the finally block always resumes it,
            // including on the early returns for a null context, a missing id or an unknown
            // device.
            mServiceProvider.PauseBackgroundProcesses();
            try
            {
                var engine = mServiceProvider.GetService<IInstrumentDiscoveryEngine>();
                var result = string.Empty;
                if (context == null)
                {
                    return;
                }

                id = context.GetMetadata().GetString("PersistentId");
                if (string.IsNullOrEmpty(id))
                {
                    result = "Missing device id";
                    context.Response(null, result);
                    return;
                }

                // The device is looked up in the safe repository, not the working one, because its
                // AgentName selects which IManuallyAdd service performs the delete.
                var device = mGoldenModel.FindById(id);
                if (device == null)
                {
                    result = "No device matches the id";
                    context.Response(null, result);
                    return;
                }

                // The agent deletes the device against the working repository and returns the
                // elements it affected. Each of them must reach the engine so the model stays
                // consistent with what the agent did.
                var activeElements = mServiceProvider.GetService<IManuallyAdd>(device.AgentName).DeleteDevice(id, mInstrumentRepository);
                
                // An element flagged Deleted goes to the engine with Remove intent; any other
                // affected element is sent as a plain update work item.
                foreach (var element in activeElements)
                {
                    if (element.Deleted) // removed from golden model
                    {
                        engine.Update(new WorkItem(element, WorkItemIntent.Remove));
                    }
                    else
                    {
                        engine.Update(new WorkItem(element));
                    }
                }
                
                // If the deleted id is still among the returned elements, the device is still
                // active. For example, a result of [A, B] for id A takes the waiting session path,
                // while [B] alone answers at once with an Empty session.
                var dev = Contains(id,activeElements);

                if (dev)// still active and not removed
                {
                    UpdateDeleteConnectionSession(context, id);
                }
                else // no longer active so removed
                {
                    // This session is created with a fresh Guid and is not registered in the
                    // session repository. It only tells the caller that there is nothing left to
                    // wait for.
                    var sessionResult = new ConnectionExpert.DataContracts.OperationSession(Guid.NewGuid());
                    sessionResult.Status = "Empty";
                    context.Response(sessionResult, null);
                }
            }
            catch (Exception e)
            {
                string message =
                    string.Format(
                        "Error deleting device with id {0}. Message is\n{1}", id,
                        e.Message);
                e.Handle(mLogger, message);
                context.Response(null, "Unable to delete the requested device");
            }
            finally
            {
            this.mServiceProvider.ResumeBackgroundProcesses();
            }
        }

        /// <summary>
        /// True when any element has a PersistentId equal to id. An empty sequence gives false, and
        /// the comparison is ordinal string equality.
        /// </summary>
        private static bool Contains(string id, IEnumerable<ModelElement> activeElements)
        {
            return activeElements.Where(a => a.PersistentId == id).FirstOrDefault() != null;
        }

        /// <summary>
        /// Replies with a registered Deleting session right away, then blocks the request thread
        /// until the working repository no longer shows the device as statically defined.
        /// </summary>
        private void UpdateDeleteConnectionSession(RequestContext context, string id)
        {

            var result = new ConnectionExpert.DataContracts.OperationSession();
            result.Status = "Deleting...";
            // Registration and the reply both happen before the wait. The caller therefore gets
            // the session immediately, and later progress appears only as changes to this same
            // object.
            mSessionRepository.Register(result);
            context.Response(result, null);

            // The loop has no upper bound. It polls every 100 ms and ends only when the element is
            // gone from the working repository or its StaticallyDefined flag has been cleared.
            while (true)
            {
                var localModel = mInstrumentRepository.FindById(id);
                
                // A one-second pause follows before the session is marked finished, giving the
                // engine's follow-up work time to land before the caller sees Deleted.
                if (localModel == null || !localModel.StaticallyDefined)
                {
                    Thread.Sleep(1000);
                    break;
                }

                result.Status = "Deleting...";
                Thread.Sleep(100);
            }
            
            result.Status = "Deleted...";
            result.IsFinished = true;
        }
        /// <summary>
        /// gets a flag telling if a connection is in favorite settings
        /// </summary>
        /// <param name="context">request info</param>
        private void DoGetInstrumentFavoriteSetting(RequestContext context)
        {
            // A null context returns silently because there is nothing to answer. A null metadata
            // dictionary or an empty UniqueInstrumentIdentity gets an error reply naming what is
            // missing.
            if (context == null)
            {
                return;
            }
            IMetaDictionary data = context.GetMetadata();
            string result = string.Empty;
            string id = string.Empty;
            FavoriteValue favSetting = FavoriteValue.Unavailable;
            try
            {

                if (data == null)
                {
                    result = "Missing parameters";
                    context.Response(null, result);
                    return;
                }

                // The null default makes an absent key and an empty value behave the same, since
                // both fail the IsNullOrEmpty check below.
                id = data.GetString("UniqueInstrumentIdentity", null);
                if (string.IsNullOrEmpty(id))
                {
                    const string MissingParameterName = "UniqueInstrumentIdentity";
                    result = string.Format("Missing parameter: {0}", MissingParameterName);
                    context.Response(null, result);
                    return;
                }

                MetaDictionary response = new MetaDictionary();
                var fServiceSetting = this.mServiceProvider.GetService<IInstrumentFavoriteService>();
                // A missing favorite service is reported as unavailable data rather than thrown,
                // so the caller gets a readable error.
                if (fServiceSetting != null)
                {
                    favSetting = fServiceSetting.GetInstrumentFavoriteSettingValue(id);
                    response["UniqueInstrumentIdentity"] = id;
                    // The enum is returned as its name, for example "Unavailable", not as a
                    // number. Callers compare text.
                    response["InstrumentFavoriteSetting"] = favSetting.ToString();
                    context.Response(response, null);
                }
                else
                {
                    result = "FavoriteSettings data not available";
                    context.Response(null, result);
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Error attempting to get favorite setting for {0} {1}", id, e);
                e.Handle(this.mLogger, message);
                context.Response(null, message);
            }

        }

        /// <summary>
        /// Changes the favorite setting of an instrument and of its addresses
        /// </summary>
        /// <param name="context">request data</param>
        private void DoChangeAddressesFavoriteSetting(RequestContext context)
        {
            if (context == null)
            {
                return;
            }
            var data = context.GetMetadata();
            string result = string.Empty;
            string id = string.Empty;
            string setting = string.Empty;
            try
            {

                if (data == null)
                {
                    result = "Missing parameters";
                    context.Response(null, result);
                    return;
                }


                id = data.GetString("UniqueInstrumentIdentity", null);
                // The address list is a lazy query over the MetaList that drops null entries. It
                // is re-evaluated at every use here: Count, the ForEach loop and each
                // ContainsAnyAddress call.
                var addresses = data.GetProperty<MetaList>("AddressesIds").Where(x => x != null).Select(o => o.ToString());
                setting = data.GetString("InstrumentFavoriteSetting", null);
                // The request is rejected when the setting is empty or no address ids remain after
                // null filtering. Only the setting's name is added to the message, so an empty
                // address list alone yields a message with an empty name.
                if (string.IsNullOrEmpty(setting) || addresses.Count() == 0)
                {
                    string missingParameters = string.Empty;
                    if (string.IsNullOrEmpty(setting))
                    {
                        missingParameters += "InstrumentFavoriteSetting";
                    }

                    result = string.Format("Missing parameter: {0}", missingParameters);
                    context.Response(null, result);
                    return;

                }

                MetaDictionary response = new MetaDictionary();
                var favSettings = this.mServiceProvider.GetService<IInstrumentFavoriteService>();
                if (favSettings != null)
                {
                    // The instrument id is optional. Without it, only the addresses get the new
                    // setting, and the raw-model and publish steps further down are skipped.
                    if (!string.IsNullOrEmpty(id))
                    {
                        favSettings.SetInstrumentFavoriteSetting(id, setting);
                    }

                    // Each address is looked up in the working repository. Only elements that
                    // expose IFavoriteSettingDevice are updated, under the key they report, and
                    // ids that are not found are silently ignored.
                    addresses.ForEach(
                        addressId =>
                        {
                            ModelElement modelAddress = this.mInstrumentRepository.FindById(addressId);
                            if (modelAddress != null)
                            {
                                var possibleDevice = modelAddress.As<IFavoriteSettingDevice>();
                                if (possibleDevice != null)
                                {
                                    // A null key from the device is replaced by an empty string
                                    // before it is passed to the favorite service.
                                    string favoriteSettingKey = possibleDevice.GetFavoriteSettingKey() ?? string.Empty;
                                    favSettings.SetInstrumentFavoriteSetting(favoriteSettingKey, setting);
                                }
                            }
                        });

                    response["UniqueInstrumentIdentity"] = id;
                    response["InstrumentFavoriteSetting"] = setting;
                    // The reply is sent before the raw instruments are changed and before devices
                    // are published. A failure after this point is logged and answered a second
                    // time from the catch block.
                    context.Response(response, null);

                    if (!string.IsNullOrEmpty(id))
                    {
                        // Raw instruments must match the id and also own at least one of the
                        // requested addresses. An instrument with the right id but none of the
                        // listed addresses keeps its IsFavorite value.
                        List<RawInstrumentModel> models = mRawInstrumentRepository.GetInstruments().Where(i => (i.Id == id)).Where(i => ContainsAnyAddress(i, addresses)).ToList();
                        foreach (var instrumentRaw in models)
                        {
                            // Only the exact text "On" sets IsFavorite; "Off", "on" or any other
                            // value clears it.
                            instrumentRaw.IsFavorite = (setting == "On");
                        }

                        // Every device of the working repository is cast to ModelDevice and
                        // filtered by InstrumentKey. Each device of the instrument is then
                        // republished as an Update, whether or not it was in the request.
                        List<ModelDevice> addressesRaw =  this.mInstrumentRepository.GetDevices().Cast<ModelDevice>().Where(d => d.InstrumentKey == id).ToList();
                        foreach (var addressRaw in addressesRaw)
                        {
                            this.mEngine.PublishUpdateToPublicApi(addressRaw, MergeActions.Update);
                        }
                    }

                }
                else
                {
                    result = string.Format("FavoriteSettings data not available", id, setting);
                    context.Response(null, result);
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Error attempting to change favorite setting for {0} to {1} {2}", id, setting, e);
                e.Handle(this.mLogger, message);
                context.Response(null, message);
            }
        }

        /// <summary>
        /// Makes all of the addresses of an instrument statically define
        /// </summary>
        /// <param name="context">request data</param>
        private void DoMakeAddressesSticky(RequestContext context)
        {
            // A null context returns silently; null metadata gets a Missing parameters reply.
            if (context == null)
            {
                return;
            }
            var data = context.GetMetadata();
            string result = string.Empty;
            try
            {

                if (data == null)
                {
                    result = "Missing parameters";
                    context.Response(null, result);
                    return;
                }
                // Address ids come from the AddressesIds list with null entries removed. Each
                // remaining entry is converted with ToString.
                var addresses = data.GetProperty<MetaList>("AddressesIds").Where(x => x != null).Select(o => o.ToString());

                // The safe repository and the engine are fetched from the service provider here
                // instead of using the injected fields.
                IInstrumentSafeRepository model = this.mServiceProvider.GetService<IInstrumentSafeRepository>();
                IInstrumentDiscoveryEngine engine = this.mServiceProvider.GetService<IInstrumentDiscoveryEngine>();
                MetaDictionary response = new MetaDictionary();
                foreach (var identifier in addresses)
                {
                    // Ids that do not resolve to a ModelDevice, and devices that are already
                    // statically defined, are skipped without error.
                    ModelDevice modelAddress = model.FindById(identifier) as ModelDevice;
                    if (modelAddress != null && !modelAddress.StaticallyDefined)
                    {
                        // The stored element is not changed in place. A clone carrying
                        // StaticallyDefined is sent to the engine as an update, so the change
                        // reaches the model through the engine's normal work path.
                        ModelDevice stickyDevice = modelAddress.Clone() as ModelDevice;
                        stickyDevice.StaticallyDefined = true;
                        engine.Update(new WorkItem(stickyDevice));
                    }
                }

                // The reply is an empty dictionary sent once the loop ends. It confirms only that
                // the work items were queued, not that they have been applied.
                context.Response(response, null);
            }
            catch (Exception e)
            {
                string message = "Error attempting to make the addresses sticky.";
                e.Handle(this.mLogger, message);
                context.Response(null, message);
            }
            
        }

        /// <summary>
        /// Returns true as soon as one requested id appears in the instrument's address list. For
        /// example, addresses {a1, a2} with ids [x, a2] gives true at the second id; an empty id
        /// list gives false.
        /// </summary>
        private static bool ContainsAnyAddress(RawInstrumentModel instrument, IEnumerable<string> addressIds)
        {
            bool Result = false;

            foreach (var addressId in addressIds)
            {
                if (instrument.GetAddressList().Where(a => a.Id == addressId).FirstOrDefault() != null)
                {
                    Result = true;
                    break;
                }
            }

            return Result;
        }

        /// <summary>
        /// Get the configuration snapshot.
        /// </summary>
        /// <param name="context">
        /// The request context for the request.
        /// </param>
        private void Ace_DoGetConfigurationSnapshot(RequestContext context)
        {
            try
            {
                // The engine builds the snapshot from the working repository; this handler only
                // relays the result or an error.
                context.Response(mEngine.GetCurrentAceSnapshot(mInstrumentRepository), null);
            }
            catch (Exception e)
            {
                e.Handle(this.mLogger, "Error generating ACE UI snapshot.");
                context.Response(null, "Unable to generate the current configuration shapshot");
            }
        }

        /// <summary>
        /// Build a list of instruments from the model.
        /// </summary>
        /// <param name="context">
        /// The request context for the request.
        /// </param>
        private void Ace_DoGetInstruments(RequestContext context)
        {
            try
            {
                // Each raw instrument is passed through GenerateInstrumentModel with the extension
                // mapper. The reply therefore holds the mapped models, not the repository's own
                // objects.
                var extensionMapper = this.mServiceProvider.GetService<IInstrumentExtensionMapperRepository>();
                IEnumerable<RawInstrumentModel> sourceInstruments = this.mServiceProvider.GetService<IRawInstrumentRepository>().GetInstruments();
                List<RawInstrumentModel> theInstruments = new List<RawInstrumentModel>();
                foreach (RawInstrumentModel rawModel in sourceInstruments)
                {
                    RawInstrumentModel mapped = rawModel.GenerateInstrumentModel(extensionMapper);
                    theInstruments.Add(mapped);
                }

                // The timestamp is local time taken when the snapshot is assembled, after all
                // instruments have been mapped.
                RawSnapshot result = new RawSnapshot() { Instruments = theInstruments, Timestamp = DateTime.Now };

                context.Response(result, null);
            }
            catch (Exception e)
            {
                e.Handle(this.mLogger, "Error generating Instruments snapshot.");
                context.Response(null, "Unable to generate the current instruments shapshot");
            }
        }

        /// <summary>
        /// Get a representation of the LUs currently in use in the model.
        /// </summary>
        /// <param name="context">
        /// The request context for the request.
        /// </param>
        private void DoGetUsedLus(RequestContext context)
        {
            try
            {
                // The raw LU numbers are gathered first; the engine then turns them into the
                // representation that is returned.
                IMetaList lusInUse = this.DoGetUsedLusInternal(mInstrumentRepository);
                context.Response(this.mEngine.BuildLuRepresentation(lusInUse), null);
            }
            catch (Exception e)
            {
                string message = string.Format("Error generating current LU list. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to get the current LU set");
            }
        }

        /// <summary>
        /// Get all the LUs that are in use in the current model
        /// </summary>
        /// <param name="model">the model to interrogate</param>
        /// <returns>A MetaList of LUs</returns>
        public IMetaList DoGetUsedLusInternal(IInstrumentRepository model)
        {
            // Collects the numeric logical units of all interfaces in the working repository. For
            // example, LUs "7", "" and "abc" give [7]: empty and non-numeric values are skipped,
            // and duplicates are kept.
            List<int> result = new List<int>();
            foreach (ModelElement element in mInstrumentRepository.GetInterfaces())
            {
                ModelInterface interfaceElement = element as ModelInterface;
                // Every element from GetInterfaces is treated as a ModelInterface. An element of
                // another type would make the cast yield null and the property access throw.
                if (!string.IsNullOrEmpty(interfaceElement.LogicalUnit))
                {
                    int lu = -1;
                    if (int.TryParse(interfaceElement.LogicalUnit, out lu))
                    {
                        result.Add(lu);
                    }
                }
            }

            return new MetaList(result);
        }

        /// <summary>
        /// Get a representation of the Interface Ids currently in use in the model.
        /// </summary>
        /// <param name="context">
        /// The request context for the request.
        /// </param>
        private void DoGetUsedInterfaceIds(RequestContext context)
        {
            try
            {
                // The result pairs VISA and SICL interface ids; see DoGetUsedInterfaceIds_Internal
                // for how the two lists line up.
                context.Response(this.DoGetUsedInterfaceIds_Internal(mInstrumentRepository), null);
            }
            catch (Exception e)
            {
                string message = string.Format("Error generating current VISA and SICL InterfaceId list. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to get the current VISA/SICL ID set");
            }
        }

        /// <summary>
        /// Get a representation of the Interface Thumbs in use in the model.
        /// </summary>
        /// <param name="context">
        /// The request context for the request.
        /// </param>
        private void DoGetUsedInterfaceThumbs(RequestContext context)
        {
            try
            {
                // Thumbs come from DoGetInterfaceThumbs, which filters the interfaces before
                // building metadata for them.
                context.Response(this.DoGetInterfaceThumbs(mInstrumentRepository), null);
            }
            catch (Exception e)
            {
                string message = string.Format("Error generating Interface Thumb list. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to get the current interface thumb set");
            }
        }

        /// <summary>
        /// Gets the interface thumbs of the model
        /// </summary>
        /// <param name="model">The model to query</param>
        /// <returns>Dictionary of interface thumbs</returns>
        private IMetaDictionary DoGetInterfaceThumbs(IInstrumentRepository model)
        {
            // Only interfaces with a logical unit qualify, and those from the
            // IoAgentRemoteIoServer and IoAgentVxi11Server agents are left out. Each one left
            // becomes one entry, built by BuildInterfaceMetaData, in the InterfaceThumbs list.
            IEnumerable<ModelElement> elements = mInstrumentRepository.GetInterfaces();
            MetaList interfaceThumbs = new MetaList();
            foreach (ModelElement element in elements)
            {
                ModelInterface interfaceElement = element as ModelInterface;
                if (!string.IsNullOrEmpty(interfaceElement.LogicalUnit) && interfaceElement.AgentName != "IoAgentRemoteIoServer" && interfaceElement.AgentName != "IoAgentVxi11Server")
                {
                    IMetaDictionary interfaceInformation = interfaceElement.BuildInterfaceMetaData();
                    interfaceThumbs.Add(interfaceInformation);
                }
            }

            MetaDictionary result = new MetaDictionary();
            result["InterfaceThumbs"] = interfaceThumbs;

            return result;
        }


        /// <summary>
        /// Gets the Interface Ids of interfaces in the model
        /// </summary>
        /// <param name="model">Model to query on</param>
        /// <returns>Used Interface Id's</returns>
        public IMetaDictionary DoGetUsedInterfaceIds_Internal(IInstrumentRepository model)
        {
            // The two lists are filled together from the same interfaces, so index i of
            // VisaInterfaceIds and index i of SiclInterfaceIds always describe the same interface.
            // Interfaces without a logical unit appear in neither list.
            var visaIds = new List<string>();
            var siclIds = new List<string>();

            foreach (var element in mInstrumentRepository.GetInterfaces())
            {
                var iface = element as ModelInterface;
                if (!String.IsNullOrEmpty(iface.LogicalUnit))
                {
                    visaIds.Add(iface.VisaInterfaceId);
                    siclIds.Add(iface.SiclInterfaceId);
                }
            }

            var result = new MetaDictionary();
            result["VisaInterfaceIds"] = visaIds;
            result["SiclInterfaceIds"] = siclIds;

            return result;
        }

        /// <summary>
        /// Gets the names of all the devices the Agents claim to be able to create manually.
        /// </summary>
        /// <param name="context">
        /// Context of this request.
        /// </param>
        private void DoGetManuallyAddableDevices(RequestContext context)
        {
            try
            {
                var result = new MetaList();
                // Each registered IManuallyAdd service contributes its device names; a service
                // that returns null contributes nothing.
                foreach (var manualAdd in this.mServiceProvider.GetServices<IManuallyAdd>())
                {
                    var addable = manualAdd.GetManuallyAddableDevices(this.mInstrumentRepository);
                    if (addable != null)
                    {
                        // The service is cast to IIoAgent to obtain its AgentId. A service without
                        // that interface raises an InvalidCastException, which the catch turns
                        // into an error reply for the whole list.
                        var agentId = ((IIoAgent)manualAdd).AgentId;
                        foreach (var device in addable)
                        {
                            // Each entry is a two-item list of [device name, agent id], so callers
                            // can pass the agent id back as AgentName when asking for parameters.
                            var item = new MetaList { device, agentId };
                            result.Add(item);
                        }
                    }
                }

                var reply = new MetaDictionary { { "ManuallyAddableDevices", result } };
                context.Response(reply);
            }
            catch (Exception e)
            {
                var message = string.Format("Error generating manually addable devices list. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to get the current manually addable device list");
            }
        }

        /// <summary>
        /// Gets the names of all the devices the Agents claim to be able to edit manually.
        /// </summary>
        /// <param name="context">
        /// Context of this request.
        /// </param>
        private void DoGetManuallyEditableDevices(RequestContext context)
        {
            try
            {
                var result = new MetaList();
                foreach (var manualAdd in this.mServiceProvider.GetServices<IManuallyAdd>())
                {
                    // Same as the addable list, except that null services are skipped and the
                    // agents are asked for editable devices.
                    if (manualAdd != null)
                    {
                        var addable = manualAdd.GetManuallyEditableDevices(this.mInstrumentRepository);
                        if (addable != null)
                        {
                            var agentId = ((IIoAgent)manualAdd).AgentId;
                            foreach (var device in addable)
                            {
                                var item = new MetaList { device, agentId };
                                result.Add(item);
                            }
                        }
                    }
                }

                var reply = new MetaDictionary { { "ManuallyEditableDevices", result } };
                context.Response(reply);
            }
            catch (Exception e)
            {
                var message = string.Format("Error generating manually editable devices list. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to get the current manually editable device list");
            }
        }

        /// <summary>
        /// Get the default manual add parameters for a requested device
        /// </summary>
        /// <param name="context">The request.</param>
        private void DoGetManualAddParameters(RequestContext context)
        {
            var deviceName = string.Empty;
            try
            {
                if (context == null)
                {
                    return;
                }

                var information = context.GetMetadata();
                var agentName = information.GetString("AgentName");
                deviceName = information.GetString("DeviceIdentifier");

                if (string.IsNullOrEmpty(agentName) || string.IsNullOrEmpty(deviceName))
                {
                    context.Response(null, "Missing parameters in call");
                    return;
                }

                // The agent is looked up by the name the caller supplied, usually an AgentId taken
                // from the addable or editable lists.
                IManuallyAdd agent = this.mServiceProvider.GetService<IManuallyAdd>(agentName);

                if (agent != null)
                {
                    var manualParameters = agent.GetManualAddParameters(deviceName, mInstrumentRepository);
                    var result = new MetaDictionary { { "DeviceParameters", manualParameters } };
                    context.Response(result);
                }
                else
                {
                    // With no matching agent the reply carries neither data nor an error message.
                    context.Response(null, null);
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Error generating manual add parameters for {0}. Message is\n{1}", deviceName, e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to get the default manual add parameters");
            }
        }

        /// <summary>
        /// Add, or update, an instrument or interface manually.
        /// </summary>
        /// <param name="context">The request.</param>
        private void DoAddOrUpdateDeviceManually(RequestContext context)
        {
            if (context == null)
            {
                return;
            }

            string deviceName = string.Empty;
            ModelElement theDevice = null;
            IMetaDictionary information = context.GetMetadata();
            string agentName = information.GetString("AgentName");
            deviceName = information.GetString("DeviceIdentifier");
            // DeviceParameters may be absent; it is passed through as-is to element construction
            // and, for devices, to re-parenting.
            var parameters = information.GetMetadata("DeviceParameters");
            // Validation happens before background processes are paused, so these early returns
            // need no resume.
            if (string.IsNullOrEmpty(agentName) || string.IsNullOrEmpty(deviceName))
            {
                context.Response(null, "Missing parameters in call");
                return;
            }

            // The acknowledgment is derived from the request metadata. It is marked failed and
            // published on every error path after construction starts.
            AcknowledgmentRequest acknowledgment = information.ToAcknowledgmentInfo();
            // From here on, every exit, including the returns inside the inner try, passes through
            // the finally block that resumes background processes.
            mServiceProvider.PauseBackgroundProcesses();

            try
            {
                // The engine builds a new model element from the device name, agent and
                // parameters; null means the agent could not build it.
                theDevice = mEngine.ConstructElementFromRepresentation(deviceName, agentName, parameters);

                if (theDevice == null)
                {
                    context.Response(null, string.Format("Unable to create {0}", deviceName));

                    if (acknowledgment != null)
                    {
                        acknowledgment.OperationFailed();
                    }

                    this.mEngine.PublishAcknowledgment(acknowledgment);
                    return;
                }

                var result = new MetaDictionary();
                try
                {
                    var engine = this.mServiceProvider.GetService<IInstrumentDiscoveryEngine>();
                    // Interfaces and devices follow different paths. An element that is neither a
                    // ModelInterface nor a ModelDevice gets no reply at all.
                    if((theDevice as ModelInterface) != null)
                    {
                        var candidateInterface = theDevice as ModelInterface;
                        if (candidateInterface == null)
                        {
                            context.Response(null, "Wrong device type");
                            return;
                        }

                        if (string.IsNullOrEmpty(candidateInterface.VisaInterfaceId))
                        {
                            context.Response(null, "No VISA Interface Id supplied");
                            return;
                        }

                        // A required parent interface must already exist in the working repository
                        // under that VISA name, or the add is refused before any verification
                        // starts.
                        if (!string.IsNullOrEmpty(candidateInterface.RequiredParentInterfaceId))
                        {
                            if (this.mInstrumentRepository.FindByVisaName(candidateInterface.RequiredParentInterfaceId) == null)
                            {
                                context.Response(null, "The required host interface is missing");
                                return;
                            }
                        }

                        // Agents may register an add/edit strategy under their name. It runs on
                        // the new interface before verification; agents without one skip this
                        // step.
                        if (this.mServiceProvider.IsRegistered<IInterfaceAddEditStrategy>(theDevice.AgentName))
                        {
                            var AddEditStrategy = this.mServiceProvider.GetService<IInterfaceAddEditStrategy>(theDevice.AgentName);
                            if (AddEditStrategy != null)
                            {
                                AddEditStrategy.DoPreInterfaceAddEdit(theDevice, null);
                            }
                        }

                        // Interface verification blocks until the tracked work completes or times
                        // out, and starts discovery on success, before the session wait below
                        // begins.
                        var tracker = DoVerifyManuallyAddedInterface(theDevice, acknowledgment, engine);

                        UpdateElementInSession(context, theDevice, tracker);
                    }
                    else if ((theDevice as ModelDevice) != null)
                    {

                        // Devices may be re-parented first, using NewInterfaceId from the
                        // parameters, and are then queued for verification without blocking.
                        var tracker = this.DoVerifyManuallyAddedDevice(theDevice, parameters, acknowledgment, engine);

                        UpdateElementInSession(context, theDevice, tracker);
                    }
                }
                catch (Exception e)
                {
                    string message = string.Format("Error adding or editing device {0}. Message is\n{1}", deviceName, e.Message);
                    e.Handle(this.mLogger, message);
                    context.Response(null, "Unable to add or edit this device.");
                    
                    // The inner and outer catch blocks do the same work. The inner one keeps
                    // failures during verification from escaping before the acknowledgment is
                    // published.
                    acknowledgment.OperationFailed();
                    this.mEngine.PublishAcknowledgment(acknowledgment);
                }
                
            }
            catch (Exception e)
            {
                string message =
                    string.Format(
                        "Error adding or editing device {0}. Message is\n{1}", deviceName,
                        e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to add or edit this device.");
                acknowledgment.OperationFailed();
                this.mEngine.PublishAcknowledgment(acknowledgment);
            }
            finally
            {
                // Resuming here pairs with the pause taken before the try, whichever branch
                // returned.
                this.mServiceProvider.ResumeBackgroundProcesses();
            }
        }

        /// <summary>
        /// Does nothing when no tracker was produced. Otherwise it replies with a registered
        /// Verifing session and blocks until the tracker no longer reports the element as pending.
        /// </summary>
        private void UpdateElementInSession(RequestContext context, ModelElement element, RequestTracker tracker)
        {
            if (tracker == null)
            {
                return;
            }

            var result = new ConnectionExpert.DataContracts.OperationSession();
            result.Status = "Verifing...";
            mSessionRepository.Register(result);
            context.Response(result, null);

            // The loop polls every 100 ms and has no time limit. When the element settles, a
            // one-second pause precedes the final Verified status.
            while (true)
            {
                if (!tracker.ItemIsPending(element))
                {
                    Thread.Sleep(1000);
                    break;
                }

                result.Status = "Verifing...";
                Thread.Sleep(100);
            }

            result.Status = "Verified...";
            result.IsFinished = true;
        }


        /// <summary>
        /// Attempt to verify newly added device.
        /// </summary>
        /// <param name="added">The newly added Instrument.</param>
        /// <param name="parms">The name/value pair supplied by the Public API.</param>
        /// <param name="acknowledgment">Details of ack to send, if required.</param>
        /// <param name="engine">Reference to engine.</param>
        private RequestTracker DoVerifyManuallyAddedDevice(ModelElement added, MetaDictionary parms, AcknowledgmentRequest acknowledgment, IInstrumentDiscoveryEngine engine)
        {
            // An absent NewInterfaceId defaults to an empty string, and a zero length leaves the
            // device's parent unchanged.
            string interfaceId = parms.GetString("NewInterfaceId", string.Empty);
            if (interfaceId.Length > 0)
            {
                var found = this.mGoldenModel.FindByVisaName(interfaceId);
                // The device is moved only when the VISA name resolves in the safe repository to a
                // different interface. For example, ParentId p1 and a found interface with id p2
                // set both ParentId and Parent to p2, while a match on p1 changes nothing.
                if (found != null && found.PersistentId != added.ParentId) // found a different interface
                {
                    added.ParentId = found.PersistentId;
                    added.Parent = found;
                }
            }

            return DoManuallyVerifyDevice(added, acknowledgment, engine);
        }


        /// <summary>
        /// Verify the given device, and optional parent interface if given.
        /// </summary>
        /// <param name="added">The newly added Instrument.</param>
        /// <param name="acknowledgment">Details of ack to send, if required.</param>
        /// <param name="engine">Reference to engine.</param>
        private static RequestTracker DoManuallyVerifyDevice(ModelElement added, AcknowledgmentRequest acknowledgment, IInstrumentDiscoveryEngine engine)
        {
            // Queues one verification work item for the element and returns its tracker without
            // waiting. Callers poll ItemIsPending on that tracker for the same element.
            var tracker = new RequestTracker();
            var work = new WorkItem(added, WorkItemIntent.Verification, tracker);
            // The acknowledgment is attached only when the request asked for one; otherwise the
            // work item carries none.
            if (acknowledgment.IsAckRequested)
            {
                work.Acknowledgment = acknowledgment;
            }

            // Tracking is added before the work item is handed to the engine.
            work.AddTracking();

            engine.Verify(work);

            return tracker;
        }

        /// <summary>
        /// Attempt to verify newly added interface.
        /// </summary>
        /// <param name="added">The newly added interface.</param>
        /// <param name="acknowledgment">Details of ack to send, if required.</param>
        /// <param name="engine">Reference to engine.</param>
        private RequestTracker DoVerifyManuallyAddedInterface(ModelElement added, AcknowledgmentRequest acknowledgment, IInstrumentDiscoveryEngine engine)
        {
            // Unlike DoManuallyVerifyDevice, this method waits for the verification result. It
            // then either starts discovery or publishes a failed acknowledgment, and returns the
            // tracker in both cases.
            bool result = false;
            var tracker = new RequestTracker();
            var work = new WorkItem(added, WorkItemIntent.Verification, tracker);
            if (acknowledgment.IsAckRequested)
            {
                work.Acknowledgment = acknowledgment;
            }

            work.AddTracking();
            engine.Verify(work);

            try
            {
                mLogger.LogDebug(string.Format("DoAddOrUpdateDeviceManually: Start Verify {0} {1}", added, result));

                // The wait uses the engine's cancellation token and a limit of 10,000. The
                // returned flag is what decides, below, between discovery and failure.
                result = tracker.WaitForTrackedItemsToComplete(mEngine.CancellationToken.Token, 1000 * 10);

                mLogger.LogDebug(string.Format("DoAddOrUpdateDeviceManually: Finish Verify {0} {1}", added, result));
            }
            catch (AggregateException)
            {
                mLogger.LogInformation(string.Format("WaitForTrackedItemsToComplete was cancelled while processing {0}.", added.VisaName));
                result = false;
            }
            catch (Exception e)
            {
                mLogger.LogInformation(string.Format("Exception during Verify of {0}. Exception is {1}", added.VisaName, e.Message));
                result = false;
                if (tracker != null)
                {
                    tracker.Clear();
                }
            }

            if (result)
            {
                mLogger.LogDebug("DoAddOrUpdateDeviceManually: start discovery");
                // Discovery starts on the working repository's equivalent of the verified element,
                // not on the added object. If no equivalent is found, nothing is discovered.
                ModelElement candidate = mInstrumentRepository.FindEquivalent(added);
                if (candidate != null)
                {
                    engine.Discovery(candidate);
                }
            }
            else
            {
               
                // Timeout, cancellation and errors all end here: the acknowledgment is marked
                // failed and published by the engine.
                acknowledgment.OperationFailed();
                this.mEngine.PublishAcknowledgment(acknowledgment);
            }

            return tracker;
        }

        /// <summary>
        /// Refresh all addresses of an instrument via the Public API.
        /// </summary>
        /// <param name="context">The request.</param>
        private void DoRefreshInstrumentManually(RequestContext context)
        {

            IMetaDictionary information = context.GetMetadata();
            string instrumentKey = information.GetString("UniqueInstrumentIdentity"); 
            AcknowledgmentRequest acknowledgment = information.ToAcknowledgmentInfo();
            try
            {

                // The instrument is found in the raw repository by exact id, and its address list
                // selects the elements to refresh.
                var device = this.mRawInstrumentRepository.GetInstruments().Where(i => i.Id == instrumentKey).FirstOrDefault();
                if (device == null)
                {
                    context.Response(null, "Didn't find this instrument.");
                    return;
                }

               
                // Each raw address is mapped to a clone of the matching working element. The query
                // is lazy, so the lookups run inside ForEach, and an address missing from the
                // working repository throws there and ends in the catch block.
                var activeDevices = device.GetAddressList().Select(
                                        (raw) =>
                                        {
                                            return this.mInstrumentRepository.FindById(raw.Id).Clone();
                                        });

                var trackerList = new List<Tuple<ModelElement, RequestTracker>>();
                // Each address gets its own work item and tracker, and they all share the
                // request's one acknowledgment object.
                activeDevices.ForEach(address =>
                    {
                        var tracker = DoManuallyVerifyDevice(address, acknowledgment, this.mEngine);
                        trackerList.Add(new Tuple<ModelElement, RequestTracker>(address, tracker)); 
                    });


                // The session is registered and returned only after every verification has been
                // queued.
                var result = new ConnectionExpert.DataContracts.OperationSession();
                result.Status = "Refresh Begin...";
                mSessionRepository.Register(result);
                context.Response(result, null);

                // waits until no tracked address is pending
                while (true)
                {
                    // The refresh is complete only when no address is pending. For example, with
                    // three addresses where one is still pending, the AND ends false and polling
                    // continues for another 100 ms.
                    bool isComplete = true;
                    foreach(var tuple in trackerList)
                    {
                        var item = tuple.Item1;
                        var tracker = tuple.Item2;
                        isComplete &= !(tracker.ItemIsPending(item));
                    }

                    if (isComplete)
                    {
                        // After all addresses settle, a one-second pause comes before the status
                        // becomes Refreshed. There is no overall time limit on this wait.
                        Thread.Sleep(1000);
                        break;
                    }

                    result.Status = "Refreshing...";
                    Thread.Sleep(100);
                }

                result.Status = "Refreshed...";
                result.IsFinished = true;
            }
            catch (Exception e)
            {
                string message =
                    string.Format(
                        "Error refresh instrument {0}. Message is\n{1}", instrumentKey,
                        e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to refresh this device.");
                acknowledgment.OperationFailed();
                this.mEngine.PublishAcknowledgment(acknowledgment);
            }

        }

        /// <summary>
        /// Refresh an interface via the Public API.
        /// </summary>
        /// <param name="context">The request.</param>
        private void DoRefreshInterfaceManually(RequestContext context)
        {
            IMetaDictionary information = context.GetMetadata();
            string thumbId = information.GetString("PersistentId");
            AcknowledgmentRequest acknowledgment = information.ToAcknowledgmentInfo();
            try
            {
                // The interface is identified by its PersistentId in the working repository. Both
                // an unknown id and an element that is not an interface get the same reply.
                var device = this.mInstrumentRepository.FindById(thumbId);
                if(device == null)
                {
                    context.Response(null, "Didn't find this interface.");
                    return;
                }

                var relevantInterface = device.As<ModelInterface>();
                if (relevantInterface == null)
                {
                    context.Response(null, "Didn't find this interface.");
                    return;
                }

                // An agent may register a pre-refresh step under its name. It runs against the
                // instrument repository from the service provider before the interface is
                // verified.
                var preRefresh = this.mServiceProvider.GetService<IPreRefresh>(relevantInterface.AgentName);
                if (preRefresh != null)
                {
                    var model = this.mServiceProvider.GetInstrumentRepository();
                    preRefresh.DoPreRefresh(model);
                }

                // A clone is verified so the stored interface is not modified directly; later
                // polling checks the clone against the tracker.
                var refreshTarget = relevantInterface.Clone();
                // This call blocks until verification finishes or times out, and starts discovery
                // on success, so the session below is created only afterwards.
                var tracker = DoVerifyManuallyAddedInterface(refreshTarget, acknowledgment, this.mEngine);

                // The session is often already settled by the time it is created, in which case
                // the loop below exits on its first pass.
                var result = new ConnectionExpert.DataContracts.OperationSession();
                result.Status = "Refresh Begin...";
                mSessionRepository.Register(result);
                context.Response(result, null);

                // waits until the interface is no longer pending
                while (true)
                {
                    if (!tracker.ItemIsPending(refreshTarget))
                    {
                        Thread.Sleep(1000);
                        break;
                    }

                    result.Status = "Refreshing...";
                    Thread.Sleep(100);
                }

                result.Status = "Refreshed...";
                result.IsFinished = true;
            }
            catch (Exception e)
            {
                string message =
                    string.Format(
                        "Error refresh interface {0}. Message is\n{1}", thumbId,
                        e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to refresh this interface.");
                acknowledgment.OperationFailed();
                this.mEngine.PublishAcknowledgment(acknowledgment);
            }
        }

        /// <summary>
        /// Attempt to verify a device for a client app.
        /// </summary>
        /// <param name="context">Details of the request.</param>
        private void DoVerifyManually(RequestContext context)
        {
            var deviceName = string.Empty;
            try
            {
                if (context == null)
                {
                    return;
                }

                IMetaDictionary information = context.GetMetadata();
                string agentName = information.GetString("AgentName");
                deviceName = information.GetString("DeviceIdentifier");
                var parameters = information.GetMetadata("DeviceParameters");

                if (string.IsNullOrEmpty(agentName) || string.IsNullOrEmpty(deviceName))
                {
                    context.Response(null, "Missing parameters in call");
                    return;
                }

                // The element is built the same way as for a manual add, but nothing here queues
                // it to the engine or stores it in a repository. Verification runs synchronously
                // through an agent strategy.
                ModelElement newDevice = this.mEngine.ConstructElementFromRepresentation(deviceName, agentName, parameters);
                if (newDevice == null)
                {
                    context.Response(null, string.Format("Unable to create {0}", deviceName));
                    return;
                }

                ModelElement result = null;
                // A manual-verify strategy registered for the agent takes precedence; otherwise
                // the agent's general verify strategy is used. Each has its own error reply when
                // it resolves to null.
                if (this.mServiceProvider.IsRegistered<IManuallyVerifyStrategy>(newDevice.AgentName))
                {
                    IManuallyVerifyStrategy strategy = this.mServiceProvider.GetService<IManuallyVerifyStrategy>(newDevice.AgentName);
                    if (strategy == null)
                    {
                        context.Response(null, string.Format("No manual verification is available for {0}", deviceName));
                        return;
                    }

                    result = strategy.DoManuallyVerify(newDevice, mInstrumentRepository);
                }
                else
                {
                    IVerifyStrategy strategy = this.mServiceProvider.GetService<IVerifyStrategy>(newDevice.AgentName);
                    if (strategy == null)
                    {
                        context.Response(null, string.Format("No verification is available for {0}", deviceName));
                        return;
                    }

                    result = strategy.DoVerify(newDevice, this.mInstrumentRepository);
                }

                // A null result means the strategy could not run at all, which differs from a
                // verification that ran and failed.
                if (result == null)
                {
                    context.Response(null, string.Format("The verification for {0} was unable to execute", deviceName));
                    return;
                }

                var output = new MetaDictionary();
                // Failed takes precedence over Verified. A result that is neither produces an
                // empty dictionary as the reply.
                if (result.Failed)
                {
                    output.Add("VerifyStatus", KnownConstants.DisplayState_Failed);
                    output.Add("VerifyDetails", result.FailedReason);
                    output.Add("VerifyIdentity", string.Empty);
                }
                else if (result.Verified)
                {
                    output.Add("VerifyStatus", KnownConstants.DisplayState_Verified);
                    output.Add("VerifyDetails", result.FailedReason);
                    // For a verified device, the identity is its InstrumentKey; any other element,
                    // such as an interface, reports its VisaName instead.
                    if (result as ModelDevice != null)
                    {
                        var dev = result as ModelDevice;
                        output.Add("VerifyIdentity", dev.InstrumentKey);
                    }
                    else
                    {
                        output.Add("VerifyIdentity", result.VisaName);
                    }
                }

                context.Response(output);
            }
            catch (Exception e)
            {
                var message = string.Format("Error during manual verify of {0}. Message is\n{1}", deviceName, e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Error during manual verify");
            }
        }

        /// <summary>
        /// Gets the manual edit parameters for a specific device
        /// </summary>
        /// <param name="context">
        /// The request context.
        /// </param>
        private void DoGetManualEditParameters(RequestContext context)
        {
            var deviceName = string.Empty;
            try
            {
                if (context == null)
                {
                    return;
                }

                IMetaDictionary information = context.GetMetadata();
                string agentName = information.GetString("AgentName");
                deviceName = information.GetString("DeviceIdentifier");

                if (string.IsNullOrEmpty(agentName) || string.IsNullOrEmpty(deviceName))
                {
                    context.Response(null, "Missing parameters in call");
                    return;
                }

                IManuallyAdd agent = this.mServiceProvider.GetService<IManuallyAdd>(agentName);

                if (agent != null)
                {
                    // Mirrors DoGetManualAddParameters but asks the agent for editable parameters.
                    // A missing agent again yields a reply with neither data nor error.
                    var manualParameters = agent.GetEditableParameters(deviceName, mInstrumentRepository);
                    var result = new MetaDictionary { { "DeviceParameters", manualParameters } };
                    context.Response(result);
                }
                else
                {
                    context.Response(null, null);
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Error generating manual edit parameters for {0}. Message is\n{1}", deviceName, e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to get the current manual edit parameters");
            }
        }

        /// <summary>
        /// Gets the instrument information from the extension mapper.
        /// </summary>
        /// <param name="context">
        /// The request context.
        /// </param>
        private void DoGetInstrumentModelInformation(RequestContext context)
        {
            var modelString = string.Empty;
            try
            {
                if (context == null)
                {
                    return;
                }

                // Model defaults to an empty string, and an empty value is rejected before the
                // instrument information service is consulted.
                modelString = context.GetMetadata().GetString("Model", string.Empty);

                if (string.IsNullOrEmpty(modelString))
                {
                    context.Response(null, "Missing mInstrumentRepository parameter in call");
                    return;
                }

                var agent = mServiceProvider.GetInstrumentInfo();
                if (agent == null)
                {
                    context.Response(null, "Unable to find Instrument Information agent.");
                    return;
                }

                var instrumentInfo = agent.DoGetInstrumentModelInfo(modelString);
                // Null and empty results are treated alike. The message says the information
                // database is unavailable when it has not loaded, and otherwise reports that no
                // entry exists for the model.
                if (instrumentInfo == null || instrumentInfo.Count == 0)
                {
                    var message = string.Format("Found no instrument information for '{0}'", modelString);
                    if (!agent.InstrumentInformationLoaded)
                    {
                        message = "Instrument Information database unavailable.";
                    }

                    context.Response(null, message);
                    return;
                }

                context.Response(instrumentInfo);

            }
            catch (Exception e)
            {
                var message = string.Format("Error generating instrument info for {0}. Message is\n{1}", modelString, e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to get the information for the requested instrument");
            }
        }

        /// <summary>
        /// Checks to see if it is time to check for instrument information updates.
        /// </summary>
        /// <param name="context">
        /// The request context.
        /// </param>
        private void DoIsTimeForInstrumentInfoUpdateCheck(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                var agent = mServiceProvider.GetInstrumentInfo();
                if (agent == null)
                {
                    context.Response(null, "Unable to find Instrument Information agent.");
                    return;
                }

                // The agent alone decides whether an update check is due; the handler only wraps
                // its boolean as IsTimeForCheck.
                var isTime = agent.IsTimeToCheckForUpdates();

                var result = new MetaDictionary() { { "IsTimeForCheck", isTime } };
                context.Response(result);
            }
            catch (Exception e)
            {
                var message = string.Format("Error getting update check time for instrument info. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Error trying to determine if time to check for instrument info updates.");
            }
        }

        /// <summary>
        /// Updates the instrument information if a newer version is available.
        /// </summary>
        /// <param name="context">
        /// The request context.
        /// </param>
        private void DoUpdateInstrumentInfoIfNewerAvailable(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                var agent = mServiceProvider.GetInstrumentInfo();
                if (agent == null)
                {
                    context.Response(null, "Unable to find Instrument Information agent.");
                    return;
                }

                var request = context.GetMetadata();
                var instDbPath = string.Empty;
                var instInfoUrl = string.Empty;
                // Without request metadata, both the database path and the URL are passed to the
                // agent as empty strings.
                if (request != null)
                {
                    instDbPath = request.GetString("DbPath", string.Empty);
                    instInfoUrl = request.GetString("InstInfoUrl", string.Empty);
                }

                // Updated carries the agent's boolean result. Failures during the update end in
                // the catch block instead.
                var updated = agent.UpdateInstrumentInfoIfNewerAvailable(instDbPath, instInfoUrl);
                var response = new MetaDictionary() { { "Updated", updated } };
                context.Response(response);
            }
            catch (Exception e)
            {
                var message = string.Format("Error getting update check time for instrument info. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Error trying to update instrument info.");
            }
        }

        /// <summary>
        /// Gets the outstanding announcements determined by the agents. This is just GetAdvertiseMessages, but renamed for clarity.
        /// </summary>
        /// <param name="context">
        /// The request context.
        /// </param>
        private void DoGetOutstandingMitigations(RequestContext context)
        {
            try
            {
                var result = new MetaList();
                // Every advertiser appends its messages into the same result list, so the reply
                // holds the announcements of all agents in service order.
                foreach (var advertiser in this.mServiceProvider.GetServices<IAdvertiseMessages>())
                {
                    if (advertiser != null)
                    {
                        advertiser.GetAnnouncements(this.mInstrumentRepository).
                            GenerateAdvertisedMessages(result);
                    }
                }

                var response = new MetaDictionary { { "AgentAnnouncements", result } };
                context.Response(response);
            }
            catch (Exception e)
            {
                var message = string.Format("Error generating announcement list. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to get the announcements list");
            }
        }

        /// <summary>
        /// Get a set of interface based representations for use in determining which interfaces are part of an LSA.
        /// </summary>
        /// <param name="context">
        /// The request context for the request.
        /// </param>
        private void DoGetInterfaceDiscoveryInformation(RequestContext context)
        {
            try
            {
                // Applies the same interface filter as the thumb list, but returns only the
                // discovery and polling flags for each interface.
                context.Response(this.DoGetInterfaceDiscoveryInformation(mInstrumentRepository), null);
            }
            catch (Exception e)
            {
                string message = string.Format("Error generating Interface Thumb list. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, message);
                context.Response(null, "Unable to get the current interface thumb set");
            }
        }

        /// <summary>
        /// Gets the interface discovery information of the model
        /// </summary>
        /// <param name="model">The model to query</param>
        /// <returns>Dictionary of interface information</returns>
        private IMetaDictionary DoGetInterfaceDiscoveryInformation(IInstrumentRepository model)
        {
            IEnumerable<ModelElement> elements = mInstrumentRepository.GetInterfaces();
            MetaList interfaceInfo = new MetaList();
            foreach (ModelElement element in elements)
            {
                ModelInterface interfaceElement = element as ModelInterface;
                // Qualifying interfaces need a logical unit and must not belong to the
                // IoAgentRemoteIoServer or IoAgentVxi11Server agents. The entries reuse the
                // InterfaceThumbs key, so callers read this reply the same way as the thumb list.
                if (!string.IsNullOrEmpty(interfaceElement.LogicalUnit) && interfaceElement.AgentName != "IoAgentRemoteIoServer" && interfaceElement.AgentName != "IoAgentVxi11Server")
                {
                    MetaDictionary discoveryInformation = new MetaDictionary();
                    discoveryInformation["PersistentId"] = interfaceElement.PersistentId;
                    discoveryInformation["AutoDiscovery"] = interfaceElement.AutoDiscoverDevices;
                    discoveryInformation["ExplicitUserAutoPollOverride"] = interfaceElement.ExplicitUserAutoPollOverride;
                    discoveryInformation["AutoScan"] = interfaceElement.AutoPollForDevices;
                    interfaceInfo.Add(discoveryInformation);
                }
            }

            MetaDictionary result = new MetaDictionary();
            result["InterfaceThumbs"] = interfaceInfo;

            return result;
        }

        /// <summary>
        /// Register all the API handlers.
        /// </summary>
        /// <param name="repository">The repository to provide the APIs.</param>
        public void Register(IApiRepository repository)
        {
            // Every name maps to exactly one handler, and all handlers share the RequestContext
            // signature. The public helpers DoGetUsedLusInternal and
            // DoGetUsedInterfaceIds_Internal are not registered; they are reached only through
            // their wrapper handlers or by direct calls.
            repository.Register("Ace-MakeAddressesSticky_Method", this.DoMakeAddressesSticky);
            repository.Register("Ace-ChangeAddressesFavoriteSetting", this.DoChangeAddressesFavoriteSetting);
            repository.Register("Ace-GetInstrumentFavoriteSetting", this.DoGetInstrumentFavoriteSetting);
            repository.Register("Ace-GetAdvertisementMessages", this.DoGetOutstandingMitigations);
            repository.Register("ACE-ConfigurationSnapshot", this.Ace_DoGetConfigurationSnapshot);
            repository.Register("ACE-DoGetInstruments", this.Ace_DoGetInstruments);
            repository.Register("Ace-GetUsedLUs", this.DoGetUsedLus);
            repository.Register("Ace-GetUsedInterfaceids", this.DoGetUsedInterfaceIds);
            repository.Register("Ace-GetUsedInterfaceThumbs", this.DoGetUsedInterfaceThumbs);
            repository.Register("Ace-GetUsedInterfaceDiscoveryInformation", this.DoGetInterfaceDiscoveryInformation);
            repository.Register("Ace-GetManuallyAddableDevices", this.DoGetManuallyAddableDevices);
            repository.Register("Ace-GetManuallyEditableDevices", this.DoGetManuallyEditableDevices);
            repository.Register("Ace-GetManualAddParameters", this.DoGetManualAddParameters);
            repository.Register("Ace-GetManualEditParameters", this.DoGetManualEditParameters);
            repository.Register("Ace-AddOrUpdateDeviceManually", this.DoAddOrUpdateDeviceManually);
            repository.Register("Ace-DoRefreshInstrumentManually", this.DoRefreshInstrumentManually);
            repository.Register("Ace-DoRefreshInterfaceManually", this.DoRefreshInterfaceManually);
            repository.Register("Ace-VerifyDeviceManually", this.DoVerifyManually);
            repository.Register("Ace-GetInstrumentModelInformation", this.DoGetInstrumentModelInformation);
            repository.Register("Ace-IsTimeForInstrumentInfoUpdateCheck", this.DoIsTimeForInstrumentInfoUpdateCheck);
            repository.Register("Ace-UpdateInstrumentInfoIfNewerAvailable", this.DoUpdateInstrumentInfoIfNewerAvailable);
            repository.Register("Ace-DeleteInstrument", this.DoDeleteDeviceConnection);
            repository.Register("Ace-GetInstrumentInFavSettings", this.DoGetIsInstrumentInFavoriteSettings);
        }
    }
}
