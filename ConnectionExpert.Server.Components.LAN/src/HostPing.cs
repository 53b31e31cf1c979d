/*
 * Reports whether a host answers one ICMP echo within the given timeout in milliseconds. An empty
 * host or a timeout of zero or less returns false without sending anything. Any exception from
 * Ping also gives false, so an error looks the same as an unreachable host.
 */
using System;
using System.Net.NetworkInformation;

namespace ConnectionExpert.Server.Components.LAN
{
    class HostPing
    {
        public static bool CanPing(string host, int timeout)
        {
            bool retVal = false;
            if ((string.IsNullOrEmpty(host)) || (timeout <= 0))
                return retVal;

            // Sending ICMP echo to determine if a host is up
            try
            {
                using (var pingSender = new Ping())
                {
                    PingReply pingReply = pingSender.Send(host, timeout);

                    return (pingReply.Status == IPStatus.Success);
                }
            }
            catch (Exception)
            {

            }
            return retVal;

        }


    }
}
