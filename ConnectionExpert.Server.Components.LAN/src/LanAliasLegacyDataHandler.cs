/*
 * Migrates legacy aliases whose VISA address starts with "tcpip" (any case) into the discovery
 * engine as LAN instruments, but only when the address part is a host name and not a parseable IP
 * address. Handle walks the aliases of the primary config data store. GetInfo parses each VISA
 * string into a ProtocolInfo with one of three regexes. For host names, the TCPIP I/O agent's
 * manual-add parameters are filled in and submitted to the engine as a new element. A failure on
 * one alias is logged at debug level and the loop moves on to the next.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace ConnectionExpert.Server.Components.LAN
{
    /// <summary>
    /// network alias data handler
    /// </summary>
    public class LanAliasLegacyDataHandler : ILegacyDataHandler
    {
        private const string VisaConnector = "::";
        private const string SocketVisaRegex = "^TCPIP\\d+::(?<address>.*)::(?<port>\\d+)::(?<remote>\\w+)";
        private const string HislipVisaRegex = "^TCPIP\\d+::(?<address>.*)::(?<remote>\\w+),*(?<port>\\d*)::INSTR";
        /// <summary>
        /// Parses VXI-11 addresses of the form board::address::remote::INSTR, capturing the address
        /// and remote groups but no port.
        /// </summary>
        private const string Vxi11VisaRegex = @"^TCPIP\d+::(?<address>.*)::(?<remote>\w+)::INSTR";
        
        private readonly ILogger mLogger;
        private readonly IConfigureDataStore mConfigDataStore;
        private readonly IInstrumentRepository mInstrumentRepository;
        private readonly IInstrumentDiscoveryEngine mEngine;
        private readonly IoAgentModuleTcpip mTcpipIoAgent;

        /// <summary>
        /// priority
        /// </summary>
        public int Priority { get; } = 1000;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="serviceProvider">framework service collection</param>
        public LanAliasLegacyDataHandler(IServiceProvider serviceProvider)
        {
            var loggerFactory = serviceProvider.GetService<ILoggerFactory>();
            mLogger = loggerFactory.CreateLogger<ILegacyDataHandler>();
            mConfigDataStore = serviceProvider.GetPrimaryDataStore();
            mInstrumentRepository = serviceProvider.GetService<IInstrumentRepository>();
            mEngine = serviceProvider.GetService<IInstrumentDiscoveryEngine>();

            // Takes the first registered IIoAgent that is an IoAgentModuleTcpip, and stays null if
            // no such agent is registered.
            mTcpipIoAgent = serviceProvider.GetServices<IIoAgent>()
                .Where(x => x is IoAgentModuleTcpip)
                .Select(x => x as IoAgentModuleTcpip)
                .FirstOrDefault();
        }

        /// <summary>
        /// do migration other instrument
        /// </summary>
        public void Handle()
        {
            try
            {
                // The null check runs before ToLower, and the prefix test is case-insensitive, so
                // "TCPIP0::..." and "tcpip0::..." both qualify.
                foreach (var alias in mConfigDataStore.GetConfigData().AllAliases().
                    Where(x => x.VisaId != null && x.VisaId.ToLower().StartsWith("tcpip")))
                {
                    // This inner try isolates each alias, so one bad record does not stop the
                    // migration. The outer catch covers failures while reading the config data
                    // itself.
                    try
                    {
                    ProtocolInfo protocol;
                    if (GetInfo(alias, out protocol))
                    {
                        //not ip but hostname
                        IPAddress address;
                        // Aliases that hold a literal IPv4 or IPv6 address are skipped; only host
                        // names are turned into new instruments.
                        if (!IPAddress.TryParse(protocol.HostnameOrIp, out address))
                        {
                            // Starts from the agent's default manual-add parameters and writes the
                            // host name into both the host-name and IP-string entries before
                            // adding the protocol fields.
                            var parameters = mTcpipIoAgent.GetManualAddParameters("LAN instrument", mInstrumentRepository);
                            parameters["TcpipHostName"] = protocol.HostnameOrIp;
                            parameters["TcpipIpAddressString"] = protocol.HostnameOrIp;
                            UpdateProtocolInfo(protocol, parameters);

                            var @new = mEngine.ConstructElementFromRepresentation("LAN instrument", "IoAgentTcpip", parameters);
                            mEngine.Update(new WorkItem(@new));
                        }
                    }
                    }
                    catch(Exception ex)
                    {
                        mLogger.LogDebug(ex.Message + Environment.NewLine + ex.StackTrace);
                    }
                }
            }
            catch(Exception ex)
            {
                mLogger.LogDebug(ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Fields GetInfo never set pass through as defaults: RemoteName stays null for ScpiRaw,
        /// and PortNumber stays 0 for Vxi11.
        /// </summary>
        private static void UpdateProtocolInfo(ProtocolInfo protocol, IMetaDictionary parameters)
        {
            parameters["TcpipProtocol"] = protocol.Protocol;
            parameters["TcpipPort"] = protocol.PortNumber;
            parameters["TcpipRemoteName"] = protocol.RemoteName;
        }

        /// <summary>
        /// Returns true only when both VisaId and SiclId are non-empty, the regex of the chosen
        /// branch matched, and the address group is non-empty. The branch is chosen by
        /// case-sensitive tests: "SOCKET" in the VISA id, otherwise "hislip" in the SICL id,
        /// otherwise VXI-11.
        /// </summary>
        private bool GetInfo(AliasDataRecord alias, out ProtocolInfo protocolInfo)
        {
            bool result = false;
            protocolInfo = new ProtocolInfo();
            if (alias == null || string.IsNullOrEmpty(alias.VisaId) || string.IsNullOrEmpty(alias.SiclId))
            {
                return result;
            }
            try
            {
                var visa = alias.VisaId;
                var sicl = alias.SiclId;
                // SOCKET
                if (visa.Contains("SOCKET"))
                {
                    // TCPIP0::192.168.1.2::5025::SOCKET
                    // TCPIP0::192.168.15.243::hislip0,4880::INSTR

                    protocolInfo.Protocol = "ScpiRaw";
                    var socketVisaRegex = new Regex(SocketVisaRegex);
                    var socketVisaMatch = socketVisaRegex.Match(visa);
                    result = socketVisaMatch.Success;
                    protocolInfo.HostnameOrIp = socketVisaMatch.Groups["address"].Value;
                    // If the match failed, the port group is empty and int.Parse throws; the catch
                    // below then returns the false result already set.
                    protocolInfo.PortNumber = int.Parse(socketVisaMatch.Groups["port"].Value);
                }
                // hi slip
                else if (sicl.Contains("hislip"))
                {
                    protocolInfo.Protocol = "HISlip";
                    var socketHislipRegex = new Regex(HislipVisaRegex);
                    var socketHislipMatch = socketHislipRegex.Match(visa);
                    result = socketHislipMatch.Success;
                    protocolInfo.HostnameOrIp = socketHislipMatch.Groups["address"].Value;
                    protocolInfo.RemoteName = socketHislipMatch.Groups["remote"].Value;
                    
                    string portString = socketHislipMatch.Groups["port"].Value;
                    if (!string.IsNullOrEmpty(portString))
                    {
                        protocolInfo.PortNumber = int.Parse(portString);
                    }
                    else
                    {
                        // Without an explicit port, HiSLIP falls back to 4880; for example,
                        // "TCPIP0::host::hislip0::INSTR" yields port 4880.
                        protocolInfo.PortNumber = 4880;
                    }
                }
                // VXI11
                else
                {
                    protocolInfo.Protocol = "Vxi11";
                    var vxiRegex = new Regex(Vxi11VisaRegex);
                    var vxiMatch = vxiRegex.Match(visa);
                    result = vxiMatch.Success;
                    protocolInfo.HostnameOrIp = vxiMatch.Groups["address"].Value;
                    protocolInfo.RemoteName = vxiMatch.Groups["remote"].Value;
                }
                // A match that captured an empty address still counts as a failure.
                result = result && !string.IsNullOrEmpty(protocolInfo.HostnameOrIp);
            }
            catch(Exception ex)
            {
                mLogger.LogDebug(ex.Message + Environment.NewLine + ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Holds one parsed alias; PortNumber is 0 unless a branch sets it.
        /// </summary>
        private class ProtocolInfo
        {
            public string Protocol { get; set; }
            public string HostnameOrIp { get; set; }
            public string RemoteName { get; set; }
            public int PortNumber { get; set; }
        }
    }
}
