/*
 * Handles two requests, Ace-FindRemoteDevices and Ace-CancelRemoteFind. A find request names an
 * agent and a LAN host interface. The search runs synchronously on the agent service, each
 * progress item is published as an AceRemoteDeviceSearchStatus notification tagged with the
 * client's FindSessionTag, and the request is answered with the encoded results. While the find
 * runs, the agent is kept in mFindSessions under that tag, so a cancel request on another thread
 * can look it up and call CancelFind, which answers with the results found so far. The finally
 * block removes the entry and detaches the progress callback, so cancelling works only while a
 * find is in progress.
 */
using System;
using System.Collections.Generic;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.RemoteInterfaceFinder
{
    /// <summary>
    /// An API provider for searching for remote devices from a LAN host.
    /// </summary>
    /// <seealso cref="ConnectionExpert.Server.Framework.IApiProvider" />
    public sealed class RemoteInterfaceFinderApiProvider : IApiProvider
    {
        private readonly IServiceProvider mServiceProvider;
        private readonly IInstrumentSafeRepository mGoldenModel;
        private readonly IInstrumentRepository mInstrumentRepository;
        private readonly INotificationPublisher mPublisher;
        private readonly ILogger mLogger;
        /// <summary>
        /// Maps a client's FindSessionTag to the agent running its search. It is shared by
        /// concurrent requests and is always locked on itself.
        /// </summary>
        private readonly Dictionary<string, IFindAvailableRemoteDevices> mFindSessions
            = new Dictionary<string, IFindAvailableRemoteDevices>();

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteInterfaceFinderApiProvider"/> class.
        /// </summary>
        /// <param name="serviceProvider">A service provider.</param>
        /// <param name="goldenModel">A safe instrument repository.</param>
        /// <param name="instrumentRepository">The instrument repository.</param>
        /// <param name="publisher">A notification publisher.</param>
        /// <param name="loggerFactory">A logger factory.</param>
        public RemoteInterfaceFinderApiProvider(
            IServiceProvider serviceProvider, 
            IInstrumentSafeRepository goldenModel,
            IInstrumentRepository instrumentRepository,
            INotificationPublisher publisher, 
            ILoggerFactory loggerFactory)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }
            if (goldenModel == null)
            {
                throw new ArgumentNullException("goldenModel");
            }
            if (instrumentRepository == null)
            {
                throw new ArgumentNullException("instrumentRepository");
            }
            if (publisher == null)
            {
                throw new ArgumentNullException("publisher");
            }
            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            mServiceProvider = serviceProvider;
            mGoldenModel = goldenModel;
            mInstrumentRepository = instrumentRepository;
            mPublisher = publisher;
            mLogger = loggerFactory.CreateLogger<RemoteInterfaceFinderApiProvider>();
        }

        /// <summary>
        /// Each failed check answers with an error text and no data. Exceptions are logged and
        /// turned into one generic error response.
        /// </summary>
        private void DoFindRemoteDevices(RequestContext context)
        {
            IFindAvailableRemoteDevices finder = null;
            bool registered = false;
            // This is the tag that the client must specify to identify the found devices.
            string sessionId = string.Empty;

            try
            {
                // Parse the context metadata 
                IMetaDictionary metaList = context.GetMetadata();
                string agentname = metaList.GetString("AgentName");
                MetaDictionary devparams = metaList.GetMetadata("DeviceParameters");
                string visaId = devparams.GetString("LanHostVisaId");

                // Get the session tag from the device parameters sent by the client.
                sessionId = devparams.GetString("FindSessionTag");

                if (string.IsNullOrEmpty(agentname))
                {
                    context.Response(null, "An AgentName is required");
                    return;
                }

                if (string.IsNullOrEmpty(visaId))
                {
                    context.Response(null, "A LAN host VISA Id is required");
                    return;
                }

                if (string.IsNullOrEmpty(sessionId))
                {
                    context.Response(null, "A session id is required");
                    return;
                }

                // The host must be a ModelInterface known to the repository. Its SICL interface id
                // sets the scope of the search.
                var hostIface = mInstrumentRepository.FindByVisaName(visaId) as ModelInterface;
                if (hostIface == null)
                {
                    context.Response(null, "The LAN host VISA Id was not found");
                    return;
                }

                var searchInterfaceId = hostIface.SiclInterfaceId;

                // get the agent
                finder = mServiceProvider.GetService<IFindAvailableRemoteDevices>(agentname);

                if (!string.IsNullOrEmpty(sessionId))
                {
                    lock (mFindSessions)
                    {
                        // A tag already in use makes Add throw, which leads to the generic error.
                        // registered then stays false, so the other search's entry is not removed.
                        mFindSessions.Add(sessionId, finder);
                    }
                    registered = true;
                }

                // publish any status message found messages
                finder.PublishProgressMessageTarget((info) =>
                {
                    if (info != null)
                    {
                        IMetaDictionary md = info.EncodeSingleRemoteInfo();
                        md["FindSessionTag"] = sessionId;
                        mPublisher.Publish("AceRemoteDeviceSearchStatus", md);
                    }
                });

                // This call blocks until the agent finishes or a cancel request stops it.
                IEnumerable<RemoteInfo> rinfo = finder.FindDevices(FindScope.Local, searchInterfaceId);

                MetaDictionary rdict = new MetaDictionary();
                rdict["DiscoveredRemoteDevices"] = rinfo.EncodeRemoteInfo();
                context.Response(rdict, null);

                return;
            }
            catch (Exception ex)
            {
                string msg = string.Format(
                    "Error finding remote devices. Message is\n{0}",
                    ex.Message);
                ex.Handle(mLogger, msg);
                context.Response(null, "Unable to find remote devices");
            }
            finally
            {
                // The callback is detached so the agent stops publishing under this request's tag
                // once the request is over.
                if (finder != null)
                {
                    finder.PublishProgressMessageTarget(null);
                }

                if (registered)
                {
                    lock (mFindSessions)
                    {
                        mFindSessions.Remove(sessionId);
                    }
                }
                finder = null;
            }
        }

        /// <summary>
        /// A missing tag, or a tag whose find has already ended, answers "Session not found".
        /// </summary>
        private void DoCancelRemoteFind(RequestContext context)
        {
            MetaDictionary md = context.GetMetadata().GetMetadata("DeviceParameters");
            string sessionId = md.GetString("FindSessionTag");

            IFindAvailableRemoteDevices finder = null;
            bool found;
            lock (mFindSessions)
            {
                found = !string.IsNullOrEmpty(sessionId) && mFindSessions.TryGetValue(sessionId, out finder);
            }

            if (!found)
            {
                context.Response(null, "Session not found");
                return;
            }

            // This covers a tag that was registered with no agent service behind it.
            if (finder == null)
            {
                context.Response(null, "Session has terminsted");
                return;
            }

            // CancelFind is called outside the lock, so a slow agent does not block other requests
            // on the session table.
            var rinfo = finder.CancelFind();
            MetaDictionary rdict = new MetaDictionary();
            rdict["DiscoveredRemoteDevices"] = rinfo.EncodeRemoteInfo();
            context.Response(rdict, null);
        }

        /// <summary>
        /// Registers API handler with the specified repository.
        /// </summary>
        /// <param name="repository">An API repository.</param>
        public void Register(IApiRepository repository)
        {
            repository.Register("Ace-FindRemoteDevices", DoFindRemoteDevices);
            repository.Register("Ace-CancelRemoteFind", DoCancelRemoteFind);
        }
    }
}
