// The remote interface finder that RemoteInterfaceFinderComponent registers and the remote agents (ConnectionExpert.Server.Components.RemoteAsrl, ConnectionExpert.Server.Components.RemoteGpib,
// ConnectionExpert.Server.Components.RemoteUsb) call. A remote IO server answers the portmapper for the VXI-11 core program, so the
// search asks the LAN for those servers (ConnectionExpert.Native.GetServerList) in a few passes, reports each pass and
// each server found through the progress callback, and names the server's interface of the asked kind. CancelFind
// ends the search after the current pass and hands back what was found so far.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ConnectionExpert.Framework;
using ConnectionExpert.Native;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.IO
{
    public sealed class DefaultRemoteInterfaceFinder : IRemoteInterfaceFinder
    {
        private const int SearchPasses = 3;
        private const int PassTimeoutMilliseconds = 1000;

        private readonly ILogger mLogger;
        private readonly object mLock = new object();
        private readonly List<RemoteInfo> mFound = new List<RemoteInfo>();
        private volatile bool mCancelled;

        public DefaultRemoteInterfaceFinder(ILoggerFactory loggerFactory)
        {
            mLogger = loggerFactory.CreateLogger<DefaultRemoteInterfaceFinder>();
        }

        public IEnumerable<RemoteInfo> DiscoverServers(VisaInterfaceType interfaceType, string localSiclLanName, Action<RemoteInfo> progress)
        {
            lock (mLock)
            {
                mFound.Clear();
            }
            mCancelled = false;
            string remoteName = RemoteInterfaceName(interfaceType);

            for (int pass = 1; pass <= SearchPasses && !mCancelled; pass++)
            {
                Report(progress, new RemoteInfo { StatusMessage = string.Format("Searching for remote IO servers on {0} (pass {1} of {2})", localSiclLanName, pass, SearchPasses) });
                foreach (IPAddressEX server in GetServerList.GetLocalServers(IPAddressEX.LanProtocolEnum.VXI11, PassTimeoutMilliseconds))
                {
                    if (mCancelled)
                    {
                        break;
                    }

                    string ip = server.IpAddressString;
                    lock (mLock)
                    {
                        if (mFound.Any(f => f.IpAddress == ip))
                        {
                            continue;
                        }
                    }

                    var info = new RemoteInfo { IpAddress = ip, Hostname = HostNameOf(server.IpAddress), RemoteName = remoteName, StatusMessage = "Found" };
                    lock (mLock)
                    {
                        mFound.Add(info);
                    }
                    mLogger.LogInformation("Remote IO server {0} ({1}) found, interface {2}", info.Hostname, ip, remoteName);
                    Report(progress, info);
                }
            }

            Report(progress, new RemoteInfo { StatusMessage = mCancelled ? "Search cancelled" : "Search complete" });
            return Snapshot();
        }

        public IEnumerable<RemoteInfo> CancelFind()
        {
            mCancelled = true;
            return Snapshot();
        }

        private RemoteInfo[] Snapshot()
        {
            lock (mLock)
            {
                return mFound.ToArray();
            }
        }

        private static void Report(Action<RemoteInfo> progress, RemoteInfo info)
        {
            if (progress != null)
            {
                progress(info);
            }
        }

        // The SICL name of the first interface of the asked kind on the remote server.
        private static string RemoteInterfaceName(VisaInterfaceType interfaceType)
        {
            if (interfaceType == VisaInterfaceType.GPIB)
            {
                return "gpib0";
            }
            if (interfaceType == VisaInterfaceType.USB)
            {
                return "usb0";
            }
            if (interfaceType == VisaInterfaceType.ASRL)
            {
                return "COM1";
            }
            return string.Empty;
        }

        private static string HostNameOf(IPAddress address)
        {
            try
            {
                return Dns.GetHostEntry(address).HostName;
            }
            catch (Exception)
            {
                return address.ToString();
            }
        }
    }
}
