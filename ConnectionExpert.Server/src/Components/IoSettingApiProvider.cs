/*
 * Serves I/O settings requests. Register maps each request key to a private handler, and each
 * handler reads or updates one settings object and answers through the RequestContext. Settings
 * objects are resolved from the service provider on every call, not held in fields: the VISA, 488
 * and ASRL options, the non-config store and the remote I/O server manual-add helper. A remote I/O
 * server update goes through the discovery engine: the element is built from the request data,
 * verified while the handler waits, and only then handed to discovery. Each handler returns on a
 * null context and turns an exception into a logged error plus a failure response.
 */
namespace ConnectionExpert.Server.Components
{
    using System;

    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;

    using Connectivity.Common;

    /// <summary>
    /// The setting api provider for some staffs. 
    /// Setting information include: remote server, option 488, option visa, option asrl.
    /// Request key:
    /// {
    ///  "Ace-GetRemoteIoServerSettings", 
    ///  "Ace-UpdateRemoteIoServerSettings",
    ///  "Ace-GetVisaOptions", 
    ///  "Ace-UpdateVisaOptions", 
    ///  "Ace-GetKeysight488Options", 
    ///  "Ace-UpdateKeysight488Options",
    ///  "Ace-GetKeysightAsrlOptions", 
    ///  "Ace-UpdateKeysightAsrlOptions"
    /// }
    /// </summary>
    public sealed class IoSettingApiProvider : IApiProvider
    {
        /// <summary>
        /// Service provider.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;

        /// <summary>
        /// Repository instance.
        /// </summary>
        private readonly IInstrumentRepository mRepository;

        /// <summary>
        /// Logger.
        /// </summary>
        private readonly ILogger mLogger;

        /// <summary>
        /// Discovery engine.
        /// </summary>
        private readonly IInstrumentDiscoveryEngine mEngine;

        /// <summary>
        /// Current element type.
        /// </summary>
        private const string RemoteIoServerType = "IoAgentRemoteIoServer";

        /// <summary>
        /// Initializes a new instance of the <see cref="IoSettingApiProvider"/> class.
        /// </summary>
        /// <param name="serviceProvider"> The service provider instance.</param>
        /// <param name="repository">Instrument repository.</param>
        /// <param name="engine">Discovery engine.</param>
        /// <param name="loggerFactory">Logger.</param>
        public IoSettingApiProvider(IServiceProvider serviceProvider, IInstrumentRepository repository, IInstrumentDiscoveryEngine engine, ILoggerFactory loggerFactory)
        {
            // All four dependencies are required, so a null argument fails construction at once
            // instead of surfacing later inside a request handler.
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            if (repository == null)
            {
                throw new ArgumentNullException("repository");
            }

            if (engine == null)
            {
                throw new ArgumentNullException("engine");
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            mServiceProvider = serviceProvider;
            mRepository = repository;
            mEngine = engine;
            // The logger is created once here, typed to this class, and shared by the error path
            // of every handler.
            mLogger = loggerFactory.CreateLogger<IoSettingApiProvider>();
        }

        /// <summary>
        /// Register the api with the provider component. 
        /// Naming Convention used to recognize Non-IO Keyword or IO Keyword: 
        /// All Non-IO keyword should be <Prefix-RestfulAPIVerb-Object>. e.g. Ace-UpdateRemoteIoServerSettings
        /// All IO keyword should be <IOPrefix-IORestfulAPIVerb-Object>. e.g. AceGetVisaOptions
        /// </summary>
        /// <param name="repository">The repository.</param>
        public void Register(IApiRepository repository)
        {
            // Each key string below is what a client must send to reach the matching handler; the
            // version key is the only one without the hyphenated Ace- prefix.
            repository.Register("AceGetDorbelioVersion_Method", this.DoGetDorbelioVersionSettings);

            repository.Register("Ace-GetRemoteIoServerSettings", this.DoGetRemoteIoServerSettings);

            repository.Register("Ace-UpdateRemoteIoServerSettings", this.DoUpdateRemoteIoServerSettings);

            repository.Register("Ace-GetVisaOptions", this.DoGetVisaOptions);

            repository.Register("Ace-UpdateVisaOptions", this.DoUpdateVisaOptions);

            repository.Register("Ace-GetKeysight488Options", this.DoGetKeysight488Options);

            repository.Register("Ace-UpdateKeysight488Options", this.DoUpdateKeysight488Options);

            repository.Register("Ace-GetKeysightAsrlOptions", this.DoGetKeysightAsrlOptions);

            repository.Register("Ace-UpdateKeysightAsrlOptions", this.DoUpdateKeysightAsrlOptions);
        }

        /// <summary>
        /// Processes the incoming AceGetDorbelioVersion_Method request.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext" />.</param>
        private void DoGetDorbelioVersionSettings(RequestContext context)
        {
            // With no context there is nothing to answer through, so the handler returns; this
            // check sits outside the try, unlike in the other handlers.
            if (context == null)
            {
                return;
            }

            try
            {
                var nonconfig = this.mServiceProvider.GetService<INonconfigDataStore>();

                // Reads the CurrentVersion entry from the non-config data and returns it to the
                // client under the Version key.
                string ver = nonconfig.GetNonconfigData().GetDorbelioInfo("CurrentVersion", string.Empty);

                MetaDictionary metaDic = new MetaDictionary();
                metaDic["Version"] = ver;

                context.Response(metaDic);
            }
            catch (Exception e)
            {
                // On failure the exception message is logged, and the client gets a null payload
                // with a fixed error text that leaves out the exception details.
                string logMsg = string.Format("Error get IO Libraries version. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, logMsg);
                context.Response(null, "Unable to get IO Libraries version");
            }
        }

        /// <summary>
        /// Processes the incoming Ace-GetRemoteIoServerSettings request.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext" />.</param>
        private void DoGetRemoteIoServerSettings(RequestContext context)
        {
            try
            {
                // Returning here means the catch block, which also answers through context, is not
                // reached by a null context from this check.
                if (context == null)
                {
                    return;
                }

                // The manual-add helper is looked up by the IoAgentRemoteIoServer name. When none
                // is registered, the client gets a null payload with no error text rather than a
                // failure response.
                var manuallyAdd = this.mServiceProvider.GetService<IManuallyAdd>(RemoteIoServerType);
                if (manuallyAdd != null)
                {
                    // The helper builds the editable parameters from an empty first argument and
                    // the instrument repository, and its result is sent as is.
                    context.Response(manuallyAdd.GetEditableParameters(string.Empty, this.mRepository));
                }
                else
                {
                    context.Response(null);
                }
            }
            catch (Exception e)
            {
                string logMsg = string.Format("Error generating manual add parameters for {0}. Message is\n{1}", RemoteIoServerType, e.Message);
                e.Handle(this.mLogger, logMsg);
                context.Response(null, string.Format("Unable to get the manual add parameters for {0}", RemoteIoServerType));
            }
        }

        /// <summary>
        /// Processes the incoming Ace-UpdateRemoteIoServerSettings request.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext" />.</param>
        private void DoUpdateRemoteIoServerSettings(RequestContext context)
        {
            // Stays false unless verification completes in time, so an element that is not a
            // ModelInterface is reported as a failure even though it was built.
            bool result = false;
            try
            {
                if (context == null)
                {
                    return;
                }

                var metaDictionary = context.GetData<MetaDictionary>();

                // Builds a new element of the remote I/O server type from the client's key/value
                // data, with an empty first argument; a null result means the data did not form an
                // element and is answered as an error.
                ModelElement createdElement = this.mEngine.ConstructElementFromRepresentation(string.Empty, RemoteIoServerType, metaDictionary);

                if (createdElement == null)
                {
                    context.Response(null, string.Format("Unable to create {0}", RemoteIoServerType));
                    return;
                }

                MetaDictionary dictionary = new MetaDictionary();
                // The success payload carries only the created element's VISA name, under the
                // VisaAddress key.
                dictionary["VisaAddress"] = createdElement.VisaName;

                if (createdElement is ModelInterface)
                {
                    // The tracker lets this handler block on the engine's verify. The work item is
                    // tagged for discovery, registered with the tracker by AddTracking and handed
                    // to Verify. The wait then returns a boolean, with the engine's cancellation
                    // token and a limit of 10000 passed in, and that boolean decides the response
                    // below.
                    RequestTracker tracker = new RequestTracker();
                    WorkItem item = new WorkItem(createdElement, WorkItemIntent.Discovery, tracker);
                    item.AddTracking();
                    this.mEngine.Verify(item);
                    try
                    {
                        result = tracker.WaitForTrackedItemsToComplete(this.mEngine.CancellationToken.Token, 10000);
                    }
                    catch (AggregateException exc)
                    {
                        // An AggregateException is logged as a cancelled wait. It and any other
                        // exception from the verify are logged with the element's VISA name and
                        // count as a failed verify, not as a handler error.
                        exc.Handle(this.mLogger, string.Format("WaitForTrackedItemsToComplete was cancelled while processing {0}.", createdElement.VisaName));
                        result = false;
                    }
                    catch (Exception e)
                    {
                        e.Handle(this.mLogger, string.Format("Exception during Verify of {0}", createdElement.VisaName));
                        result = false;
                    }
                    finally
                    {
                        if (tracker != null)
                        {
                            // The tracker is cleared whether the wait succeeded, failed or threw,
                            // so no tracked items are left behind after the handler.
                            tracker.Clear();
                        }
                    }
                }

                if (result)
                {
                    // The client is answered before full discovery starts, so the response does
                    // not wait on Discovery; only an element that passed verification is handed
                    // on.
                    context.Response(dictionary);

                    this.mEngine.Discovery(createdElement);
                }
                else
                {
                    context.Response(null, string.Format("Unable to edit {0}", RemoteIoServerType));
                }
            }
            catch (Exception e)
            {
                string logMsg = string.Format("Error editing {0}. Message is\n{1}", RemoteIoServerType, e.Message);
                e.Handle(this.mLogger, logMsg);
                context.Response(null, string.Format("Unable to edit {0}", RemoteIoServerType));
            }
        }

        /// <summary>
        /// Processes the incoming AceGetVisaOptions request.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext" />.</param>
        private void DoGetVisaOptions(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                IoSettingComponent.VisaOptions visaOptions = this.mServiceProvider.GetService<IoSettingComponent.VisaOptions>();

                object options = null;

                // Legacy clients get the older options shape from GetVisaOptions, and others get
                // the VisaOptionModel; both are sent as an untyped object.
                if (context.UseLegacyFormat)
                {
                    options = visaOptions.GetVisaOptions();
                }
                else
                {
                    options = visaOptions.GetVisaOptionModel();
                }

                context.Response(options);
            }
            catch (Exception e)
            {
                string logMsg = string.Format("Error getting VisaOptions. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, logMsg);
                context.Response(null, "Unable to get VisaOptions");
            }
        }

        /// <summary>
        /// Processes the incoming AceUpdateVisaOptions request.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext" />.</param>
        private void DoUpdateVisaOptions(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                // The request body is read as a VisaOptionModel and passed whole to the VISA
                // options object to apply.
                var model = context.GetData<VisaOptionModel>();

                IoSettingComponent.VisaOptions visaOption = this.mServiceProvider.GetService<IoSettingComponent.VisaOptions>();
                visaOption.UpdateVisaOption(model);

                // After the update, the handler answers with GetVisaOptions, the legacy shape,
                // whatever the client's UseLegacyFormat setting is.
                context.Response(visaOption.GetVisaOptions());
            }
            catch (Exception e)
            {
                string logMsg = string.Format("Error updating VisaOptions. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, logMsg);
                context.Response(null, "Unable to update VisaOptions");
            }
        }
     
        /// <summary>
        /// Processes the incoming AceGetKeysight488Options request.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext" />.</param>
        private void DoGetKeysight488Options(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                IoSettingComponent.Keysight488Options keysight488Options = this.mServiceProvider.GetService<IoSettingComponent.Keysight488Options>();

                object options = null;

                if (context.UseLegacyFormat)
                {
                    options = keysight488Options.GetKeysight488ArgMap();
                }
                else
                {
                    // Called for its effect with the result discarded. The call comes before the
                    // model reads the Keysight488Enabled and WarningMessage properties.
                    keysight488Options.IsKeysight488Enabled();
                    options = new Option488Model() { IsEnabled = keysight488Options.Keysight488Enabled, Message = keysight488Options.WarningMessage };
                }
                
                context.Response(options);
            }
            catch (Exception e)
            {
                string logMsg = string.Format("Error getting Keysight488Options. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, logMsg);
                context.Response(null, "Unable to get Keysight488Options");
            }
        }

        /// <summary>
        /// Processes the incoming AceUpdateKeysight488Options request.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext" />.</param>
        private void DoUpdateKeysight488Options(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                var model = context.GetData<Option488Model>();

                IoSettingComponent.Keysight488Options keysight488Options = this.mServiceProvider.GetService<IoSettingComponent.Keysight488Options>();
                // Only IsEnabled is taken from the model. The message returned by the update is
                // sent as the response message alongside the refreshed argument map, so a
                // successful answer can still carry text.
                string message = keysight488Options.UpdateKeysight488Properties(model.IsEnabled);

                IMetaDictionary keysight488dic = keysight488Options.GetKeysight488ArgMap();

                context.Response(keysight488dic, message);
            }
            catch (Exception e)
            {
                string logMsg = string.Format("Error updating Keysight488Options. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, logMsg);
                context.Response(null, "Unable to update Keysight488Options");
            }
        }

        /// <summary>
        /// Processes the incoming AceGetKeysightAsrlOptions request.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext" />.</param>
        private void DoGetKeysightAsrlOptions(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                IoSettingComponent.KeysightAsrlOptions keysightAsrlOptions = this.mServiceProvider.GetService<IoSettingComponent.KeysightAsrlOptions>();

                // Unlike the VISA and 488 handlers there is no legacy branch: each client gets an
                // OptionAsrlModel built from the current background-process, sticky and warning
                // values.
                context.Response(new OptionAsrlModel() { IsBackgroundProcessEnabled = keysightAsrlOptions.IsBackgroundProcessEnabled, IsSticky = keysightAsrlOptions.IsSticky, Message = keysightAsrlOptions.WarningMessage });
            }
            catch (Exception e)
            {
                string logMsg = string.Format("Error getting AsrlOptions. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, logMsg);
                context.Response(null, "Unable to get AsrlOptions");
            }
        }

        /// <summary>
        /// Processes the incoming AceUpdateKeysighAsrlOptions request.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext" />.</param>
        private void DoUpdateKeysightAsrlOptions(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                var model = context.GetData<OptionAsrlModel>();

                IoSettingComponent.KeysightAsrlOptions keysightAsrlOptions = this.mServiceProvider.GetService<IoSettingComponent.KeysightAsrlOptions>();
                // The whole model is handed to UpdateProperties, and success is answered with a
                // null payload and no message, so the updated values are not echoed back.
                keysightAsrlOptions.UpdateProperties(model);
                context.Response(null);
            }
            catch (Exception e)
            {
                string logMsg = string.Format("Error updating KeysightAsrlOptions. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, logMsg);
                context.Response(null, "Unable to update KeysightAsrlOptions");
            }
        }
    }
}
