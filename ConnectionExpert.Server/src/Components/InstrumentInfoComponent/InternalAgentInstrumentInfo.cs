/*
 * Supplies instrument model information and instrument mitigations. InternalAgentInstrumentInfo
 * wraps an InstrumentInfo that is created lazily: each public member calls Initialize while the
 * wrapped object is null, and Dispose sets it back to null so the next call rebuilds it.
 * InternalAgentMitigationAdapter obtains that agent from the service provider and reads its
 * mitigation definitions. For the GPIB auto-poll definition it attaches a message record to
 * matching devices, later collects those records from an interface's child devices, and publishes
 * them or a revoke message through the notification publisher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Framework.Internal;
using ConnectionExpert.DataContracts;
using System.Data.SQLite;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.InstrumentInfoComponent
{
    public class InternalAgentInstrumentInfo : IInternalAgent, IDisposable, IInstrumentInfoService
    {

        /// <summary>
        /// Null until the first public call, and again after Dispose; every public member rebuilds
        /// it through Initialize when it is null.
        /// </summary>
        private InstrumentInfo _instrumentInfo;
        private readonly ILogger mLogger;
        private readonly ILoggerFactory mLoggerFactory;
        private readonly IConfiguration mConfiguration;

        /// <summary>
        /// Only stores its dependencies; the InstrumentInfo is not built until first use, so
        /// construction does no database or network work.
        /// </summary>
        public InternalAgentInstrumentInfo(IConfiguration configuration,
                                            ILoggerFactory loggerFactory)
        {
            if(configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }
            if(loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            mLoggerFactory = loggerFactory;
            mLogger = loggerFactory.CreateLogger<InternalAgentInstrumentInfo>();
            mConfiguration = configuration;
        }

        #region Public member(s)
        /// <summary>
        /// May return null for an unknown model, which GetInstrumentDescriptor checks for.
        /// </summary>
        public IMetaDictionary DoGetInstrumentModelInfo(string model)
        {
            if (_instrumentInfo == null) { Initialize(); }
            return _instrumentInfo.DoGetInstrumentInfoForModel(model);
        }

        public Boolean InstrumentInformationLoaded
        {
            get
            {
                if (_instrumentInfo == null) { Initialize(); }
                return _instrumentInfo.InstrumentInformationLoaded;
            }
        }

        public Boolean IsTimeToCheckForUpdates()
        {
            if (_instrumentInfo == null) { Initialize(); }
            return _instrumentInfo.IsTimeToCheckForUpdates();
        }


        public Boolean UpdateInstrumentInfoIfNewerAvailable(String dbPath, String infoUrl)
        {
            if (_instrumentInfo == null) { Initialize(); }
            return _instrumentInfo.UpdateInstrumentInfoIfNewerAvailable(dbPath, infoUrl);
        }

        public MitigationDefinition[] GetMitigations()
        {
            if (_instrumentInfo == null) { Initialize(); }
            return _instrumentInfo.GetMitigations();
        }

        #endregion

        #region IInternalAgent implementation
        /// <summary>
        /// Also serves as a reset: an existing InstrumentInfo has its access torn down before it is
        /// disposed, then a fresh one replaces it.
        /// </summary>
        public void Initialize()
        {
            if (_instrumentInfo != null)
            {
                _instrumentInfo.TeardownInstrumentInfoAccess();
                _instrumentInfo.Dispose();
            }
            _instrumentInfo = new InstrumentInfo(mConfiguration, mLoggerFactory);
            // A non-empty return is an error text that is only logged; the new object is kept and
            // used even when access setup failed.
            String errMsg = _instrumentInfo.InitializeInstrumentInfoAccess(String.Empty);
            if (!String.IsNullOrEmpty(errMsg))
            {
                mLogger.LogError(errMsg);
            }

            //If it's time to check for newer card/module info then do the check
            if (IsTimeToCheckForUpdates())
            {
                // Empty path and URL are passed through unchanged to InstrumentInfo.
                UpdateInstrumentInfoIfNewerAvailable(String.Empty, String.Empty);
            }
        }

        /// <summary>
        /// No background work; all loading happens in Initialize.
        /// </summary>
        public void StartBackgroundProcessing(CancellationToken token)
        {
         
        }

        #endregion
        #region IDisposable implementation
        /// <summary>
        /// Tears down and disposes in the same order as Initialize, then clears the field so a
        /// second Dispose does nothing and a later call recreates the object.
        /// </summary>
        public void Dispose()
        {
            if (_instrumentInfo != null)
            {
                _instrumentInfo.TeardownInstrumentInfoAccess();
                _instrumentInfo.Dispose();

                _instrumentInfo = null;
            }
        }
        #endregion

        /// <summary>
        /// A null or empty model returns null before any lazy initialization takes place.
        /// </summary>
        public InstrumentDescriptor GetInstrumentDescriptor(string model)
        {
            if(string.IsNullOrEmpty(model))
            {
                return null;
            }

            IMetaDictionary metaData = this.DoGetInstrumentModelInfo(model);
            if(metaData == null)
            {
                return null;
            }

            return metaData.ConvertTo<InstrumentDescriptor>();
        }
    }


    //---------------------- MITIGATION connections
    public class InternalAgentMitigationAdapter : IInternalAgent, IDisposable, IMitigationAdapter
    {
        private INotificationPublisher mPublisher;
        private IInstrumentRepository mRepository;
        private InternalAgentInstrumentInfo mInstInfo;
        private readonly ILogger mLogger;

        /// <summary>
        /// The instrument info agent comes from the service provider; ApplyMitigations does nothing
        /// if it or either other dependency is null.
        /// </summary>
        public InternalAgentMitigationAdapter(IServiceProvider serviceProvider, INotificationPublisher publisher, IInstrumentRepository model, ILoggerFactory loggerFactory)
        {
            mPublisher = publisher;
            mRepository = model;
            mInstInfo = serviceProvider.GetInstrumentInfo();
            mLogger = loggerFactory.CreateLogger<InternalAgentMitigationAdapter>();
        }

        //apply any mitigations that are required
        public void ApplyMitigations(ModelDevice device)
        {
            // With any dependency missing, no mitigation is applied and no error is raised.
            if (mRepository == null || mInstInfo == null || mPublisher == null) return;

            // Only the definition with Id "GpibAutoPollDisable", compared case-insensitively, is
            // acted on; other definitions are ignored.
            foreach (MitigationDefinition mitigation in mInstInfo.GetMitigations())
            {
                if (mitigation.Id.Equals("GpibAutoPollDisable", StringComparison.CurrentCultureIgnoreCase))
                {
                    ApplyGpibAutoPollDisableMitigation(device, mitigation);
                }
            }

        }

        /// <summary>
        /// Only the GPIB auto-scan name is recognised; any other name returns false. It returns
        /// true when at least one child device of the interface carries the mitigation message.
        /// </summary>
        public Boolean IsMitigationRequired(ModelInterface intfc, String mitigationName)
        {
            Boolean required = false;
            if ("Mitigation_GpibAutoScanDisabled_Id".Equals(mitigationName, StringComparison.CurrentCultureIgnoreCase))
            {
                required = IsGpibAutoPollDisableMitigationRequired(intfc);
            }
            return required;
        }

        /// <summary>
        /// Names other than the GPIB auto-scan one publish nothing.
        /// </summary>
        public void SendMitigationMessages(ModelInterface intfc, String mitigationName)
        {
            if ("Mitigation_GpibAutoScanDisabled_Id".Equals(mitigationName, StringComparison.CurrentCultureIgnoreCase))
            {
                SendGpibAutoPollDisableMessages(intfc, mitigationName);
            }
        }

        /// <summary>
        /// Names other than the GPIB auto-scan one publish nothing.
        /// </summary>
        public void SendMitigationRevokeMessage(ModelInterface intfc, String mitigationName)
        {
            if ("Mitigation_GpibAutoScanDisabled_Id".Equals(mitigationName, StringComparison.CurrentCultureIgnoreCase))
            {
                SendGpibAutoPollDisableRevokeMessage(intfc, mitigationName);
            }
        }


        #region IDisposable implementation
        /// <summary>
        /// Holds no resources of its own, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {

        }
        #endregion

        #region IInternalAgent implementation
        /// <summary>
        /// No setup beyond the constructor.
        /// </summary>
        public void Initialize()
        {
            
        }

        public void StartBackgroundProcessing(CancellationToken token)
        {
        }
        #endregion

        //Support for GPIB card auto poll (mitigation only for specific scopes that do not function in auto mode on specific GPIB cards)

        private void ApplyGpibAutoPollDisableMitigation(ModelDevice device, MitigationDefinition mitigationDef)
        {
            // Every condition must hold: the device has no such message yet (preventing
            // duplicates), is neither failed nor deleted, belongs to one of these agents, and its
            // model number equals the first parameter value. For example, parameters [("Model",
            // "ab12")] match a device with ModelNumber "AB12".
            string[] gpibAgents = { "IoAgentGpibPci", "IoAgentGpibUsb" };
            //Check if this mitigation applies to this resource....
            //   Agent must be a GPIB agent AND 'device.ModelNumber' must be equal to the first mitigation parameter
            if ((device.MitigationMessages.FindMessagesByName("Mitigation_GpibAutoScanDisabled_Id").Count == 0)
                && (!device.Failed && !device.Deleted)
                && (gpibAgents.Contains<string>(device.AgentName))
                && (mitigationDef.Parameters.Count() > 0) //just a safety check, but should NEVER happen that there are NO parms!!
                && (mitigationDef.Parameters[0].Value.Equals(device.ModelNumber, StringComparison.CurrentCultureIgnoreCase)))
            {
                //add the message only if the connection doesn't already have the mitigation already
                ModelInterface intfc = mRepository.FindById(device.ParentId) as ModelInterface;
                // The parameter order is model number, then the parent interface's VISA name.
                MessageRecord mitigationMsg = new MessageRecord("Mitigation_GpibAutoScanDisabled_Id", "Mitigation_GpibAutoScanDisabled_Format");
                mitigationMsg.Parameters.Add(device.ModelNumber);  //model  (required - defined by a message parm)
                mitigationMsg.Parameters.Add(intfc.VisaName);      //interface name (added by GUI)
                device.MitigationMessages.AddMitigation(mitigationMsg);
                // Logs the model number of each device that receives the message.
                mLogger.LogInformation(String.Format("Need mitigation for {0}", device.ModelNumber));
            }
        }

        /// <summary>
        /// Collects the messages from the interface's child devices; a non-empty result means the
        /// mitigation is required.
        /// </summary>
        private Boolean IsGpibAutoPollDisableMitigationRequired(ModelInterface intfc)
        {
            List<MessageRecord> messages = GetGpibAutoPollDisableMitigationMessages(intfc);
            return (messages != null && messages.Count > 0);
        }

        private void SendGpibAutoPollDisableMessages(ModelInterface intfc, String mitigationId)
        {
            if (mPublisher == null || intfc == null || String.IsNullOrEmpty(mitigationId)) return;

            // MessageId is compared with ordinary equality, so a name that passed the caller's
            // case-insensitive check with different casing selects no messages.
            List<MessageRecord> messages = GetGpibAutoPollDisableMitigationMessages(intfc).Where(m => m.MessageId == mitigationId).ToList();
            if (messages != null && messages.Count > 0)
            {
                foreach (MessageRecord msg in messages)
                {
                    mPublisher.PublishServerMessage(msg);
                }
            }
        }

        private void SendGpibAutoPollDisableRevokeMessage(ModelInterface intfc, String mitigationId)
        {
            if (intfc == null || mPublisher == null || string.IsNullOrEmpty(mitigationId)) return;
            // The revoke message uses the enabled id and carries only the interface VISA name,
            // with no model number.
            MessageRecord revokeMitigationMsg = new MessageRecord("Mitigation_GpibAutoScanEnabled_Id", "Mitigation_GpibAutoScanEnabled_Format");
            revokeMitigationMsg.AddParameter(intfc.VisaName);      //interface name (added by GUI)
            mPublisher.PublishServerMessage(revokeMitigationMsg);
        }


        //service methods

        private List<MessageRecord> GetGpibAutoPollDisableMitigationMessages(ModelInterface intfc)
        {
            // Returns an empty list, never null, when the repository, publisher or interface is
            // missing.
            List<MessageRecord> mitigations = new List<MessageRecord>();
            if (mRepository == null || mPublisher == null || intfc == null) return mitigations;

            // Devices are the interface's children in the repository.
            IEnumerable<ModelElement> devicesWithMitigations = mRepository.GetChildren(intfc);
            if (devicesWithMitigations != null)
            {
                foreach (ModelElement device in devicesWithMitigations)
                {
                    // The stored message objects are edited in place, not copied.
                    List<MessageRecord> mitigationMessages = device.MitigationMessages.FindMessagesByName("Mitigation_GpibAutoScanDisabled_Id");
                    ModelDevice modelDevice = device as ModelDevice;
                    if (mitigationMessages != null)
                    {
                        foreach (MessageRecord mitigationMessage in mitigationMessages)
                        {
                            //insure parameters are (model number, visaName)
                            mitigationMessage.Parameters.Clear();
                            // Parameters are cleared and rebuilt as model number then VISA name,
                            // so the published text reflects the device's and interface's current
                            // values.
                            mitigationMessage.AddParameter(modelDevice.ModelNumber);    //model
                            mitigationMessage.AddParameter(intfc.VisaName);             //interface name (added by GUI)
                            mitigations.Add(mitigationMessage);
                        }
                    }

                }
            }
            // The list may hold several records per device if a device carries more than one
            // matching message.
            return mitigations;
        }
    }
}
