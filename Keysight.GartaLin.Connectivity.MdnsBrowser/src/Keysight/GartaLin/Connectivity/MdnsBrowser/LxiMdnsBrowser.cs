/*
 * Holds the static state of LXI mDNS browsing and the types handed to subscribers. LxiMdnsService
 * describes one resolved instance and has internal setters, so only this assembly fills it;
 * LxiMdnsServiceChangedEventArgs adds the added flag, adapter index and error. Callers set filters
 * with ConfigureServiceMonitoring, then subscribe to LxiMdnsServiceChanged: adding a handler while
 * no worker runs starts the browse worker, and removing the last handler stops it and waits for
 * it. Two singly linked native lists hang off static head and tail pointers: the browse-type list
 * and the service-instance list, whose add, remove and search hold s_serviceListCS. Events are
 * raised synchronously on the reporting thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
namespace Keysight.GartaLin.Connectivity.MdnsBrowser
{
    public class LxiMdnsService
    {
        private string m_serviceName;
        private LxiMdnsServiceType m_serviceType;
        private ushort m_port;
        private string m_fullDnsName;
        private string m_domain;
        private string m_hostName;
        private string m_hostIpAddress;
        private List<LxiMdnsTxtField> m_txtFields;
        /// <summary>
        /// Every string starts empty rather than null, the port at 0 and the type at None, so a
        /// service with missing records still reads cleanly. TxtFields has no setter; its list is
        /// created here and filled in place.
        /// </summary>
        public LxiMdnsService()
        {
            this.m_serviceName = string.Empty;
            this.m_serviceType = LxiMdnsServiceType.None;
            this.m_port = 0;
            this.m_fullDnsName = string.Empty;
            this.m_domain = string.Empty;
            this.m_hostName = string.Empty;
            this.m_hostIpAddress = string.Empty;
            this.m_txtFields = new List<LxiMdnsTxtField>();
        }
        public string ServiceName
        {
            get
            {
                return this.m_serviceName;
            }
            internal set
            {
                this.m_serviceName = value;
            }
        }
        public LxiMdnsServiceType ServiceType
        {
            get
            {
                return this.m_serviceType;
            }
            internal set
            {
                this.m_serviceType = value;
            }
        }
        public ushort Port
        {
            get
            {
                return this.m_port;
            }
            internal set
            {
                this.m_port = value;
            }
        }
        public string FullDnsName
        {
            get
            {
                return this.m_fullDnsName;
            }
            internal set
            {
                this.m_fullDnsName = value;
            }
        }
        public string Domain
        {
            get
            {
                return this.m_domain;
            }
            internal set
            {
                this.m_domain = value;
            }
        }
        public string HostName
        {
            get
            {
                return this.m_hostName;
            }
            internal set
            {
                this.m_hostName = value;
            }
        }
        public string HostIpAddress
        {
            get
            {
                return this.m_hostIpAddress;
            }
            internal set
            {
                this.m_hostIpAddress = value;
            }
        }
        public List<LxiMdnsTxtField> TxtFields
        {
            get
            {
                return this.m_txtFields;
            }
        }
    }
    public class LxiMdnsServiceChangedEventArgs : EventArgs
    {
        private bool m_added;
        private LxiMdnsError m_error;
        private int m_adapterIndex;
        private LxiMdnsService m_service;
        /// <summary>
        /// The MarshalAs attribute affects only interop marshalling; managed callers pass an
        /// ordinary bool.
        /// </summary>
        public LxiMdnsServiceChangedEventArgs([MarshalAs(UnmanagedType.U1)] bool added,
                                                         int adapterIndex,
                                                         LxiMdnsError error,
                                                         LxiMdnsService service)
        {
            this.m_added = added;
            this.m_adapterIndex = adapterIndex;
            this.m_error = error;
            this.m_service = service;
        }
        public bool Added
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_added;
            }
        }
        public LxiMdnsError Error
        {
            get
            {
                return m_error;
            }
        }
        public int AdapterIndex
        {
            get
            {
                return m_adapterIndex;
            }
        }
        public LxiMdnsService Service
        {
            get
            {
                return m_service;
            }
        }
        /// <summary>
        /// Lets a removal be reported with the same args object that announced the add, with only
        /// the flag changed.
        /// </summary>
        public void SetForDelete()
        {
            this.m_added = false;
        }
    }
    public partial class LxiMdnsBrowser
    {
        /// <summary>
        /// Changed only inside Add and RemoveServiceInstance, under s_serviceListCS, so it tracks
        /// the number of linked instances.
        /// </summary>
        private static int s_serviceInstanceCount = 0;
        /// <summary>
        /// s_serviceListCS guards the instance list in Add, Remove and both Find methods;
        /// s_addRemoveCS is taken only by the event's remove accessor.
        /// </summary>
        private static object s_serviceListCS = new object();
        private static object s_addRemoveCS = new object();
        /// <summary>
        /// Head and tail of the browse-type list, built by the worker at start and freed by it when
        /// it ends.
        /// </summary>
        private static unsafe LxiMdnsServiceListElement* s_firstBrowseService = null;
        private static unsafe LxiMdnsServiceListElement* s_lastBrowseService = null;
        /// <summary>
        /// Head and tail of the instance list, linked through m_nextServiceInstance; a null head
        /// means the list is empty.
        /// </summary>
        private static unsafe LxiMdnsServiceInstance* s_firstServiceInstance = null;
        private static unsafe LxiMdnsServiceInstance* s_lastServiceInstance = null;
        private static EventHandler<LxiMdnsServiceChangedEventArgs> s_lxiMdnsServiceChanged = null;
        /// <summary>
        /// Flag set of types to browse, read once when a worker starts.
        /// </summary>
        private static LxiMdnsServiceType s_browseServiceTypes = LxiMdnsServiceType.None;
        /// <summary>
        /// Set together with s_browseMacAddress by ConfigureServiceMonitoring; a length of 0 or a
        /// null array selects every adapter.
        /// </summary>
        private static uint s_browseMacAddressLength;
        private static byte[] s_browseMacAddress = null;
        /// <summary>
        /// StartBrowse writes false and the remove accessor writes true; the worker polls it.
        /// </summary>
        private static bool s_browseStopNow = false;
        /// <summary>
        /// Non-null from StartBrowse until the worker has finished its cleanup.
        /// </summary>
        private static Thread s_browseReplyWorkerThread = null;
        private static bool s_adapterWasDeleted = false;
        /// <summary>
        /// The next ID ServiceAdded hands out, starting at 1.
        /// </summary>
        internal static int s_nextFreeInstanceID = 1;
        /// <summary>
        /// Every member is static, so no instance is ever needed.
        /// </summary>
        private LxiMdnsBrowser()
        {
        }
        internal static void AdapterAddressChangeEvent(object sender, EventArgs args)
        {
        }
        internal static bool BrowseStopNow
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return s_browseStopNow;
            }
        }
        /// <summary>
        /// Stores the socket that Module1.DNSServiceRefSockFD returns for the instance's service
        /// reference, then adds the instance to the list.
        /// </summary>
        internal static unsafe void GatherServiceDetails(LxiMdnsServiceInstance* serviceInstance)
        {
            serviceInstance->m_mdnsServiceSocket = Module1.DNSServiceRefSockFD(serviceInstance->m_mdnsServiceRef);
            AddServiceInstance(serviceInstance);
        }
        /// <summary>
        /// Appends at the tail. On an empty list, the node becomes both head and tail. The node's
        /// own m_nextServiceInstance is left untouched, so it must be null on arrival.
        /// </summary>
        internal static unsafe void AddServiceInstance(LxiMdnsServiceInstance* serviceInstance)
        {
            Monitor.Enter(s_serviceListCS);
            if (s_firstServiceInstance == null)
            {
                s_firstServiceInstance = serviceInstance;
            }
            if (s_lastServiceInstance == null)
            {
                s_lastServiceInstance = serviceInstance;
            }
            else
            {
                s_lastServiceInstance->m_nextServiceInstance = serviceInstance;
                s_lastServiceInstance = serviceInstance;
            }
            s_serviceInstanceCount++;
            Monitor.Exit(s_serviceListCS);
        }
        /// <summary>
        /// Searches from the head by pointer, and does nothing if the node is not listed. Otherwise
        /// it unlinks the node, fixes the tail, frees the node and lowers the count, so the
        /// caller's pointer is invalid afterwards. Example: removing C from A→B→C sets B's next to
        /// null and makes B the tail.
        /// </summary>
        internal static unsafe void RemoveServiceInstance(LxiMdnsServiceInstance* serviceInstance)
        {
            Monitor.Enter(s_serviceListCS);
            LxiMdnsServiceInstance* currentService = s_firstServiceInstance;
            LxiMdnsServiceInstance* previousService = null;
            while (currentService != null && currentService != serviceInstance)
            {
                previousService = currentService;
                currentService = currentService->m_nextServiceInstance;
            }
            if (currentService != null)
            {
                if (previousService == null)
                {
                    s_firstServiceInstance = serviceInstance->m_nextServiceInstance;
                    if (s_lastServiceInstance == serviceInstance)
                    {
                        s_lastServiceInstance = null;
                    }
                    serviceInstance->m_nextServiceInstance = null;
                    Module1.DestroyServiceInstance(serviceInstance);
                    Module1.delete((void*)serviceInstance);
                    s_serviceInstanceCount--;
                }
                else
                {
                    previousService->m_nextServiceInstance = serviceInstance->m_nextServiceInstance;
                    if (serviceInstance == s_lastServiceInstance)
                    {
                        s_lastServiceInstance = previousService;
                    }
                    serviceInstance->m_nextServiceInstance = null;
                    Module1.DestroyServiceInstance(serviceInstance);
                    Module1.delete((void*)serviceInstance);
                    s_serviceInstanceCount--;
                }
            }
            Monitor.Exit(s_serviceListCS);
        }
        /// <summary>
        /// Linear search by instance ID. It returns null on an empty list or when no ID matches,
        /// and the pointer is used after the lock is released.
        /// </summary>
        internal static unsafe LxiMdnsServiceInstance* FindServiceInstance(int desiredInstanceID)
        {
            Monitor.Enter(s_serviceListCS);
            LxiMdnsServiceInstance* currentInstance = null;
            currentInstance = s_firstServiceInstance;
            if (currentInstance != null)
            {
                while (currentInstance->m_instanceID != desiredInstanceID)
                {
                    currentInstance = currentInstance->m_nextServiceInstance;
                    if (currentInstance == null)
                        break;
                }
            }
            Monitor.Exit(s_serviceListCS);
            return currentInstance;
        }
        /// <summary>
        /// Two instances are equivalent when adapter index, service type, service name and domain
        /// all match; port, host and address are not compared. The first match is returned, or null
        /// if there is none.
        /// </summary>
        internal static unsafe LxiMdnsServiceInstance* FindEquivalentServiceInstance(LxiMdnsServiceInstance* desiredInstance)
        {
            Monitor.Enter(s_serviceListCS);
            LxiMdnsServiceInstance* currentInstance = null;
            currentInstance = s_firstServiceInstance;
            if (currentInstance != null)
            {
                while ((currentInstance->m_serviceChangedEventArgs.AdapterIndex != desiredInstance->m_serviceChangedEventArgs.AdapterIndex) || (currentInstance->m_serviceChangedEventArgs.Service.ServiceType != desiredInstance->m_serviceChangedEventArgs.Service.ServiceType) || (currentInstance->m_serviceChangedEventArgs.Service.ServiceName != desiredInstance->m_serviceChangedEventArgs.Service.ServiceName) || (currentInstance->m_serviceChangedEventArgs.Service.Domain != desiredInstance->m_serviceChangedEventArgs.Service.Domain))
                {
                    currentInstance = currentInstance->m_nextServiceInstance;
                    if (currentInstance == null)
                        break;
                }
            }
            Monitor.Exit(s_serviceListCS);
            return currentInstance;
        }
        /// <summary>
        /// Only stores the filters and starts nothing. The worker reads the service types when it
        /// starts; the MAC array is kept by reference and read when MulticastService filters
        /// adapters.
        /// </summary>
        public static void ConfigureServiceMonitoring(UInt32 macAddressLength, byte[] macAddress, LxiMdnsServiceType serviceTypes)
        {
            s_browseMacAddressLength = macAddressLength;
            s_browseMacAddress = macAddress;
            s_browseServiceTypes = serviceTypes;
        }
        public static unsafe event EventHandler<LxiMdnsServiceChangedEventArgs> LxiMdnsServiceChanged
        {
            // Synchronized on a static accessor locks the type, so two concurrent subscribers
            // cannot both see a null thread and each start a worker.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                s_lxiMdnsServiceChanged = (EventHandler<LxiMdnsServiceChangedEventArgs>)Delegate.Combine(s_lxiMdnsServiceChanged, value);
                if (s_lxiMdnsServiceChanged != null && s_browseReplyWorkerThread == null)
                    StartBrowse();
            }
            remove
            {
                Monitor.Enter(s_addRemoveCS);
                s_lxiMdnsServiceChanged = (EventHandler<LxiMdnsServiceChangedEventArgs>)Delegate.Remove(s_lxiMdnsServiceChanged, value);
                // Stop browsing if there is no one left to notify.
                if (s_lxiMdnsServiceChanged == null)
                {
                    // The stop request is made only once no handler remains; removing a handler
                    // that was never added leaves the delegate unchanged.
                    s_browseStopNow = true;
                    // The browse thread periodically monitors s_browseStopNow
                    // and will detect it within 100 milliseconds.
                    // We need to wait long enough to be sure the thread
                    // has cleaned up after itself.

                    int remainingWaitMs = 50000;
                    if (s_browseReplyWorkerThread != null)
                    {
                        while (remainingWaitMs > 0)
                        {
                            Thread.Sleep(100);
                            remainingWaitMs -= 100;
                            if (s_browseReplyWorkerThread == null)
                            {
                                break;
                            }
                        }
                    }
                    // cleanup lists
                    if (s_firstBrowseService != null)
                    {
                        LxiMdnsServiceListElement* newElement = s_firstBrowseService;
                        if (newElement != null)
                        {
                            Module1.DestroyServiceListElement(newElement);
                            Module1.delete((void*)newElement);
                        }
                        s_firstBrowseService = null;
                        s_lastBrowseService = null;
                    }
                    if (s_firstServiceInstance != null)
                    {
                        LxiMdnsServiceInstance* removeInstance = s_firstServiceInstance;
                        if (removeInstance != null)
                        {
                            Module1.DestroyServiceInstance(removeInstance);
                            Module1.delete((void*)removeInstance);
                        }
                        s_firstServiceInstance = null;
                        s_lastServiceInstance = null;
                    }
                }
                Monitor.Exit(s_addRemoveCS);
            }
        }
        /// <summary>
        /// Raised with a null sender, on the calling thread.
        /// </summary>
        internal static void OnLxiMdnsServiceChanged(LxiMdnsServiceChangedEventArgs args)
        {
            raise_LxiMdnsServiceChanged(null, args);
        }

        /// <summary>
        /// Sets the same starting values as the field initialisers.
        /// </summary>
        static unsafe LxiMdnsBrowser()
        {
            s_serviceInstanceCount = 0;
            s_serviceListCS = new object();
            s_addRemoveCS = new object();
            s_firstBrowseService = null;
            s_lastBrowseService = null;
            s_firstServiceInstance = null;
            s_lastServiceInstance = null;
            s_browseServiceTypes = LxiMdnsServiceType.None;
            s_nextFreeInstanceID = 1;
        }
        /// <summary>
        /// Does nothing without subscribers. Otherwise the handlers run synchronously on the
        /// caller's thread, which for browse results is the worker.
        /// </summary>
        public static void raise_LxiMdnsServiceChanged(object sender, LxiMdnsServiceChangedEventArgs args)
        {
            if (s_lxiMdnsServiceChanged != null)
            {
                s_lxiMdnsServiceChanged(sender, args);
            }
        }
    }
}
