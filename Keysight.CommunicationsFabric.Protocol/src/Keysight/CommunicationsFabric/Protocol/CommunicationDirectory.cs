// The directory a node sees (its own services and those its hub announced), over the node's DirectoryAgent.
using System.Linq;

namespace Keysight.CommunicationsFabric.Protocol
{
    public class CommunicationDirectory
    {
        private readonly CommunicationManager manager;
        private readonly DirectoryAgent agent;

        internal CommunicationDirectory(CommunicationManager manager, DirectoryAgent agent)
        {
            this.manager = manager;
            this.agent = agent;
        }

        public static CommunicationDirectory GetInstance(ICommunicationManager manager)
        {
            // A null manager means CommunicationManager.Instance; any other ICommunicationManager
            // implementation fails the cast with InvalidCastException.
            return ((CommunicationManager)(manager ?? CommunicationManager.Instance)).LocalHandler.Directory;
        }

        /// <summary>Waits until a service of that name (and type, when given) is in the directory; false after the timeout.</summary>
        public static bool WaitForServiceReady(string serviceName, string serviceType = null, long timeoutMilliseconds = 5000, ICommunicationManager communicationManager = null)
        {
            CommunicationDirectory directory = GetInstance(communicationManager);
            long deadline = CommunicationUtilities.GetRelativeTimeMilliseconds() + timeoutMilliseconds;
            while (true)
            {
                long left = deadline - CommunicationUtilities.GetRelativeTimeMilliseconds();
                // Each pass lets the agent wait for the name for at most the time left, clamped at
                // 0. An entry of the wrong svcType (which defaults to "service") does not end the
                // loop: it sleeps up to 100 ms and looks again until the deadline.
                ArgMap entry = directory.agent.WaitForEntries(serviceName, left < 0 ? 0 : left);
                if (entry != null && (serviceType == null || serviceType == entry.GetString("svcType", "service")))
                {
                    return true;
                }

                // Checked after the lookup, so the pass that runs at or past the deadline still
                // makes one zero-wait lookup before returning false.
                if (left <= 0)
                {
                    return false;
                }

                CommunicationUtilities.Sleep(System.Math.Min(100L, left));
            }
        }

        internal IMServiceDescription FindServiceByName(string serviceName, string serviceType)
        {
            // With a zero wait this is a lookup that does not wait for the entry to appear; only
            // the entry's host id is kept in the result.
            ArgMap entry = agent.WaitForEntries(serviceName, 0);
            if (entry == null || (serviceType != null && serviceType != entry.GetString("svcType", "service")))
            {
                return null;
            }

            return new ServiceDescription(entry.GetString("hostId"));
        }

        /// <summary>Ends the directory's use of the node (the node is closing).</summary>
        internal void StopListening()
        {
        }

        private sealed class ServiceDescription : IMServiceDescription
        {
            internal ServiceDescription(string node)
            {
                Node = node;
            }

            public string Node { get; }
        }
    }
}
