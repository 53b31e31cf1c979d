/*
 * A process-wide access point to the application's services, for code that is not built by the
 * container (converters, behaviours, static helpers).
 */
using System;
using System.Collections.Generic;

namespace Connectivity.Common
{
    /// <summary>
    /// Adds no members; it gives the object returned by Current its own type.
    /// </summary>
    public interface IServiceLocator : IServiceProvider
    {
    }

    /// <summary>
    /// Forwards every call to the wrapped provider; the named members are explicit implementations,
    /// reached through the INamedServiceProvider casts in the extension helpers, and each casts the
    /// wrapped provider in turn, which throws if that provider is not name-aware.
    /// </summary>
    public class DefaultServiceLocator : IServiceLocator, INamedServiceProvider
    {
        private readonly IServiceProvider mProvider;

        public DefaultServiceLocator(IServiceProvider provider)
        {
            mProvider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public object GetService(Type serviceType)
        {
            return mProvider.GetService(serviceType);
        }

        object INamedServiceProvider.GetService(Type serviceType, string name)
        {
            return ((INamedServiceProvider)mProvider).GetService(serviceType, name);
        }

        IEnumerable<object> INamedServiceProvider.GetServices(Type serviceType)
        {
            return ((INamedServiceProvider)mProvider).GetServices(serviceType);
        }

        bool INamedServiceProvider.IsRegistered(Type serviceType, string name)
        {
            return ((INamedServiceProvider)mProvider).IsRegistered(serviceType, name);
        }
    }

    public static class ServiceLocator
    {
        /// <summary>
        /// Holds a factory rather than a locator, so Current calls it on every access and may hand
        /// out a different locator each time.
        /// </summary>
        private static Func<IServiceLocator> mLocatorProvider;

        public static IServiceLocator Current
        {
            get
            {
                if (mLocatorProvider == null)
                {
                    throw new InvalidOperationException("ServiceLocator.SetLocatorProvider must be called first.");
                }

                return mLocatorProvider();
            }
        }

        public static void SetLocatorProvider(Func<IServiceLocator> locatorProvider)
        {
            // Replaces any earlier setting unconditionally, and passing null makes Current throw
            // again.
            mLocatorProvider = locatorProvider;
        }

        /// <summary>The first provider a process builds is the locator until one is set.</summary>
        internal static void SetDefaultProvider(IServiceProvider provider)
        {
            var locator = new DefaultServiceLocator(provider);
            // The swap is atomic and happens only while no provider is set, so the first caller
            // wins and this method never overwrites an explicit SetLocatorProvider; locators built
            // by later calls are discarded.
            System.Threading.Interlocked.CompareExchange(ref mLocatorProvider, () => locator, null);
        }
    }
}
