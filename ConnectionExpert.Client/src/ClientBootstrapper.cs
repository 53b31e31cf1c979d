/*
 * The client's bootstrapper: the shared client services (commands, resources, events, busy
 * indicator, notifications, main content, dialogs, data pool, external tools), the service locator,
 * the settings file, and the client components of every assembly beside the program. The API service
 * is the IApiService implementation found among those assemblies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Connectivity.Presentation;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client
{
    public class ClientBootstrapper : Bootstrapper
    {
        /// <summary>
        /// One folder serves both as the base path of the settings file and as the folder scanned
        /// for component assemblies.
        /// </summary>
        private readonly string mFolder;

        public ClientBootstrapper(string folder = null)
        {
            // Null means the program's own folder, the application domain's base directory.
            mFolder = folder ?? AppDomain.CurrentDomain.BaseDirectory;
        }

        protected override IConfiguration CreateConfiguration()
        {
            // The true argument makes appsettings.json optional, so a missing file gives an empty
            // configuration instead of an error.
            return new ConfigurationBuilder().SetBasePath(mFolder).AddJsonFile("appsettings.json", true).Build();
        }

        protected override void ConfigureServices(IServiceCollection services)
        {
            // The base registrations come first, and each TryAdd below adds a service only when
            // none is registered for its type yet, so earlier registrations win.
            base.ConfigureServices(services);
            // The lambda reads Builder.ServiceProvider only when a locator is asked for, so it
            // uses whatever provider Builder holds at that time.
            ServiceLocator.SetLocatorProvider(() => new DefaultServiceLocator(Builder.ServiceProvider));

            services.TryRegisterInstance<IEventAggregator>(new EventAggregator());
            services.TryAddSingleton<ICommandRepository, DefaultCommandRepository>();
            services.TryAddSingleton<ICommandDescriptorRepository, DefaultCommandDescriptorRepository>();
            services.TryAddSingleton<IResourceContainer, DefaultResourceContainer>();
            services.TryAddSingleton<IBusyIndicateService, DefaultBusyIndicateService>();
            services.TryAddSingleton<INotificationMessageRepository, DefaultNotificationMessageRepository>();
            services.TryAddSingleton<IMainContentHost, DefaultMainContentHost>();
            services.TryAddSingleton<IDialogVisualizer, DefaultDialogVisualizer>();
            services.TryAddSingleton<IDataPool, DefaultDataPool>();
            services.TryAddSingleton<ExternalApp>();

            // The assemblies come in sorted file-path order, so when several hold a public
            // concrete IApiService class, the first such type of the first assembly is taken; with
            // none, no API service is registered.
            var apiService = ComponentAssemblies().SelectMany(Types).FirstOrDefault(Implements<IApiService>);
            if (apiService != null)
            {
                services.TryAdd(new ServiceDescriptor(typeof(IApiService), apiService, ServiceLifetime.Singleton));
            }
        }

        protected override IExtensionProvider CreateExtensionProvider()
        {
            // Scans the folder again, separately from the scan made in ConfigureServices.
            return new ClientComponentProvider(ComponentAssemblies());
        }

        /// <summary>The program's own assemblies: the DLLs beside it whose names start as the client's do.</summary>
        private IEnumerable<Assembly> ComponentAssemblies()
        {
            // The paths of the three patterns are sorted case-insensitively, so the load order
            // does not depend on the order in which the file system lists files.
            return Directory.GetFiles(mFolder, "ConnectionExpert.*.dll").Concat(Directory.GetFiles(mFolder, "Dorbelio.*.dll"))
                .Concat(Directory.GetFiles(mFolder, "ConnectionExpert.*.exe"))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Select(f =>
                {
                    // A file that cannot be loaded as an assembly yields null and is filtered out
                    // below, together with this bootstrapper's own assembly, so one bad file does
                    // not stop the start.
                    try
                    {
                        return Assembly.LoadFrom(f);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                })
                .Where(a => a != null && a != typeof(ClientBootstrapper).Assembly)
                .ToList();
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the exception still carries the loadable ones,
                // with nulls in place of the failed types.
                return ex.Types.Where(t => t != null);
            }
        }

        /// <summary>Whether the type is a public class of T that can be made; false when it cannot be loaded.</summary>
        private static bool Implements<T>(Type type)
        {
            try
            {
                // Type.IsPublic is true only for top-level public types, so nested classes are
                // never matched, nor are interfaces, abstract classes or internal classes.
                return typeof(T).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract && type.IsPublic;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        /// <summary>The public client components of the assemblies.</summary>
        private sealed class ClientComponentProvider : IExtensionProvider
        {
            private readonly IEnumerable<Assembly> mAssemblies;

            public ClientComponentProvider(IEnumerable<Assembly> assemblies)
            {
                mAssemblies = assemblies;
            }

            public IEnumerable<Type> GetExtensionTypes()
            {
                // Distinct drops a type met twice, and ToList evaluates the scan once per call.
                return mAssemblies.SelectMany(Types).Where(Implements<ClientComponent>).Distinct().ToList();
            }
        }
    }
}
