/*
 * Browse start and worker of LxiMdnsBrowser, in place of its native Bonjour half: the first
 * subscriber starts the worker thread; it browses the service types ConfigureServiceMonitoring selected on the adapter
 * it names (all adapters for an empty MAC address) through Makaretu.Dns.Multicast, resolves each instance (SRV, TXT,
 * A) and raises LxiMdnsServiceChanged once per instance it adds and once when the instance says goodbye. It polls
 * s_browseStopNow every 100 ms and cleans up after itself before it clears s_browseReplyWorkerThread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Makaretu.Dns;

namespace Keysight.GartaLin.Connectivity.MdnsBrowser
{
    public partial class LxiMdnsBrowser
    {
        /// <summary>The DNS-SD service type browsed for each service-type flag.</summary>
        private static readonly Dictionary<LxiMdnsServiceType, string> s_dnsSdServiceTypes = new Dictionary<LxiMdnsServiceType, string>
        {
            { LxiMdnsServiceType.Lxi, "_lxi._tcp" },
            { LxiMdnsServiceType.Http, "_http._tcp" },
            { LxiMdnsServiceType.ScpiRaw, "_scpi-raw._tcp" },
            { LxiMdnsServiceType.ScpiTelnet, "_scpi-telnet._tcp" },
            { LxiMdnsServiceType.Vxi11, "_vxi-11._tcp" },
            { LxiMdnsServiceType.HISlip, "_hislip._tcp" },
            { LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP, "_lxi._tcp" },
            { LxiMdnsServiceType.Lxi_Web_Service, "_http._tcp" },
            { LxiMdnsServiceType.IvI_Lxi_ScpiRaw, "_scpi-raw._tcp" },
            { LxiMdnsServiceType.IvI_Lxi_Vxi11, "_vxi-11._tcp" },
            { LxiMdnsServiceType.IvI_Lxi_HiSlip, "_hislip._tcp" },
        };

        /// <summary>An instance seen in a PTR answer and not yet resolved.</summary>
        private class PendingInstance
        {
            /// <summary>
            /// ServiceType is the flag whose DNS-SD type the PTR answer matched. Srv and Txt fill
            /// in as records arrive in this or later replies, and Queried limits the follow-up
            /// query to one per instance.
            /// </summary>
            internal LxiMdnsServiceType ServiceType;
            internal SRVRecord Srv;
            internal TXTRecord Txt;
            internal bool Queried;
        }

        /// <summary>
        /// The event's add accessor calls this when a handler is added and no worker runs. The stop
        /// flag is reset first so that a stop request left from an earlier browse cannot end the
        /// new thread at once. As a background thread, the worker does not keep the process alive.
        /// </summary>
        private static void StartBrowse()
        {
            s_browseStopNow = false;
            s_browseReplyWorkerThread = new Thread(BrowseReplyWorker) { IsBackground = true, Name = "LxiMdnsBrowse" };
            s_browseReplyWorkerThread.Start();
        }

        /// <summary>
        /// Builds the browse list, runs the multicast service until s_browseStopNow is set, then
        /// tears everything down, all on this one thread. The browse list is built once at start,
        /// so a later ConfigureServiceMonitoring call does not change which types this run browses.
        /// Several flags share a type string; Lxi and IvI_Lxi_Instrument_Control_HTTP, for example,
        /// both browse "_lxi._tcp".
        /// </summary>
        private static unsafe void BrowseReplyWorker()
        {
            foreach (KeyValuePair<LxiMdnsServiceType, string> type in s_dnsSdServiceTypes)
            {
                // The flags act as a bit set: with Lxi | HISlip selected, only those two entries
                // get a list element. With None selected, the list stays empty and no type is
                // queried.
                if ((s_browseServiceTypes & type.Key) == 0)
                    continue;
                LxiMdnsServiceListElement* element = Module1.New<LxiMdnsServiceListElement>();
                element->m_serviceType = type.Key;
                // A null tail means the list is empty, so the first element also becomes the head.
                if (s_lastBrowseService == null)
                    s_firstBrowseService = element;
                else
                    s_lastBrowseService->m_nextElement = element;
                s_lastBrowseService = element;
            }

            // pending holds instances, keyed by instance name, until their SRV target has an
            // address. addresses maps host names to addresses from A records and lasts the whole
            // run, so an A record in one reply can complete an instance announced in another.
            var pending = new Dictionary<DomainName, PendingInstance>();
            var addresses = new Dictionary<DomainName, IPAddress>();
            try
            {
                // BrowseAdapters is handed over as the adapter filter, so only the adapter chosen
                // by MAC address, or every adapter, is used.
                using (var mdns = new MulticastService(BrowseAdapters))
                {
                    mdns.UseIpv6 = false;
                    // Each newly found adapter triggers fresh PTR queries for every browsed type,
                    // and this also covers the adapters found when Start runs.
                    mdns.NetworkInterfaceDiscovered += (sender, e) => QueryBrowseServices(mdns);
                    mdns.AnswerReceived += (sender, e) =>
                    {
                        // Answers may arrive on other threads. The lock serialises BrowseReply so
                        // that two replies never change the dictionaries or the instance list at
                        // once, and the cleanup in finally takes the same lock.
                        lock (pending)
                        {
                            BrowseReply(mdns, e, pending, addresses);
                        }
                    };
                    mdns.Start();
                    // Polling at 100 ms lets the remove accessor's wait, which also steps in 100
                    // ms, see the thread finish soon after it sets the flag.
                    while (!s_browseStopNow)
                    {
                        Thread.Sleep(100);
                    }
                    mdns.Stop();
                }
            }
            finally
            {
                // Listed instances are dropped without raising a deleted event.
                // RemoveServiceInstance unlinks the head each pass, so the loop ends when the list
                // is empty.
                lock (pending)
                {
                    while (s_firstServiceInstance != null)
                        RemoveServiceInstance(s_firstServiceInstance);
                }
                // Frees each browse element from head to tail, taking the next pointer before the
                // element is deleted.
                while (s_firstBrowseService != null)
                {
                    LxiMdnsServiceListElement* element = s_firstBrowseService;
                    s_firstBrowseService = element->m_nextElement;
                    Module1.DestroyServiceListElement(element);
                    Module1.delete(element);
                }
                s_lastBrowseService = null;
                // Cleared last, because the remove accessor treats a null thread as the sign that
                // cleanup has finished.
                s_browseReplyWorkerThread = null;
            }
        }

        /// <summary>The adapter whose MAC address ConfigureServiceMonitoring gave, or every adapter.</summary>
        private static IEnumerable<NetworkInterface> BrowseAdapters(IEnumerable<NetworkInterface> adapters)
        {
            // A zero length or a null array means no filter. Otherwise only the first
            // s_browseMacAddressLength bytes are compared: a length of 6 with an 8-byte array
            // matches adapters on the first 6 bytes.
            if (s_browseMacAddressLength == 0 || s_browseMacAddress == null)
                return adapters;
            byte[] mac = s_browseMacAddress.Take((int)s_browseMacAddressLength).ToArray();
            return adapters.Where(a => a.GetPhysicalAddress().GetAddressBytes().SequenceEqual(mac));
        }

        private static unsafe void QueryBrowseServices(MulticastService mdns)
        {
            for (LxiMdnsServiceListElement* element = s_firstBrowseService; element != null; element = element->m_nextElement)
            {
                mdns.SendQuery(s_dnsSdServiceTypes[element->m_serviceType] + ".local", DnsClass.IN, DnsType.PTR);
            }
        }

        /// <summary>
        /// Maps a PTR owner name back to the first list element whose type plus ".local" equals it.
        /// None means the answer is for a type not browsed, and BrowseReply skips it.
        /// </summary>
        private static unsafe LxiMdnsServiceType BrowsedServiceType(DomainName serviceName)
        {
            for (LxiMdnsServiceListElement* element = s_firstBrowseService; element != null; element = element->m_nextElement)
            {
                if (serviceName == new DomainName(s_dnsSdServiceTypes[element->m_serviceType] + ".local"))
                    return element->m_serviceType;
            }
            return LxiMdnsServiceType.None;
        }

        /// <summary>
        /// The steps run in order for a reason. A records are stored first so that an address in
        /// the same message can complete an instance. PTR records then create or drop pending
        /// entries, SRV and TXT fill them, and a final pass either completes each entry or asks
        /// once for what it lacks.
        /// </summary>
        private static unsafe void BrowseReply(MulticastService mdns, MessageEventArgs e,
            Dictionary<DomainName, PendingInstance> pending, Dictionary<DomainName, IPAddress> addresses)
        {
            List<ResourceRecord> records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
            // The same adapter index goes into both add and remove arguments, and
            // FindEquivalentServiceInstance compares it, so a goodbye matches only an instance
            // seen through the same subnet.
            int adapterIndex = AdapterIndexOf(e.RemoteEndPoint.Address);
            foreach (ARecord a in records.OfType<ARecord>())
            {
                addresses[a.Name] = a.Address;
            }
            foreach (PTRRecord ptr in records.OfType<PTRRecord>())
            {
                LxiMdnsServiceType serviceType = BrowsedServiceType(ptr.Name);
                if (serviceType == LxiMdnsServiceType.None)
                    continue;
                // A TTL of zero is an mDNS goodbye. The instance leaves pending and, if it is
                // listed, is reported as deleted.
                if (ptr.TTL == TimeSpan.Zero)
                {
                    pending.Remove(ptr.DomainName);
                    ServiceRemoved(NewService(ptr.DomainName, serviceType), adapterIndex);
                }
                else if (!pending.ContainsKey(ptr.DomainName))
                {
                    // Repeated announcements of an instance already pending keep its stored
                    // records and its Queried flag.
                    pending[ptr.DomainName] = new PendingInstance { ServiceType = serviceType };
                }
            }
            foreach (SRVRecord srv in records.OfType<SRVRecord>())
            {
                // SRV and TXT records for names that are not pending are ignored; a later record
                // for the same name replaces the earlier one.
                if (pending.TryGetValue(srv.Name, out PendingInstance instance))
                    instance.Srv = srv;
            }
            foreach (TXTRecord txt in records.OfType<TXTRecord>())
            {
                if (pending.TryGetValue(txt.Name, out PendingInstance instance))
                    instance.Txt = txt;
            }
            // Iterates over a copy, because completed entries are removed from pending inside the
            // loop.
            foreach (KeyValuePair<DomainName, PendingInstance> entry in pending.ToList())
            {
                PendingInstance instance = entry.Value;
                IPAddress address = null;
                // An instance is complete only when it has an SRV record and an address for the
                // SRV target; TXT is optional.
                if (instance.Srv == null || !addresses.TryGetValue(instance.Srv.Target, out address))
                {
                    // Ask once for what the announcement left out; the answer completes the instance.
                    if (!instance.Queried)
                    {
                        instance.Queried = true;
                        // Without SRV, an ANY query on the instance name asks for SRV and TXT
                        // together; with SRV but no address, an A query asks for the target host.
                        // An instance whose answer never comes stays pending.
                        if (instance.Srv == null)
                            mdns.SendQuery(entry.Key, DnsClass.IN, DnsType.ANY);
                        else
                            mdns.SendQuery(instance.Srv.Target, DnsClass.IN, DnsType.A);
                    }
                    continue;
                }
                // Removing before reporting means a later announcement of the same instance starts
                // a fresh entry; ServiceAdded then drops it as a duplicate.
                pending.Remove(entry.Key);
                LxiMdnsService service = NewService(entry.Key, instance.ServiceType);
                service.Port = instance.Srv.Port;
                // Adds a trailing dot so HostName is written in the same rooted form as
                // FullDnsName.
                service.HostName = instance.Srv.Target + ".";
                service.HostIpAddress = address.ToString();
                if (instance.Txt != null)
                {
                    foreach (string field in instance.Txt.Strings)
                    {
                        // Splits at the first '=' only. "path=/a=b" gives key "path" and value
                        // "/a=b". "flag" gives key "flag" and an empty value.
                        int equals = field.IndexOf('=');
                        service.TxtFields.Add(equals < 0 ? new LxiMdnsTxtField(field, string.Empty)
                            : new LxiMdnsTxtField(field.Substring(0, equals), field.Substring(equals + 1)));
                    }
                }
                ServiceAdded(service, adapterIndex);
            }
        }

        /// <summary>
        /// Example: instance "Scope1._lxi._tcp.local" has labels Scope1, _lxi, _tcp and local. This
        /// gives ServiceName "Scope1" and FullDnsName "Scope1._lxi._tcp.local.", and skipping three
        /// labels gives Domain "local.".
        /// </summary>
        private static LxiMdnsService NewService(DomainName instanceName, LxiMdnsServiceType serviceType)
        {
            return new LxiMdnsService
            {
                ServiceName = instanceName.Labels[0],
                ServiceType = serviceType,
                FullDnsName = instanceName + ".",
                Domain = string.Join(".", instanceName.Labels.Skip(3)) + ".",
            };
        }

        /// <summary>Adds the instance to the list and reports it, unless an equivalent one is listed already.</summary>
        private static unsafe void ServiceAdded(LxiMdnsService service, int adapterIndex)
        {
            // The arguments are filled in before the search because equivalence is judged on their
            // adapter index, service type, name and domain. A duplicate is freed and raises no
            // event.
            LxiMdnsServiceInstance* instance = Module1.New<LxiMdnsServiceInstance>();
            instance->m_serviceChangedEventArgs.Target = new LxiMdnsServiceChangedEventArgs(true, adapterIndex, LxiMdnsError.NoError, service);
            if (FindEquivalentServiceInstance(instance) != null)
            {
                Module1.DestroyServiceInstance(instance);
                Module1.delete(instance);
                return;
            }
            // IDs start at 1 and only grow, so a removed instance's ID is not handed out again.
            instance->m_instanceID = s_nextFreeInstanceID++;
            AddServiceInstance(instance);
            // Handlers run on the worker thread while BrowseReply holds the pending lock.
            OnLxiMdnsServiceChanged(instance->m_serviceChangedEventArgs.Target);
        }

        /// <summary>Reports the listed instance equivalent to the one that said goodbye as deleted and drops it.</summary>
        private static unsafe void ServiceRemoved(LxiMdnsService service, int adapterIndex)
        {
            // The probe exists only to carry the comparison fields; it is never linked into the
            // list.
            LxiMdnsServiceInstance probe = default(LxiMdnsServiceInstance);
            probe.m_serviceChangedEventArgs.Target = new LxiMdnsServiceChangedEventArgs(false, adapterIndex, LxiMdnsError.NoError, service);
            LxiMdnsServiceInstance* instance = FindEquivalentServiceInstance(&probe);
            Module1.DestroyServiceInstance(&probe);
            if (instance == null)
                return;
            // Reports the args object created at add time, with Added set to false, so subscribers
            // get the same Service object and adapter index as before. The instance is then
            // unlinked and freed.
            LxiMdnsServiceChangedEventArgs args = instance->m_serviceChangedEventArgs.Target;
            args.SetForDelete();
            OnLxiMdnsServiceChanged(args);
            RemoveServiceInstance(instance);
        }

        /// <summary>Index of the adapter that shares a subnet with the sender (0 when none does).</summary>
        private static int AdapterIndexOf(IPAddress sender)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null)
                        continue;
                    byte[] a = unicast.Address.GetAddressBytes(), b = sender.GetAddressBytes(), m = unicast.IPv4Mask.GetAddressBytes();
                    if (b.Length == 4 && Enumerable.Range(0, 4).All(i => (a[i] & m[i]) == (b[i] & m[i])))
                        return properties.GetIPv4Properties().Index;
                }
            }
            return 0;
        }
    }
}
