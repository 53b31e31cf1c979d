/*
 * Exposes PXI chassis management operations as named request handlers. Register binds each command
 * string to a private handler; each handler reads its input from a RequestContext, resolves the
 * services it needs from mServiceProvider at call time, and replies through context.Response,
 * passing null plus a message on failure. Delete, renumber and asynchronous identify reply early
 * with an OperationSession registered in mSessionRepository, then keep working on the calling
 * thread, updating Status until they set IsFinished. Delete and renumber learn that rediscovery
 * has finished from a one-shot "AcePxiDiscoveryPerformed" notification handler. Each handler
 * catches its own exceptions, logs them and replies with an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Components.PXI.Chassis;
using ConnectionExpert.Server.Components.PXI.TriggerManager;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.PXI.IoAgent
{
    /// <summary>
    /// PXI Api provider to expose many public APIs
    /// </summary>
    public sealed class PxiApiProvider : IApiProvider
    {
        /// <summary>
        /// Created from the factory with the PxiServerComponent category, so entries from this
        /// provider are logged under that component's name rather than under PxiApiProvider.
        /// </summary>
        private readonly ILogger mLogger;
        /// <summary>
        /// Holds the OperationSession objects that the long-running handlers return to the caller
        /// and keep updating after the first response has gone out.
        /// </summary>
        private readonly IOperationSessionRepository mSessionRepository;
        /// <summary>
        /// Services such as ChassisActiveResourceAndTriggerManagers, ChassisDelete,
        /// ChassisRenumber, IngotChassis and INotificationPublisher are looked up from here on
        /// every request instead of being stored in fields.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;

        /// <summary>
        /// Reply text used by DoDeleteChassis when the active resource manager's name does not
        /// begin with one of the two accepted prefixes.
        /// </summary>
        private const string WrongRmError = "This operation cannot be completed because Keysight PXI RM is not the active Resource Manager";
        private const string NoResourceManager = "This operation cannot be completed because active PXI Resource Manager cannot be retrieved";

        /// <summary>
        /// Initializes a new instance of the <see cref="PxiApiProvider"/> class.
        /// </summary>
        /// <param name="serviceProvider">
        /// Service Provider instance
        /// </param>
        /// <param name="sessionRepository">
        /// OperationSessionRepository instance used to store Operation Sessions
        /// </param>
        /// <param name="loggerFactory">
        /// <see cref="ILoggerFactory"/> instance.
        /// </param>
        public PxiApiProvider(IServiceProvider serviceProvider, IOperationSessionRepository sessionRepository, ILoggerFactory loggerFactory)
        {
            // All three dependencies are required; each null check throws before any field is
            // assigned, so a half-initialised provider cannot be created.
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            if (sessionRepository == null)
            {
                throw new ArgumentNullException("sessionRepository");
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            this.mServiceProvider = serviceProvider;
            this.mSessionRepository = sessionRepository;
            // Only the logger produced by the factory is kept; the factory itself is not stored.
            this.mLogger = loggerFactory.CreateLogger<PxiServerComponent>();
        }

        // -------------------API Methods--------------------

        /// <summary>
        /// Read all installed PXI resource managers, used for PXI configuration wizard.
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoGetInstalledPXIResourceManagers(RequestContext context)
        {
            try
            {
                // A null context returns silently, because there would be no channel to send an
                // error reply through.
                if (context == null)
                {
                    return;
                }

                MetaDictionary response = new MetaDictionary();
                var chassisActiveRmAndTm = this.mServiceProvider.GetService<ChassisActiveResourceAndTriggerManagers>();

                // If the managers service cannot be resolved, the reply still carries the key,
                // with an empty list, so the caller always finds "PXIInstalledResourceManagers" in
                // a successful reply.
                if (chassisActiveRmAndTm != null)
                {
                    response["PXIInstalledResourceManagers"] = chassisActiveRmAndTm.InstalledResourceManagers;
                }
                else
                {
                    response["PXIInstalledResourceManagers"] = new List<string>();
                }

                context.Response(response);
            }
            catch (Exception e)
            {
                var errorMessage = $"Error getting installed PXI resource managers from ChassisActiveResourceAndTriggerManagers. Message is\n{e.Message}";
                e.Handle(this.mLogger, errorMessage);
                // The detailed exception text goes only to the log; the caller receives a fixed,
                // generic message.
                context.Response(null, "Unable to get installed PXI resource managers");
            }
        }

        /// <summary>
        /// Read all installed PXI trigger managers, used for PXI configuration wizard.
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoGetInstalledPXITriggerManagers(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                MetaDictionary response = new MetaDictionary();
                var chassisActiveRmAndTm = this.mServiceProvider.GetService<ChassisActiveResourceAndTriggerManagers>();

                // Same pattern as the resource manager query: a missing service produces an empty
                // list under "PXIInstalledGenericTriggerManagers" rather than an error reply.
                if (chassisActiveRmAndTm != null)
                {
                    response["PXIInstalledGenericTriggerManagers"] = chassisActiveRmAndTm.InstalledTriggerManagers;
                }
                else
                {
                    response["PXIInstalledGenericTriggerManagers"] = new List<string>();
                }

                context.Response(response);
            }
            catch (Exception e)
            {
                var errorMessage = $"Error getting installed PXI generic trigger managers from ChassisActiveResourceAndTriggerManagers. Message is\n{e.Message}";
                e.Handle(this.mLogger, errorMessage);
                context.Response(null, "Unable to get installed PXI generic trigger managers");
            }
        }

        /// <summary>
        /// Read current PXI Resource Manager and Trigger Manager setting.
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoGetRmTmSettings(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                MetaDictionary response = new MetaDictionary();
                // The result of GetService is used directly here, with no null check like the one
                // in the two "installed" queries, so a missing service ends up in the catch block
                // and produces the error reply.
                PxiSystemSettingModel setting = this.mServiceProvider.GetService<ChassisActiveResourceAndTriggerManagers>().GetRmTmSettings();
                // The wire format flips the boolean into a mode number: automatic becomes 0 and
                // custom becomes 1. DoSetRmTmSettings reads and writes the same keys with the same
                // encoding.
                response["PXIResourceManagerCustomMode"] = setting.IsRmAuto ? 0 : 1;
                response["PXITriggerManagerCustomMode"] = setting.IsTmAuto ? 0 : 1;
                response["PXIActiveResourceManager"] = setting.ActiveResourceManager;
                response["PXIGenericTriggerManager"] = setting.ActiveTriggerManager;

                context.Response(response);
            }
            catch (Exception e)
            {
                var errorMessage = $"Error getting PXI Resource Manager & Trigger Manager. Message is\n{e.Message}";
                e.Handle(this.mLogger, errorMessage);
                context.Response(null, "Unable to get PXI Resource & Trigger Manager");
            }
        }

        /// <summary>
        /// Save current setting for Resource Manager/Trigger Manager.
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoSetRmTmSettings(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                // Missing metadata keys default to 0 for the modes and to an empty string for the
                // names, so an empty request is read as "both automatic, no manager named".
                int rmCustomMode = context.GetMetadata().GetInt("PXIResourceManagerCustomMode", 0);
                int tmCustomMode = context.GetMetadata().GetInt("PXITriggerManagerCustomMode", 0);
                string activeRm = context.GetMetadata().GetString("PXIActiveResourceManager", string.Empty);
                string activeTm = context.GetMetadata().GetString("PXIGenericTriggerManager", string.Empty);
                // Only 0 means automatic; any other mode value means custom. For example, a
                // request with PXIResourceManagerCustomMode = 2 gives IsRmAuto = false, and the
                // reply then reports that mode as 1, not 2.
                PxiSystemSettingModel setting = new PxiSystemSettingModel { IsRmAuto = rmCustomMode == 0 ? true : false, IsTmAuto = tmCustomMode == 0 ? true : false, ActiveResourceManager = activeRm, ActiveTriggerManager = activeTm };
                var success = this.mServiceProvider.GetService<ChassisActiveResourceAndTriggerManagers>().SetRmTmSetting(setting);

                MetaDictionary response = new MetaDictionary();
                // On success the reply is rebuilt from the setting object rather than echoing the
                // request metadata, so the mode values in the reply are always normalised to 0 or
                // 1.
                if (success)
                {
                    response["PXIResourceManagerCustomMode"] = setting.IsRmAuto ? 0 : 1;
                    response["PXITriggerManagerCustomMode"] = setting.IsTmAuto ? 0 : 1;
                    response["PXIActiveResourceManager"] = setting.ActiveResourceManager;
                    response["PXIGenericTriggerManager"] = setting.ActiveTriggerManager;
                    context.Response(response);
                }
                else
                {
                    context.Response(null, "Unable to set PXI Resource Manager Custom Mode.");
                }
            }
            catch (Exception e)
            {
                var errorMessage = $"Error setting PXI Resource Manager Custom Mode. Message is\n{e.Message}";
                e.Handle(this.mLogger, errorMessage);
                // The caller receives a fixed short message; the exception details are only
                // logged.
                context.Response(null, "PXI Resource Manager Custom Mode");
            }
        }

        /// <summary>
        /// Delete one chassis.
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoDeleteChassis(RequestContext context)
        {
            // Both variables are declared outside the try block so the catch block can still
            // include the chassis number in its log entry. The number stays -1 if the failure
            // happens before the request data is read.
            string message = string.Empty;
            int chassisNumber = -1;
            try
            {
                if (context == null)
                {
                    return;
                }

                var chassisActiveRmAndTm = this.mServiceProvider.GetService<ChassisActiveResourceAndTriggerManagers>();
                // If the managers service cannot be resolved, the method returns without sending
                // any reply.
                if (chassisActiveRmAndTm == null)
                {
                    return;
                }

                bool isDeleteFinished = false;

                // Check if active resource manager is keysight's RM
                string rmName = chassisActiveRmAndTm.GetActiveResourceManager();
                // The prefix test ignores case, so any manager name beginning with either accepted
                // word in any capitalisation passes. Any other name, including an empty one, fills
                // message and skips the deletion.
                if (!rmName.StartsWith("agilent", StringComparison.InvariantCultureIgnoreCase)
                && !rmName.StartsWith("keysight", StringComparison.InvariantCultureIgnoreCase))
                {
                    message = PxiApiProvider.WrongRmError;
                }
                else
                {
                    chassisNumber = context.GetData<RawChassisRequest>().ChassisNumber;
                    var chassisDelete = this.mServiceProvider.GetService<ChassisDelete>();
                    if (chassisDelete == null)
                    {
                        message = "Internal error";
                    }
                    else
                    {
                        // The notification handler is registered before DeleteChassisInstance
                        // runs, so a discovery pass that the deletion starts and that finishes
                        // quickly cannot be missed. The handler unregisters itself, so it fires
                        // only once.
                        var publisher = this.mServiceProvider.GetService<INotificationPublisher>();
                        
                        // Register notification
                        publisher.RegisterPublishAction("AcePxiDiscoveryPerformed", (metadata) =>
                        {
                            // This flag is captured by the lambda and set on whichever thread
                            // publishes the notification. The SpinUntil below polls it from this
                            // request thread.
                            isDeleteFinished = true;
                            publisher.UnregisterPublishAction("AcePxiDiscoveryPerformed");
                        });

                        if (!chassisDelete.DeleteChassisInstance(chassisNumber))
                        {
                            message = string.Format("Error deleting chassis {0}.", chassisNumber);
                        }
                    }
                }

                // An empty message is the success signal; every failure branch above sets a
                // non-empty text instead of replying directly.
                if (!string.IsNullOrEmpty(message))
                {
                    context.Response(null, message);
                }
                else
                {
                    // The session is registered and sent back straight away, so the caller has a
                    // handle to poll while this thread waits for the chassis reload.
                    OperationSession session = new OperationSession { Id = Guid.NewGuid(), Status = "Delete chassis successed." };
                    this.mSessionRepository.Register(session);

                    context.Response(session);

                    session.Status = "Reloading chassis...";

                    // SpinUntil returns true as soon as the notification handler has set the flag,
                    // and false if 10000 ms pass without that happening. The session status
                    // reports which of the two occurred.
                    if (SpinWait.SpinUntil(() => isDeleteFinished, 10000))
                    {
                        session.Status = "Chassis has been reloaded successfully.";
                    }
                    else
                    {
                        session.Status = "Failed to reload chassis in 10 seconds.";
                    }
                    // A short pause before IsFinished is set, leaving the final status visible for
                    // a moment first; DoRenumberOneChassis uses a longer 500 ms pause for the same
                    // step.
                    Thread.Sleep(100); 
                    session.IsFinished = true;
                }
            }
            catch (Exception e)
            {
                var errorMessage = string.Format("Error deleting chassis {0}. Message is\n{1}", chassisNumber, e.Message);
                e.Handle(this.mLogger, errorMessage);
                context.Response(null, "Unable to delete the chassis");
            }
        }

        /// <summary>
        /// Delete a remote PXI chassis.
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoDeleteRemoteChassis(RequestContext context)
        {
            // Follows the same flow as DoDeleteChassis but skips the resource manager check and
            // uses DeleteRemoteChassisInstance.
            string message = string.Empty;
            int chassisNumber = -1;
            try
            {
                if (context == null)
                {
                    return;
                }

                bool isDeleteFinished = false;

                chassisNumber = context.GetData<RawChassisRequest>().ChassisNumber;
                var chassisDelete = this.mServiceProvider.GetService<ChassisDelete>();
                if (chassisDelete == null)
                {
                    message = "Internal error";
                }
                else
                {
                    var publisher = this.mServiceProvider.GetService<INotificationPublisher>();

                    // Register notification
                    publisher.RegisterPublishAction("AcePxiDiscoveryPerformed", (metadata) =>
                    {
                        isDeleteFinished = true;
                        publisher.UnregisterPublishAction("AcePxiDiscoveryPerformed");
                    });

                    if (!chassisDelete.DeleteRemoteChassisInstance(chassisNumber))
                    {
                        message = string.Format("Error deleting remotely-disconnected chassis {0}.", chassisNumber);
                    }
                } 

                if (!string.IsNullOrEmpty(message))
                {
                    context.Response(null, message);
                }
                else
                {
                    OperationSession session = new OperationSession { Id = Guid.NewGuid(), Status = "Deleting remotely-disconnected chassis successed." };
                    this.mSessionRepository.Register(session);

                    context.Response(session);

                    session.Status = "Reloading chassis...";

                    // The return value of SpinUntil is ignored here. The wait only gives
                    // rediscovery up to 60000 ms to run, and the result is decided afterwards by
                    // checking whether the chassis is still present.
                    SpinWait.SpinUntil(() => isDeleteFinished, 60000); // Timeout of 60 seconds
                    // The outcome is decided by the instrument repository: if the chassis number
                    // is still listed after the wait, the session reports failure even if the
                    // notification did arrive.
                    if (ChassisExists(chassisNumber))
                    {
                        session.Status = "Failed to deleted this chassis in 60 seconds.";    
                    }
                    else
                    {
                        session.Status = "Chassis has been reloaded successfully.";
                    }

                    Thread.Sleep(100);
                    session.IsFinished = true;
                }
                
            }
            catch (Exception e)
            {
                var errorMessage = string.Format("Error deleting remotely-disconnected chassis {0}. Message is\n{1}", chassisNumber, e.Message);
                e.Handle(this.mLogger, errorMessage);
                context.Response(null, "Unable to delete the chassis");
            }
        }

        /// <summary>
        /// Verify Chassis Deleted
        /// </summary>
        private void VerifyChassisDeleted(int chassisNumber)
        {
            // Polls ChassisExists until the chassis number is gone or 60000 ms have passed. The
            // SpinUntil result is discarded, so the caller cannot tell which of the two ended the
            // wait.
            SpinWait.SpinUntil(() => !ChassisExists(chassisNumber), 60000); // Timeout of 60 seconds
        }

        /// <summary>
        /// Check if chassis number exists.
        /// </summary>
        /// <param name="chassisNumber">
        /// Chassis Number
        /// </param>
        private bool ChassisExists(int chassisNumber)
        {
            // Each repository entry is cast with as, so an entry that is not a ModelChassis
            // becomes null in the sequence rather than throwing at this point.
            var chassisList = this.mServiceProvider.GetInstrumentRepository().GetChassis().Select((x) => x as ModelChassis);
            // The sequence is built lazily, so Count and Any each enumerate the repository's
            // chassis again. The result is true only when at least one listed chassis has the
            // requested number.
            return chassisList.Count() > 0 && chassisList.Any((x) => x.ChassisNumber == chassisNumber);
        }

        /// <summary>
        /// Get trigger information for one chassis.
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoGetTriggerInformation(RequestContext context)
        {
            try
            {
                // Unlike the other handlers there is no null check on context before it is used. A
                // null or negative chassis number is rejected with a reply instead of reaching the
                // trigger manager.
                RawChassisRequest requestData = context.GetData<RawChassisRequest>();
                if (requestData == null || requestData.ChassisNumber < 0)
                {
                    context.Response(null, "Request is not valid.");
                    return;
                }

                // Get trigger information.
                List<TriggerBus> triggerBusses = new List<TriggerBus>();
                // LoadTriggerInformation fills the empty triggerBusses list and reports through
                // isStar whether routing is supported. Its return value is an error code that is
                // turned into text for the reply.
                var triggerResult = this.mServiceProvider.GetService<PXITriggerManagerWrapper>().LoadTriggerInformation(requestData.ChassisNumber, triggerBusses, out bool isStar);

                RawChassisRounteModel response = new RawChassisRounteModel();
                response.ChassisNumber = requestData.ChassisNumber;

                // Each trigger bus is converted to its raw form and added as one segment of the
                // reply. The error text is still sent when the load reports a failure, so the
                // caller reads the result from Message rather than from an error reply.
                triggerBusses.ToRawModel().ForEach(x => response.AddSegment(x));
                response.IsRoutingSupported = isStar;
                response.Message = Utility.ErrorCodeToString(triggerResult);
                context.Response(response);
            }
            catch (Exception e)
            {
                var errorMessage = string.Format("Error getting trigger information. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, errorMessage);
                context.Response(null, "Error getting trigger information.");
            }
        }

        /// <summary>
        /// Update trigger information for one chassis.
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoUpdateTriggerInformation(RequestContext context)
        {
            try
            {
                // The request arrives in the same RawChassisRounteModel shape that
                // DoGetTriggerInformation returns, so a client can edit a fetched model and send
                // it back.
                RawChassisRounteModel requestData = context.GetData<RawChassisRounteModel>();
                if (requestData == null || requestData.ChassisNumber < 0)
                {
                    context.Response(null, "Request is not valid.");
                    return;
                }

                // update trigger information
                var triggerBusses = requestData.Decode();
                // The decoded busses are passed to SaveTriggerInformation and then reused to build
                // the reply, so the reply reflects the busses after the save call has seen them.
                var triggerResult = this.mServiceProvider.GetService<PXITriggerManagerWrapper>().SaveTriggerInformation(requestData.ChassisNumber, triggerBusses, out bool isStar);

                // get latest information for update UI
                RawChassisRounteModel response = new RawChassisRounteModel
                {
                    ChassisNumber = requestData.ChassisNumber
                };

                triggerBusses.ToRawModel().ForEach(x => response.AddSegment(x));
                response.IsRoutingSupported = isStar;
                // Save failures are reported as text in Message alongside the returned segments,
                // not as a null error reply.
                response.Message = Utility.ErrorCodeToString(triggerResult);

                context.Response(response);
            }
            catch (Exception e)
            {
                var errorMessage = string.Format("Error updating trigger information. Message is\n{0}", e.Message);
                e.Handle(this.mLogger, errorMessage);
                context.Response(null, "Error updating trigger information.");
            }
        }

        /// <summary>
        /// Renumber one PXI chassis.
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoRenumberOneChassis(RequestContext context)
        {
            string message = string.Empty;
            try
            {
                if (context == null)
                {
                    return;
                }

                var data = context.GetData<RawChassisRenumberModel>();

                // Set by the notification handler once rediscovery has run. It is polled below for
                // up to 60 seconds after the renumber succeeds.
                bool isRediscoverFinished = false;

                // Register notification for rediscovery  
                var publisher = this.mServiceProvider.GetService<INotificationPublisher>();
                // The handler is registered before ChassisRenumber is resolved or run, so it is
                // already in place on the early "Internal error" return and on renumber failures
                // as well as on success.
                publisher.RegisterPublishAction("AcePxiDiscoveryPerformed", (metadata) =>
                {
                    isRediscoverFinished = true;
                    publisher.UnregisterPublishAction("AcePxiDiscoveryPerformed");
                });

                var chassisRenumber = this.mServiceProvider.GetService<ChassisRenumber>();
                if (chassisRenumber == null)
                {
                    message = "Internal error";
                    context.Response(null, message);
                    return;
                }
                else
                {
                    // RenumberChassis reports failure as a message string; an empty or null return
                    // means the renumbering succeeded.
                    message = chassisRenumber.RenumberChassis(data.NumberMappings);
                }
                
                if (!string.IsNullOrEmpty(message))
                {
                    // The mappings are flattened into the log entry as "old: new" pairs joined by
                    // commas. For example, the mappings 1→3 and 2→4 are logged as "1: 3,2: 4".
                    string chassisIds = string.Join(",", data.NumberMappings.Select(x => $"{x.Key}: {x.Value}"));
                    this.mLogger.LogDebug($"Get error '{message}' when renumber chassis {chassisIds}");
                    context.Response(null, message);
                }
                else
                {
                    OperationSession session = new OperationSession { Id = Guid.NewGuid(), Status = "Renumbering successed." };
                    this.mSessionRepository.Register(session);

                    context.Response(session);

                    session.Status = "Reloading chassis...";

                    // Waits up to 60000 ms for the rediscovery notification. SpinUntil returns
                    // false on timeout, which selects the failure status.
                    if (SpinWait.SpinUntil(() => isRediscoverFinished, 60000))
                    {
                        session.Status = "Chassis has been reloaded successfully.";
                    }
                    else
                    {
                        session.Status = "Failed to reload chassis in 60 seconds.";
                    }
                    Thread.Sleep(500);  // Add delay to make sure the session is queried by UI
                    session.IsFinished = true;
                }
            }
            catch (Exception e)
            {
                // The log entry carries only a fixed text plus what Handle adds from the
                // exception; the caller receives a different fixed message.
                e.Handle(this.mLogger, "Error renumbering chassis.");
                context.Response(null, "Unable to renumber the chassis");
            }
        }

        /// <summary>
        /// Get all chassises, used for PXI configuration wizard.
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void GetAllChassis(RequestContext context)
        {
            // This handler throws on a null context instead of returning silently, and it has no
            // catch block, so any failure propagates to whoever dispatched the request.
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // The repository's chassis collection is sent back as it is, with no conversion to a
            // raw model.
            var allChassis = this.mServiceProvider.GetInstrumentRepository().GetChassis();
            context.Response(allChassis);
        }

        /// <summary>
        /// Update Ingot Chassis FPGA State
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoUpdateFpgaState(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                // GetString is called without a default, so the chassis id is passed on exactly as
                // the metadata supplies it.
                string chassisId = context.GetMetadata().GetString("PxiChassisID");

                int result = this.mServiceProvider.GetService<IngotChassis>().UpdateIngotChassisFPGA(chassisId);
                var response = new MetaDictionary();
                // A result code of 0 means success. The reply then always reports the FPGA state
                // as true; any other code produces an error reply that names the chassis id.
                if (result == 0)
                {
                    response["PxiFpgaChassisState"] = true;
                    context.Response(response);

                    this.mLogger.LogInformation("Update Ingot chassis FPGA state. Chassis ID: " + chassisId + " successfully.");
                }
                else
                {
                    string message = "Unable to update Ingot chassis FPGA state. Chassis ID: " + chassisId;
                    context.Response(null, message);

                    this.mLogger.LogInformation(message);
                }
            }
            catch (Exception e)
            {
                var errorMessage = string.Format("Exception raised when updating Ingot chassis FPGA state. Exception message: {0}\n", e.Message);
                e.Handle(this.mLogger, errorMessage);
                context.Response(null, "Error updating Ingot chassis FPGA state");
            }
        }

        /// <summary>
        /// Get Ingot Chassis FPGA State
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoGetFpgaState(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                string chassisId = context.GetMetadata().GetString("PxiChassisID");

                bool isFpgaWriteable = false;

                // The writeable flag is filled through an out parameter, but it is sent back only
                // when the call returns 0. Otherwise the caller gets an error reply and the flag's
                // value is not used.
                int result = this.mServiceProvider.GetService<IngotChassis>().GetIngotChassisFPGAState(chassisId, out isFpgaWriteable);
                var response = new MetaDictionary();
                if (result == 0)
                {
                    response["PxiFpgaChassisState"] = isFpgaWriteable;
                    context.Response(response);

                    this.mLogger.LogInformation("Get Ingot chassis FPGA state. Chassis ID: " + chassisId + " successfully.");
                }
                else
                {
                    string message = "Unable to get Ingot chassis FPGA state. Chassis ID: " + chassisId;
                    context.Response(null, message);

                    this.mLogger.LogInformation(message);
                }
            }
            catch (Exception e)
            {
                var errorMessage = string.Format("Exception raised when getting Ingot chassis FPGA state. Exception message: {0}.\n", e.Message);
                e.Handle(this.mLogger, errorMessage);
                context.Response(null, "Error getting Ingot chassis FPGA state");
            }
        }

        /// <summary>
        /// Identifies the ingot chassis
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoIdentifyIngotChassis(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                string chassisId = context.GetMetadata().GetString("PxiChassisID");

                // Identification runs synchronously on the request thread, and the reply is sent
                // only after it returns. DoIdentifyIngotChassisAsync is the variant that replies
                // before identification finishes.
                int result = this.mServiceProvider.GetService<IngotChassis>().IdentifyIngotChassis(chassisId);
                var response = new MetaDictionary();
                if (result == 0)
                {
                    this.mLogger.LogInformation("DoIdentifyIngotChassis(): successful. Chassis ID: " + chassisId);
                    // A successful reply carries an empty MetaDictionary; there is no payload
                    // beyond the fact that no error was reported.
                    context.Response(response);
                }
                else
                {
                    this.mLogger.LogError("DoIdentifyIngotChassis(): failed. Chassis ID: " + chassisId);
                    context.Response(null, "Unable to identify Ingot chassis. Chassis ID: " + chassisId);
                }
            }
            catch (Exception e)
            {
                var errorMessage = string.Format("Exception raised when identifying Ingot chassis. Exception message: {0}.\n", e.Message);
                e.Handle(this.mLogger, errorMessage);
                context.Response(null, "Error identifying Ingot chassis");
            }
        }


        /// <summary>
        /// Identifies the ingot chassis Asynchronous
        /// </summary>
        /// <param name="context">
        /// Context Object used for transmitting Responses and Requests to the server.
        /// </param>
        private void DoIdentifyIngotChassisAsync(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                string chassisId = context.GetMetadata().GetString("PxiChassisID");
                var chassisSvr = this.mServiceProvider.GetService<IngotChassis>();
                // -1 is the starting value, so if the background call throws or has not finished
                // when the wait ends, the final status is "Failed".
                int resultCode = -1;
                bool identifyCompleted = false;

                // The empty id is rejected before any task or session is created, so no session is
                // registered for an invalid request.
                if (string.IsNullOrEmpty(chassisId))
                {
                    context.Response(null, "Missing chassis id.");
                    return;
                }

                // The identify call runs on a separate task while this thread replies with a
                // session and polls for completion. The finally block sets the completion flag
                // even when the call throws.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        resultCode = chassisSvr.IdentifyIngotChassis(chassisId);
                    }
                    finally
                    {
                        identifyCompleted = true;
                    }
                });

                var session = new OperationSession();
                session.Status = "Identifying...";
                this.mSessionRepository.Register(session);
                context.Response(session);
                // The loop polls every 100 ms for at most 60000 ms, giving at most 600 checks.
                // When it exits on timeout, resultCode may still be -1.
                for (int waited = 0; waited < 60000; waited += 100)
                {
                    if (identifyCompleted)
                    {
                        break;
                    }
                    else
                    {
                        session.Status = "Identifying...";
                        Thread.Sleep(100);
                    }
                }

                // Only a result code of 0 reports "Success". A timeout, an exception inside the
                // task or any non-zero code reports "Failed".
                session.Status = (resultCode == 0) ? "Success" : "Failed";
                session.IsFinished = true;
            }
            catch (Exception e)
            {
                var errorMessage = string.Format("Exception raised when identifying Ingot chassis. Exception message: {0}.\n", e.Message);
                e.Handle(this.mLogger, errorMessage);
                context.Response(null, "Error identifying Ingot chassis");
            }
        }

        /// <summary>
        /// Register a list of actions to the repository
        /// </summary>
        /// <param name="repository">
        /// The repository
        /// </param>
        public void Register(IApiRepository repository)
        {
            // chassis management
            repository.Register("Ace-GetInstalledPXIResourceManagers", DoGetInstalledPXIResourceManagers);
            // Clients must send exactly these command strings, whose spelling varies: some have an
            // "Ace-" prefix and others "Ace" with no hyphen. Renaming one here changes the wire
            // protocol.
            repository.Register("Ace-GetInstalledPXITriggerManagers", DoGetInstalledPXITriggerManagers);
            repository.Register("Ace-GetTriggerInformation", DoGetTriggerInformation);
            repository.Register("Ace-UpdateTriggerInformation", DoUpdateTriggerInformation);
            repository.Register("Ace-RenumberChassis", DoRenumberOneChassis);
            repository.Register("Ace-DeleteChassis", DoDeleteChassis);
            repository.Register("Ace-DeleteRemoteChassis", DoDeleteRemoteChassis);
            repository.Register("Ace-GetAllChassis", GetAllChassis);
            repository.Register("AceGetRmTmSetting", DoGetRmTmSettings);
            repository.Register("AceSetRmTmSetting", DoSetRmTmSettings);

            // ingot chassis
            repository.Register("AceGetFpgaState", DoGetFpgaState);
            // The FPGA state handlers and the two identify handlers act through the IngotChassis
            // service and look up the target by the "PxiChassisID" metadata value.
            repository.Register("AceUpdateFpgaState", DoUpdateFpgaState);

            repository.Register("AceDoIdentifyChassis", DoIdentifyIngotChassis);
            // The synchronous and asynchronous identify commands both lead to
            // IdentifyIngotChassis; they differ only in whether the caller gets an immediate
            // result or a session to poll.
            repository.Register("AceDoIdentifyChassisAsync", DoIdentifyIngotChassisAsync);
        }
    }
}
