/*
 * Keeps one IOProxy per identity string. GetIOProxy builds a proxy the first time an identity is
 * asked for, using a remote client from the injected factory, and caches it. RemoveIOProxy takes
 * the proxy out of the cache and disposes it. The dictionary is concurrent, so callers on
 * different threads can share one manager.
 */
using System;
using System.Collections.Concurrent;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework.IO;
using ConnectionExpert.Server.Components.InteractiveIO;

namespace ConnectionExpert.Server.Components.InteractiveIO
{
    public class IOProxyManager : IIOProxyManager
    {
        ILogger mLogger;
        IIORemoteClientFactory mIORemoteClientFactory;

        /// <summary>
        /// Holds the live proxies by identity; an entry stays here until RemoveIOProxy takes it out
        /// and disposes it.
        /// </summary>
        ConcurrentDictionary<string, IIOProxy> mIOProxyDict = new ConcurrentDictionary<string, IIOProxy>();

        public IOProxyManager(ILoggerFactory loggerFactory, IIORemoteClientFactory ioRemoteClientFactory)
        {
            mLogger = loggerFactory.CreateLogger<IIOProxyManager>();
            if (ioRemoteClientFactory == null)
                throw new ArgumentNullException(nameof(ioRemoteClientFactory));
            this.mIORemoteClientFactory = ioRemoteClientFactory;
        }

        public bool Contains(string identity)
        {
            if (string.IsNullOrEmpty(identity))
                return false;

            return mIOProxyDict.ContainsKey(identity);
        }

        public IIOProxy GetIOProxy(string identity)
        {
            IIOProxy retProxy = null;

            try
            {
                // A null or empty identity creates nothing, and null is returned.
                if (!string.IsNullOrEmpty(identity))
                {
                    if (!mIOProxyDict.TryGetValue(identity, out retProxy))
                    {
                        var ioRemoteClient = mIORemoteClientFactory.GetRemoteKeysightVisaClient();
                        retProxy = new IOProxy(mLogger, ioRemoteClient);

                        // Two threads can both miss in TryGetValue and each build a proxy.
                        // GetOrAdd keeps whichever was stored first, and the losing thread
                        // disposes its own proxy and returns the stored one, so an identity never
                        // has two live proxies.
                        var storedProxy = mIOProxyDict.GetOrAdd(identity, retProxy);
                        if (!ReferenceEquals(storedProxy, retProxy))
                        {
                            retProxy.Dispose();
                            retProxy = storedProxy;
                        }

                    }
                }
            }
            catch (Exception exp)
            {
                // The exception is logged and handled here rather than rethrown. If the factory or
                // the IOProxy constructor threw, retProxy is still null and null is returned.
                mLogger.LogError("Failed to create IO-Proxy");
                exp.Handle(mLogger, "");
            }

            return retProxy;
        }

        public void RemoveIOProxy(string identity)
        {
            IIOProxy ioProxy;
            // Only the caller whose TryRemove succeeds disposes the proxy, so it is disposed once.
            // An identity that is not cached is ignored.
            if (mIOProxyDict.TryRemove(identity, out ioProxy))
            {
                ioProxy.Dispose();
            }
        }
    }
}
