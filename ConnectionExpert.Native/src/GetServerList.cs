/*
 * Finds the VXI-11 servers on the local network: broadcasts an ONC RPC portmapper GETPORT call for the
 * VXI-11 core program (395183) and/or the discovery-socket program (395180) to UDP port 111 and
 * collects every host that answers with a registered TCP port before the timeout.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ConnectionExpert.Native
{
    public static class GetServerList
    {
        private const uint Vxi11CoreProgram = 395183;
        private const uint Vxi11DiscoveryProgram = 395180;
        private const int PortmapperPort = 111;

        public static IPAddressEX[] GetLocalServers(IPAddressEX.LanProtocolEnum protocol, int timeoutMilliSecs)
        {
            var found = new List<IPAddressEX>();
            var seen = new HashSet<string>();
            try
            {
                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    udp.EnableBroadcast = true;
                    uint xid = (uint)Environment.TickCount;
                    var programs = new Dictionary<uint, uint>();
                    if (protocol != IPAddressEX.LanProtocolEnum.Vxi11DiscoverySocket)
                        programs[xid] = Vxi11CoreProgram;
                    if (protocol != IPAddressEX.LanProtocolEnum.VXI11)
                        programs[xid + 1] = Vxi11DiscoveryProgram;
                    foreach (var call in programs)
                    {
                        byte[] request = GetPortCall(call.Key, call.Value);
                        udp.Send(request, request.Length, new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("VXI11_BROADCAST_ADDRESS") ?? "255.255.255.255"), PortmapperPort)); // setting: where the broadcast goes
                    }

                    DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMilliSecs);
                    while (true)
                    {
                        int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0)
                            break;
                        udp.Client.ReceiveTimeout = left;
                        IPEndPoint from = null;
                        byte[] reply;
                        try
                        {
                            reply = udp.Receive(ref from);
                        }
                        catch (SocketException)
                        {
                            break;
                        }
                        if (IsPortReply(reply, programs.Keys) && seen.Add(from.Address.ToString()))
                            found.Add(new IPAddressEX(from.Address));
                    }
                }
            }
            catch (SocketException)
            {
                // No usable network for a broadcast: no servers.
            }
            return found.ToArray();
        }

        // RPC CALL, program 100000 (portmapper) version 2, procedure 3 (GETPORT), AUTH_NULL, args (prog, vers 1, IPPROTO_TCP, 0).
        private static byte[] GetPortCall(uint xid, uint program)
        {
            uint[] words = { xid, 0, 2, 100000, 2, 3, 0, 0, 0, 0, program, 1, SiclRpc.IPPROTO_TCP, 0 };
            var bytes = new byte[words.Length * 4];
            for (int i = 0; i < words.Length; i++)
                PutWord(bytes, i * 4, words[i]);
            return bytes;
        }

        // Accepted REPLY (msg_accepted, SUCCESS) to one of our calls, with a non-zero port.
        private static bool IsPortReply(byte[] reply, IEnumerable<uint> xids)
        {
            if (reply == null || reply.Length < 28)
                return false;
            bool ours = false;
            foreach (uint xid in xids)
                ours |= Word(reply, 0) == xid;
            return ours && Word(reply, 4) == 1 && Word(reply, 8) == 0 && Word(reply, 20) == 0 && Word(reply, 24) != 0;
        }

        private static uint Word(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);

        private static void PutWord(byte[] b, int i, uint v)
        {
            b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v;
        }
    }
}
