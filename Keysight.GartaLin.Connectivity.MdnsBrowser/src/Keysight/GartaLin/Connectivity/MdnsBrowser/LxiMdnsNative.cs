/*
 * Managed stand-in for the browser's native half: the list structures LxiMdnsBrowser keeps in unmanaged memory,
 * the module functions it calls on them, and the two small types its managed classes name (LxiMdnsTxtField, LxiMdnsError).
 */
using System;
using System.Runtime.InteropServices;

namespace Keysight.GartaLin.Connectivity.MdnsBrowser
{
    /// <summary>One name=value entry of a service's TXT record.</summary>
    public class LxiMdnsTxtField
    {
        public LxiMdnsTxtField(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public enum LxiMdnsError
    {
        NoError = 0
    }

    /// <summary>One browsed service type, linked from s_firstBrowseService.</summary>
    internal unsafe struct LxiMdnsServiceListElement
    {
        internal LxiMdnsServiceType m_serviceType;
        internal LxiMdnsServiceListElement* m_nextElement;
    }

    /// <summary>One reported service instance, linked from s_firstServiceInstance.</summary>
    internal unsafe struct LxiMdnsServiceInstance
    {
        internal int m_instanceID;
        internal IntPtr m_mdnsServiceRef;
        internal int m_mdnsServiceSocket;
        internal LxiMdnsServiceInstance* m_nextServiceInstance;
        internal LxiMdnsServiceChangedEventArgsRoot m_serviceChangedEventArgs;
    }

    /// <summary>Holds the instance's event args through a GC handle.</summary>
    internal struct LxiMdnsServiceChangedEventArgsRoot
    {
        private IntPtr m_handle;

        internal LxiMdnsServiceChangedEventArgs Target
        {
            get { return m_handle == IntPtr.Zero ? null : (LxiMdnsServiceChangedEventArgs)GCHandle.FromIntPtr(m_handle).Target; }
            set
            {
                Free();
                if (value != null)
                    m_handle = GCHandle.ToIntPtr(GCHandle.Alloc(value));
            }
        }

        internal int AdapterIndex { get { return Target.AdapterIndex; } }
        internal LxiMdnsService Service { get { return Target.Service; } }

        internal void Free()
        {
            if (m_handle != IntPtr.Zero)
                GCHandle.FromIntPtr(m_handle).Free();
            m_handle = IntPtr.Zero;
        }
    }

    internal static unsafe class Module1
    {
        /// <summary>Allocates a zeroed structure (operator new).</summary>
        internal static T* New<T>() where T : unmanaged
        {
            T* p = (T*)Marshal.AllocHGlobal(sizeof(T));
            *p = default(T);
            return p;
        }

        internal static void delete(void* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        /// <summary>Destructor of a service instance: releases its event args.</summary>
        internal static void DestroyServiceInstance(LxiMdnsServiceInstance* p)
        {
            p->m_serviceChangedEventArgs.Free();
        }

        /// <summary>Destructor of a browse-list element: it holds nothing to release.</summary>
        internal static void DestroyServiceListElement(LxiMdnsServiceListElement* p)
        {
        }

        /// <summary>dnssd's socket of a DNSServiceRef. The managed browse holds no DNSServiceRef, and dnssd answers -1
        /// for a null one.</summary>
        internal static int DNSServiceRefSockFD(IntPtr sdRef)
        {
            return -1;
        }
    }
}
