/*
 * The service container: a list of registrations (by service type and optional name) kept over a
 * Unity container that builds the objects. The provider stays live: registrations added after
 * BuildServiceProvider() are seen by later resolves. Named and enumerable registrations are kept;
 * an unnamed resolve falls back to the first unnamed enumerable registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using Unity.Lifetime;

namespace Connectivity.Common
{
    public enum ServiceLifetime
    {
        /// <summary>
        /// One instance per registration, kept by the container.
        /// </summary>
        Singleton,
        /// <summary>There are no scopes: one instance per registration, as a singleton.</summary>
        Scoped,
        /// <summary>
        /// A new instance on every resolve.
        /// </summary>
        Transient
    }

    public class ServiceDescriptor
    {
        public ServiceDescriptor(Type serviceType, Type implementationType, ServiceLifetime lifetime)
        {
            ServiceType = serviceType;
            ImplementationType = implementationType;
            Lifetime = lifetime;
        }

        /// <summary>
        /// An instance registration is always a singleton.
        /// </summary>
        public ServiceDescriptor(Type serviceType, object instance)
        {
            ServiceType = serviceType;
            ImplementationInstance = instance;
            Lifetime = ServiceLifetime.Singleton;
        }

        /// <summary>
        /// The factory gets this collection's provider, which is built on demand if
        /// BuildServiceProvider hasn't been called yet.
        /// </summary>
        public ServiceDescriptor(Type serviceType, Func<IServiceProvider, object> factory, ServiceLifetime lifetime)
        {
            ServiceType = serviceType;
            ImplementationFactory = factory;
            Lifetime = lifetime;
        }

        public Type ServiceType { get; }

        public Type ImplementationType { get; }

        public object ImplementationInstance { get; }

        public Func<IServiceProvider, object> ImplementationFactory { get; }

        public ServiceLifetime Lifetime { get; }

        /// <summary>The registration name; null for the default registration.</summary>
        public string Name { get; internal set; }

        /// <summary>
        /// This marks one of several implementations of a service. An unnamed one is registered in
        /// Unity under a name made from its implementation type.
        /// </summary>
        internal bool Enumerable { get; set; }

        public static ServiceDescriptor Singleton<TService, TImplementation>() where TImplementation : TService
        {
            return new ServiceDescriptor(typeof(TService), typeof(TImplementation), ServiceLifetime.Singleton);
        }

        public static ServiceDescriptor Transient<TService, TImplementation>() where TImplementation : TService
        {
            return new ServiceDescriptor(typeof(TService), typeof(TImplementation), ServiceLifetime.Transient);
        }
    }

    public interface IServiceCollection : IEnumerable<ServiceDescriptor>
    {
        /// <summary>Adds a registration; an unnamed one that is not enumerable replaces the default.</summary>
        void Add(ServiceDescriptor descriptor);

        /// <summary>Adds a registration unless one with the same key is there; returns whether it was added.</summary>
        bool TryAdd(ServiceDescriptor descriptor);

        /// <summary>
        /// The same provider is returned on every call.
        /// </summary>
        IServiceProvider BuildServiceProvider();
    }

    /// <summary>Lets the provider extensions reach named and enumerable registrations.</summary>
    internal interface INamedServiceProvider : IServiceProvider
    {
        /// <summary>
        /// This returns null when nothing is registered under that name.
        /// </summary>
        object GetService(Type serviceType, string name);

        IEnumerable<object> GetServices(Type serviceType);

        /// <summary>
        /// Only registrations are checked, so a class that Unity could build without a registration
        /// still reports false.
        /// </summary>
        bool IsRegistered(Type serviceType, string name);
    }

    public class ServiceCollection : IServiceCollection
    {
        /// <summary>
        /// This lock guards mDescriptors and mProvider; Unity resolves run outside it.
        /// </summary>
        private readonly object mLock = new object();
        private readonly List<ServiceDescriptor> mDescriptors = new List<ServiceDescriptor>();
        /// <summary>
        /// Unity holds one entry per service type and Unity name, so registering the same pair
        /// again replaces the entry.
        /// </summary>
        private readonly IUnityContainer mContainer = new UnityContainer();
        private ServiceProvider mProvider;

        public void Add(ServiceDescriptor descriptor)
        {
            lock (mLock)
            {
                if (!descriptor.Enumerable)
                {
                    // Only the old descriptor of the same type and name is dropped here. Register
                    // then overwrites the Unity entry, which has the same Unity name, so an Add of
                    // a default replaces it in both places.
                    mDescriptors.RemoveAll(d => d.ServiceType == descriptor.ServiceType && d.Name == descriptor.Name && !d.Enumerable);
                }

                Register(descriptor);
            }
        }

        public bool TryAdd(ServiceDescriptor descriptor)
        {
            lock (mLock)
            {
                if (Find(descriptor) != null)
                {
                    return false;
                }

                Register(descriptor);
                return true;
            }
        }

        public IServiceProvider BuildServiceProvider()
        {
            lock (mLock)
            {
                if (mProvider == null)
                {
                    // The provider is built only once. The provider and this collection register
                    // themselves through TryAdd, so an earlier registration of either type is
                    // kept.
                    mProvider = new ServiceProvider(this);
                    TryAdd(new ServiceDescriptor(typeof(IServiceProvider), mProvider));
                    TryAdd(new ServiceDescriptor(typeof(IServiceCollection), this));
                    // The new provider is also made ServiceLocator's default.
                    ServiceLocator.SetDefaultProvider(mProvider);
                }

                return mProvider;
            }
        }

        public IEnumerator<ServiceDescriptor> GetEnumerator()
        {
            lock (mLock)
            {
                // The list is copied under the lock, so adds made while a caller enumerates don't
                // disturb the enumeration.
                return mDescriptors.ToList().GetEnumerator();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // A named registration is keyed by its name; an unnamed enumerable one by its implementation;
        // any other unnamed one is the default and is skipped by a Try if any unnamed one exists.
        private ServiceDescriptor Find(ServiceDescriptor descriptor)
        {
            // Example: with a default service S registered, an unnamed enumerable S is refused.
            // With an enumerable S implemented by A registered, another enumerable A is refused,
            // but an enumerable B is added.
            return mDescriptors.FirstOrDefault(d => d.ServiceType == descriptor.ServiceType && d.Name == descriptor.Name
                && (descriptor.Name != null || !descriptor.Enumerable || !d.Enumerable || ImplementationOf(d) == ImplementationOf(descriptor)));
        }

        private static Type ImplementationOf(ServiceDescriptor d)
        {
            // A factory registration has neither field, so all unnamed enumerable factories of one
            // service share a null implementation and count as the same key.
            return d.ImplementationType ?? d.ImplementationInstance?.GetType();
        }

        private void Register(ServiceDescriptor d)
        {
            mDescriptors.Add(d);
            var key = UnityName(d);
            if (d.ImplementationInstance != null)
            {
                mContainer.RegisterInstance(d.ServiceType, key, d.ImplementationInstance, new ContainerControlledLifetimeManager());
            }
            else if (d.ImplementationFactory != null)
            {
                // The lambda asks for the provider at resolve time. Scoped and Singleton both
                // become container-controlled, and only Transient builds anew.
                mContainer.RegisterFactory(d.ServiceType, key, (c, t, n) => d.ImplementationFactory(BuildServiceProvider()),
                    d.Lifetime != ServiceLifetime.Transient ? (IFactoryLifetimeManager)new ContainerControlledLifetimeManager() : new TransientLifetimeManager());
            }
            else
            {
                mContainer.RegisterType(d.ServiceType, d.ImplementationType, key,
                    d.Lifetime != ServiceLifetime.Transient ? (ITypeLifetimeManager)new ContainerControlledLifetimeManager() : new TransientLifetimeManager());
            }

            // Constructor injection of the service type resolves the first unnamed enumerable
            // registration when there is no default one.
            if (key != null && d.Name == null && !mContainer.IsRegistered(d.ServiceType))
            {
                // A default registration added later under the null name replaces this fallback in
                // Unity.
                mContainer.RegisterFactory(d.ServiceType, (c, t, n) => c.Resolve(d.ServiceType, key));
            }
        }

        private static string UnityName(ServiceDescriptor d)
        {
            // A default registration gets null and becomes Unity's unnamed entry. Enumerable ones
            // get a distinct name per implementation, so they don't overwrite each other.
            return d.Name ?? (d.Enumerable ? "\u0001" + ImplementationOf(d)?.AssemblyQualifiedName : null);
        }

        internal object Resolve(Type serviceType, string name, bool named)
        {
            ServiceDescriptor descriptor;
            lock (mLock)
            {
                // A named lookup takes the latest registration with that name. An unnamed lookup
                // prefers the first default, and only then the first unnamed enumerable
                // registration.
                descriptor = named
                    ? mDescriptors.LastOrDefault(d => d.ServiceType == serviceType && d.Name == name)
                    : mDescriptors.FirstOrDefault(d => d.ServiceType == serviceType && d.Name == null && !d.Enumerable)
                      ?? mDescriptors.FirstOrDefault(d => d.ServiceType == serviceType && d.Name == null);
            }

            if (descriptor != null)
            {
                return mContainer.Resolve(serviceType, UnityName(descriptor));
            }

            // A name that was never registered gives null rather than falling through to the
            // building below.
            if (named)
            {
                return null;
            }

            // Example: a request for IEnumerable<IStartupAction> with nothing registered under
            // that type becomes an IStartupAction[] of every IStartupAction registration, named
            // ones included. The typed array is what lets a caller cast the result to
            // IEnumerable<T>.
            if (serviceType.IsGenericType && serviceType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                var itemType = serviceType.GetGenericArguments()[0];
                var items = ResolveAll(itemType).ToList();
                var array = Array.CreateInstance(itemType, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(items[i], i);
                }

                return array;
            }

            // A class nobody registered is built with its dependencies, as Unity does; null if it can't be.
            if (serviceType.IsClass && !serviceType.IsAbstract && !serviceType.IsPrimitive && serviceType != typeof(string))
            {
                try
                {
                    return mContainer.Resolve(serviceType);
                }
                catch (ResolutionFailedException)
                {
                    return null;
                }
            }

            // An interface, an abstract class, a primitive, a string or another value type that
            // isn't registered gives null.
            return null;
        }

        internal IEnumerable<object> ResolveAll(Type serviceType)
        {
            List<ServiceDescriptor> descriptors;
            lock (mLock)
            {
                // Every registration of the type counts, named and enumerable ones alike, in
                // registration order.
                descriptors = mDescriptors.Where(d => d.ServiceType == serviceType).ToList();
            }

            // The resolves run outside the lock, and a Transient registration yields a new
            // instance on each call.
            return descriptors.Select(d => mContainer.Resolve(serviceType, UnityName(d))).ToList();
        }

        internal bool IsRegistered(Type serviceType, string name)
        {
            lock (mLock)
            {
                // The match is exact on the name, so passing null checks only for unnamed
                // registrations.
                return mDescriptors.Any(d => d.ServiceType == serviceType && d.Name == name);
            }
        }

        private sealed class ServiceProvider : INamedServiceProvider
        {
            private readonly ServiceCollection mServices;

            public ServiceProvider(ServiceCollection services)
            {
                mServices = services;
            }

            public object GetService(Type serviceType)
            {
                return mServices.Resolve(serviceType, null, false);
            }

            public object GetService(Type serviceType, string name)
            {
                return mServices.Resolve(serviceType, name, true);
            }

            public IEnumerable<object> GetServices(Type serviceType)
            {
                return mServices.ResolveAll(serviceType);
            }

            public bool IsRegistered(Type serviceType, string name)
            {
                return mServices.IsRegistered(serviceType, name);
            }
        }
    }
}
