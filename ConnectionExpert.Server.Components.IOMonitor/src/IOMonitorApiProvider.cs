/*
 * Serves the "IOM-GetInstruments" request with one timestamped snapshot that lists interfaces
 * first and then instruments, each entry carrying VISA and SICL addresses. Local interfaces come
 * straight from the instrument repository. Remote interfaces are first collected by agent name and
 * then resolved to a LAN name through the matching IIoAgent. Instruments come from the raw
 * instrument repository and are converted against the interface list, so mInterfacesModels must be
 * filled before the instruments are gathered. Any exception along the way becomes an error
 * response and does not escape the handler.
 */
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ConnectionExpert.Server.Components.IOMonitor
{
    internal class IOMonitorApiProvider : IApiProvider
    {
        private readonly IServiceProvider mServiceProvider;
        private readonly IInstrumentRepository mInstrumentRepository;
        private readonly IRawInstrumentRepository mRawInstrumentRepository;
        private readonly ILogger mLogger;
        /// <summary>
        /// Holds the interface models of the current request; IOM_GetInstruments reads it to build
        /// SICL addresses for remote GPIB instruments, and every request overwrites it.
        /// </summary>
        private IList<RawIOMInstrumentModel> mInterfacesModels;
        private IList<RawIOMInstrumentModel> mInstrumentsModels;
        public IOMonitorApiProvider(IServiceProvider serviceProvider, IInstrumentRepository instrumentRepository, IRawInstrumentRepository rawInstrumentRepository, ILoggerFactory loggerFactory)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            if (instrumentRepository == null)
            {
                throw new ArgumentNullException(nameof(instrumentRepository));
            }

            if (rawInstrumentRepository == null)
            {
                throw new ArgumentNullException(nameof(rawInstrumentRepository));
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            mServiceProvider = serviceProvider;
            mInstrumentRepository = instrumentRepository;
            mRawInstrumentRepository = rawInstrumentRepository;
            mLogger = loggerFactory.CreateLogger<IOMonitorApiProvider>();
            mLogger.LogInformation($"{nameof(IOMonitorApiProvider)} is created.");
        }

        /// <summary>
        /// Nothing can reach the handler until IOMonitorComponent.Configure calls this to bind the
        /// request name to it.
        /// </summary>
        public void Register(IApiRepository repository)
        {
            mLogger.LogInformation($"{nameof(IOM_DoGetInstruments)} is registered.");
            repository.Register("IOM-GetInstruments", IOM_DoGetInstruments);            
        }        

        private void IOM_DoGetInstruments(RequestContext context)
        {
            try
            {
                List<RawIOMInstrumentModel> result = new List<RawIOMInstrumentModel>();
                // This must run before the next line, because IOM_GetInstruments reads
                // mInterfacesModels while converting instruments.
                mInterfacesModels = IOM_GetInstrestedInterfaces();
                mInstrumentsModels = IOM_GetInstruments();
                result.AddRange(mInterfacesModels);
                result.AddRange(mInstrumentsModels);
                // The timestamp is local time from DateTime.Now.
                RawIOMInstrumentsSnapshot iomInstSnapshot = new RawIOMInstrumentsSnapshot() { Instruments = result, Timestamp = DateTime.Now };
                context.Response(iomInstSnapshot, null);
            }
            catch(Exception e)
            {
                mLogger.LogError("Exception happens. Failed to get interfaces model.");
                // The failure answer has no payload, only the exception message. For example, a
                // duplicate VISA name among remote interfaces makes Dictionary.Add throw and ends
                // up here.
                context.Response(null, e.Message);
            }
        }

        private List<RawIOMInstrumentModel> IOM_GetInstrestedInterfaces()
        {
            mLogger.LogInformation($"{nameof(IOM_GetInstrestedInterfaces)}() is called.");
            List<RawIOMInstrumentModel> interfaces = new List<RawIOMInstrumentModel>();
            // Maps each remote interface's VISA name to its agent name; these are resolved after
            // the loop, once the agents are known.
            Dictionary<string, string> remoteInterfaces = new Dictionary<string, string>();
            var allInterface = mInstrumentRepository.GetInterfaces();
            foreach (var interfaceItem in allInterface)
            {
                // The two server agents are skipped entirely. Other agent names containing
                // "remote" in any letter case go to remoteInterfaces, and the rest become local
                // interface entries.
                if (!interfaceItem.AgentName.Equals("IoAgentRemoteIoServer") && !interfaceItem.AgentName.Equals("IoAgentVxi11Server"))
                {
                    if (interfaceItem.AgentName.ToLower().Contains("remote"))
                    {
                        //Remote interface
                        remoteInterfaces.Add(interfaceItem.VisaName, interfaceItem.AgentName);
                    }
                    else
                    {
                        RawIOMInstrumentModel rawInterface = new RawIOMInstrumentModel() { AgentName = interfaceItem.AgentName, ModelName = "Interface-" + interfaceItem.VisaName, IsInterface = true };
                        // The cast expects every non-remote interface to be a ModelInterface; any
                        // other type throws, and the request fails.
                        string siclAddress = ((ModelInterface)interfaceItem).SiclInterfaceId;
                        rawInterface.Addresses.Add(new RawIOMInstrAddressModel() { IsInMyInstruments = true, VisaAddress = interfaceItem.VisaName + "::INTFC", SiclAddress = siclAddress });
                        interfaces.Add(rawInterface);
                    }
                }
            }

            // Each remote interface is matched to the agent whose AgentId equals its recorded
            // agent name. An interface with no matching agent produces no entry.
            var agents = mServiceProvider.GetServices<IIoAgent>();
            foreach (var agent in agents)
            {
                foreach (var kvp in remoteInterfaces)
                {
                    if (kvp.Value.Equals(agent.AgentId))
                    {
                        // Returns an empty string when the agent is not remote or does not
                        // implement IManuallyAdd.
                        string lanName = agent.GetLanName(agent.AgentId, kvp.Key, mInstrumentRepository);
                        RawIOMInstrumentModel rawInterface = new RawIOMInstrumentModel() { AgentName = agent.AgentId, ModelName = "Interface", IsInterface = true };
                        if (agent.AgentId.Equals("IoAgentAsrlRemote"))
                        {
                            // For the serial remote agent, when the LAN name contains ":COM"
                            // followed by digits, ";3" is inserted at character index 3 of the LAN
                            // name.
                            Regex regComBase = new Regex(@":COM\d*");
                            Match match = regComBase.Match(lanName);
                            if (match.Success && match.Groups.Count > 0)
                            {
                                lanName = lanName.Insert(3, ";3");
                            }

                        }

                        rawInterface.Addresses.Add(new RawIOMInstrAddressModel() { IsInMyInstruments = true, VisaAddress = kvp.Key + "::INTFC", SiclAddress = lanName });


                        if (agent.AgentId.Equals("IoAgentGpibRemote"))
                        {
                            // Remote GPIB interfaces get a second address whose SICL form is the
                            // lowercased VISA name, e.g. "GPIB1" gives "gpib1". The LAN-name
                            // address stays first, and that first address is the one
                            // RawInstrumentModelExtension reads.
                            rawInterface.Addresses.Add(new RawIOMInstrAddressModel() { IsInMyInstruments = true, VisaAddress = kvp.Key + "::INTFC", SiclAddress = kvp.Key.ToLower() });
                        }
                        interfaces.Add(rawInterface);
                    }
                }
            }

            mLogger.LogInformation($"{interfaces.Count} interface instruments are returnd.");
            return interfaces;
        }

        private List<RawIOMInstrumentModel> IOM_GetInstruments()
        {
            mLogger.LogInformation($"{nameof(IOM_GetInstruments)} is called.");
            List<RawIOMInstrumentModel> allInstrument = new List<RawIOMInstrumentModel>();
            var extensionMapper = mServiceProvider.GetService<IInstrumentExtensionMapperRepository>();
            var rawInfos = mServiceProvider.GetService<IRawInstrumentRepository>().GetInstruments();

            foreach (var rawInfo in rawInfos)
            {
                // Raw entries for which no model is generated are skipped.
                var instrumentModel = rawInfo.GenerateInstrumentModel(extensionMapper);
                if (instrumentModel != null)
                {
                    allInstrument.AddRange(instrumentModel.ConvertToRawIOMInstrumentModel(mInterfacesModels));                    
                }
            }
            mLogger.LogInformation("{0} insruments are returned.", new object[] { allInstrument.Count });
            return allInstrument;
        }
    }
}
