/*
 * Registration helpers on IServiceCollection. Every registration is a singleton unless its name
 * says Transient. A Try... call keeps the registration that is already there.
 */
using System;

namespace Connectivity.Common
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection TryRegisterInstance<TService>(this IServiceCollection services, TService instance)
        {
            // Passes a null name, so the instance takes the same path as the named overload but
            // without a name.
            return services.TryRegisterInstance(null, instance);
        }

        public static IServiceCollection TryRegisterInstance<TService>(this IServiceCollection services, string name, TService instance)
        {
            // Builds the descriptor from the ready-made instance rather than an implementation
            // type, sets the name on it, and returns the same collection so calls can be chained.
            services.TryAdd(new ServiceDescriptor(typeof(TService), instance) { Name = name });
            return services;
        }

        /// <summary>
        /// Uses TService as both service and implementation type, so it gives the same descriptor
        /// as TryAddSingleton&lt;TService&gt;.
        /// </summary>
        public static IServiceCollection TryRegisterType<TService>(this IServiceCollection services) where TService : class
        {
            return services.TryAddSingleton<TService, TService>();
        }

        /// <summary>
        /// The TryRegister names are aliases: each forwards to the TryAdd overload of the matching
        /// lifetime and adds nothing of its own.
        /// </summary>
        public static IServiceCollection TryRegisterType<TService, TImplementation>(this IServiceCollection services) where TImplementation : TService
        {
            return services.TryAddSingleton<TService, TImplementation>();
        }

        public static IServiceCollection TryRegisterTypeTransient<TService>(this IServiceCollection services) where TService : class
        {
            return services.TryAddTransient<TService, TService>();
        }

        public static IServiceCollection TryRegisterTypeTransient<TService, TImplementation>(this IServiceCollection services) where TImplementation : TService
        {
            return services.TryAddTransient<TService, TImplementation>();
        }

        public static IServiceCollection TryAddSingleton<TService>(this IServiceCollection services) where TService : class
        {
            return services.TryAddSingleton<TService, TService>();
        }

        /// <summary>
        /// Every generic singleton TryAdd path ends here; the descriptor comes from
        /// ServiceDescriptor.Singleton and no name is set on it.
        /// </summary>
        public static IServiceCollection TryAddSingleton<TService, TImplementation>(this IServiceCollection services) where TImplementation : TService
        {
            services.TryAdd(ServiceDescriptor.Singleton<TService, TImplementation>());
            return services;
        }

        public static IServiceCollection TryAddTransient<TService>(this IServiceCollection services) where TService : class
        {
            return services.TryAddTransient<TService, TService>();
        }

        /// <summary>
        /// The transient counterpart, reached by both TryRegisterTypeTransient overloads and by
        /// TryAddTransient&lt;TService&gt;.
        /// </summary>
        public static IServiceCollection TryAddTransient<TService, TImplementation>(this IServiceCollection services) where TImplementation : TService
        {
            services.TryAdd(ServiceDescriptor.Transient<TService, TImplementation>());
            return services;
        }

        /// <summary>
        /// Calls Add rather than TryAdd, so it does not defer to a registration already present for
        /// TService.
        /// </summary>
        public static IServiceCollection AddSingleton<TService, TImplementation>(this IServiceCollection services) where TImplementation : TService
        {
            services.Add(ServiceDescriptor.Singleton<TService, TImplementation>());
            return services;
        }

        /// <summary>Registers the implementation under the name, replacing one registered there before.</summary>
        public static IServiceCollection Add<TService, TImplementation>(this IServiceCollection services, string name, ServiceLifetime lifetime = ServiceLifetime.Singleton) where TImplementation : TService
        {
            // The caller chooses the lifetime, which defaults to singleton, and the name is set on
            // the descriptor whatever it is, null included.
            services.Add(new ServiceDescriptor(typeof(TService), typeof(TImplementation), lifetime) { Name = name });
            return services;
        }

        /// <summary>
        /// Takes the service type at runtime, and nothing here checks that the instance is
        /// assignable to serviceType.
        /// </summary>
        public static IServiceCollection AddSingleton(this IServiceCollection services, Type serviceType, object instance)
        {
            services.Add(new ServiceDescriptor(serviceType, instance));
            return services;
        }

        public static IServiceCollection AddTransient<TService>(this IServiceCollection services) where TService : class
        {
            services.Add(ServiceDescriptor.Transient<TService, TService>());
            return services;
        }

        /// <summary>Adds one more implementation of the service, unnamed (one per implementation) or under a name.</summary>
        public static IServiceCollection TryAddEnumerable<TService, TImplementation>(this IServiceCollection services, string name = null) where TImplementation : TService
        {
            return services.TryAddEnumerable(typeof(TService), typeof(TImplementation), name, ServiceLifetime.Singleton);
        }

        public static IServiceCollection TryAddEnumerableTransient<TService, TImplementation>(this IServiceCollection services, string name = null) where TImplementation : TService
        {
            return services.TryAddEnumerableTransient(typeof(TService), typeof(TImplementation), name);
        }

        public static IServiceCollection TryAddEnumerableTransient(this IServiceCollection services, Type serviceType, Type implementationType, string name)
        {
            // The Type-based form accepts types known only at runtime and shares the private
            // helper below, with a transient lifetime.
            return services.TryAddEnumerable(serviceType, implementationType, name, ServiceLifetime.Transient);
        }

        /// <summary>
        /// Every enumerable registration passes through here, and this is the only place that sets
        /// Enumerable on a descriptor; its callers differ only in lifetime.
        /// </summary>
        private static IServiceCollection TryAddEnumerable(this IServiceCollection services, Type serviceType, Type implementationType, string name, ServiceLifetime lifetime)
        {
            services.TryAdd(new ServiceDescriptor(serviceType, implementationType, lifetime) { Name = name, Enumerable = true });
            return services;
        }

        /// <summary>Registers a singleton <see cref="ILoggerFactory"/> and a default <see cref="ILogger"/> made by it.</summary>
        public static IServiceCollection AddLogging(this IServiceCollection services)
        {
            services.TryAdd(ServiceDescriptor.Singleton<ILoggerFactory, LoggerFactory>());
            // A factory builds the logger and resolves ILoggerFactory only when ILogger itself is
            // resolved, so the factory registration that TryAdd kept, including one the caller
            // made earlier, is the one that creates the logger named Default.
            services.TryAdd(new ServiceDescriptor(typeof(ILogger), sp => sp.GetService<ILoggerFactory>().CreateLogger("Default"), ServiceLifetime.Singleton));
            return services;
        }
    }

    public static class ServiceProviderServiceExtensions
    {
        public static T GetService<T>(this IServiceProvider provider)
        {
            // Works on any provider; the cast throws InvalidCastException for a wrong type, and
            // for a value-type T a missing service (null) throws NullReferenceException on
            // unboxing.
            return (T)provider.GetService(typeof(T));
        }

        public static T GetService<T>(this IServiceProvider provider, string name)
        {
            // Unlike the unnamed overload, this needs a provider that supports names, which
            // AsNamed enforces.
            return (T)AsNamed(provider).GetService(typeof(T), name);
        }

        public static System.Collections.Generic.IEnumerable<T> GetServices<T>(this IServiceProvider provider)
        {
            // Cast is lazy, so an element of the wrong type fails only while the result is
            // enumerated, not at this call.
            return System.Linq.Enumerable.Cast<T>(AsNamed(provider).GetServices(typeof(T)));
        }

        public static bool IsRegistered<T>(this IServiceProvider provider, string name)
        {
            return AsNamed(provider).IsRegistered(typeof(T), name);
        }

        /// <summary>
        /// Guards the name-aware helpers: a null provider throws ArgumentNullException, and one
        /// that does not implement INamedServiceProvider throws NotSupportedException instead of
        /// returning a default.
        /// </summary>
        private static INamedServiceProvider AsNamed(IServiceProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            return provider as INamedServiceProvider
                ?? throw new NotSupportedException("The provider does not come from a Connectivity.Common service collection.");
        }
    }
}
