/*
 * Advertises a uniquely named LXI service over multicast DNS on the loopback address with a local
 * responder. It then checks that LxiMdnsBrowser raises LxiMdnsServiceChanged for the announcement,
 * carrying its type, port, host, domain and TXT fields. After the service is withdrawn, it checks
 * for one more event, marked as a removal. A BlockingCollection carries events from the browser's
 * callback to the test thread, which waits up to 15 seconds for each.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using Keysight.GartaLin.Connectivity.MdnsBrowser;
using Makaretu.Dns;
using Xunit;

namespace Mdns.Tests
{
    public class LxiMdnsBrowserTests
    {
        /// An LXI instrument announced on this machine is handed to the subscriber the way ConnectionExpert.Server.Components.LAN's MDnsWatcher subscribes,
        /// and its goodbye is handed on as a deletion; unsubscribing stops the browse.
        [Fact]
        public void AnnouncedInstrumentIsReportedAndItsGoodbyeDeletesIt()
        {
            // The random suffix keeps instruments that are not this test's, or that are left over
            // from another run, from passing the handler's name filter.
            string name = "instr" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var profile = new ServiceProfile(name, "_lxi._tcp", 8080, new[] { IPAddress.Loopback });
            profile.AddProperty("Manufacturer", "Acme");
            profile.AddProperty("Model", "M1");
            var seen = new BlockingCollection<LxiMdnsServiceChangedEventArgs>();
            EventHandler<LxiMdnsServiceChangedEventArgs> handler = (s, e) => { if (e.Service.ServiceName == name) seen.Add(e); };

            using (var mdns = new MulticastService())
            using (var sd = new ServiceDiscovery(mdns))
            {
                sd.Advertise(profile);
                mdns.Start();
                LxiMdnsBrowser.ConfigureServiceMonitoring(0, new byte[0],
                    LxiMdnsServiceType.IvI_Lxi_HiSlip | LxiMdnsServiceType.IvI_Lxi_Vxi11 | LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP | LxiMdnsServiceType.IvI_Lxi_ScpiRaw);
                LxiMdnsBrowser.LxiMdnsServiceChanged += handler;
                try
                {
                    Assert.True(seen.TryTake(out var added, TimeSpan.FromSeconds(15)), "no announcement reported");
                    Assert.True(added.Added);
                    // The _lxi._tcp service is expected back as the HTTP instrument-control type,
                    // one of the four types passed to ConfigureServiceMonitoring.
                    Assert.Equal(LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP, added.Service.ServiceType);
                    Assert.Equal(8080, added.Service.Port);
                    Assert.Equal("127.0.0.1", added.Service.HostIpAddress);
                    Assert.Equal("local.", added.Service.Domain);
                    Assert.Equal("Acme", added.Service.TxtFields.Single(f => f.Name == "Manufacturer").Value);
                    Assert.Equal("M1", added.Service.TxtFields.Single(f => f.Name == "Model").Value);

                    // Withdrawing the profile should reach the browser as the next matching event,
                    // with Added false.
                    sd.Unadvertise(profile);
                    Assert.True(seen.TryTake(out var removed, TimeSpan.FromSeconds(15)), "no goodbye reported");
                    Assert.False(removed.Added);
                }
                finally
                {
                    LxiMdnsBrowser.LxiMdnsServiceChanged -= handler;
                }
            }
        }
    }
}
