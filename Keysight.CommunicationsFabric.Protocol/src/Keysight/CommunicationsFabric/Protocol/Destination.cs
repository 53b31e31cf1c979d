// Parses and builds fabric destinations: "//node/i/service/..." calls a service,
// "/p/topic" publishes, "/m/op" is manager to manager; without "//node" the destination is local.
using System;

namespace Keysight.CommunicationsFabric.Protocol
{
    internal class Destination
    {
        private string node;
        private readonly string[] path;

        public Destination(string destination)
            : this(destination, string.Empty)
        {
        }

        /// <summary>A node equal to explicitLocal is taken as the local node (empty).</summary>
        public Destination(string destination, string explicitLocal)
        {
            string[] tokens = ParseDestinationString(destination);
            node = tokens[0];
            if (explicitLocal != null && node == explicitLocal)
            {
                node = string.Empty;
            }

            path = new string[tokens.Length - 1];
            Array.Copy(tokens, 1, path, 0, path.Length);
        }

        public Destination(Destination other)
        {
            node = other.node;
            path = (string[])other.path.Clone();
        }

        public string DestinationNode
        {
            get { return node; }
            set { node = value ?? string.Empty; }
        }

        public MessageType MessageType
        {
            get
            {
                string kind = path.Length > 0 ? path[0] : string.Empty;
                if (kind == "m")
                {
                    return MessageType.ManagerToManager;
                }

                return kind == "p" ? MessageType.PublishSubscribe : MessageType.Service;
            }
        }

        /// <summary>The first name after the kind: the service, the topic's first part or the manager operation.</summary>
        public string ServiceName
        {
            get { return path.Length > 1 ? path[1] : string.Empty; }
        }

        /// <summary>Everything after the kind, e.g. "&lt;resp&gt;/123" for "/i/&lt;resp&gt;/123".</summary>
        public string ServicePath
        {
            get { return path.Length > 1 ? string.Join("/", path, 1, path.Length - 1) : string.Empty; }
        }

        public string Topic
        {
            get { return ServicePath; }
        }

        /// <summary>The destination without its node, e.g. "/p/topic".</summary>
        public string FullPath
        {
            get { return path.Length == 0 ? string.Empty : "/" + string.Join("/", path); }
        }

        public string FullDestination
        {
            get { return node.Length == 0 ? FullPath : "//" + node + FullPath; }
        }

        /// <summary>Splits a destination into the node (empty when local) followed by the path parts.</summary>
        public static string[] ParseDestinationString(string destination)
        {
            if (string.IsNullOrEmpty(destination))
            {
                return new[] { string.Empty };
            }

            if (destination.StartsWith("//", StringComparison.Ordinal))
            {
                return destination.Substring(2).Split('/');
            }

            if (destination[0] != '/')
            {
                return new[] { destination };
            }

            string[] parts = destination.Substring(1).Split('/');
            var tokens = new string[parts.Length + 1];
            tokens[0] = string.Empty;
            parts.CopyTo(tokens, 1);
            return tokens;
        }

        public static string GetFullServicePath(ICommunicationContext context, string serviceName)
        {
            return "//" + context.LocalNodeId + "/i/" + serviceName;
        }

        public override string ToString()
        {
            return FullDestination;
        }
    }
}
