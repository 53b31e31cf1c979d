/*
 * Loads plug-in assemblies from a CustomIoAgents folder under the application base directory, in
 * two passes over the same service provider. UpdateTranslators scans this assembly and each
 * loadable DLL in the folder for concrete translator types, creates them and registers each one
 * with the translator service. LoadAndInitCustomAgents then walks the DLLs again and skips those
 * that contain a translator. For every other type that has a registered translator, it builds an
 * instance, translates it, applies the result to the SDI agent module and initializes the module.
 * Types with no registered translator are passed over, so the translator pass has to run first for
 * any agent to be set up.
 */
namespace ConnectionExpert.Server.Components.SDI
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Connectivity.Common;
    using ConnectionExpert.Framework;

    /// <summary>
    /// Core Service Provider Extension methods
    /// </summary>
    public static class ServiceProviderExtensions
    {
        /// <summary>
        /// Joined to the AppDomain base directory by GetCustomAgentsPath; both passes read this
        /// same folder.
        /// </summary>
        private const string CustomAgentDirPath = "CustomIoAgents";

        /// <summary>
        /// Will go through all assemblies in the agents directory with a load/init custom io agent method
        /// and run it on a core component then call initialize on the core component.
        /// </summary>
        /// <param name="serviceProvider">The service provider</param>
        /// <returns>The service provider</returns>
        public static IServiceProvider LoadAndInitCustomAgents(this IServiceProvider serviceProvider)
        {
            var logger = serviceProvider.GetService<ILoggerFactory>().CreateLogger(typeof(ServiceProviderExtensions).Name);

            var dir = GetCustomAgentsPath();
            // With no folder nothing is loaded and the provider is returned unchanged.
            if (!Directory.Exists(dir))
            {
                return serviceProvider;
            }

            var translatorSvr = serviceProvider.GetService<ICustomIoAgentTranslatorService>();

            foreach (var file in Directory.GetFiles(dir, "*.dll"))
            {
                Type[] allTypes;
                bool useTranslation = true;

                try
                {
                    // GetTypes can throw ReflectionTypeLoadException when some types cannot load;
                    // either catch below logs the file and moves on to the next DLL.
                    allTypes = Assembly.LoadFrom(file).GetTypes();

                    // A type assignable to the translator interface marks the assembly as a
                    // translator assembly, which the other pass handles, so its types are not set
                    // up as agents here.
                    if (allTypes.Where(t => typeof(Dorbelio.ConnectionExpert.CustomIoAgentTranslation.ICustomIoAgentTranslator).IsAssignableFrom(t)).FirstOrDefault() != null)
                    {
                        useTranslation = false;
                    }
                }
                catch (ReflectionTypeLoadException e)
                {
                    string message = string.Format("Custom agent load failure for {0}. ", file);
                    e.Handle(logger, message);
                    continue;
                }
                catch (Exception e)
                {
                    string message = string.Format("Custom agent load failure for {0}. ", file);
                    e.Handle(logger, message);
                    continue;
                }

                // Assemblies that contain a translator are not initialized as custom agents.
                if (useTranslation == true)
                {
                    InitializeCustomAgents(serviceProvider, translatorSvr, allTypes);
                }
            }

            return serviceProvider;
        }

        private static void InitializeCustomAgents(IServiceProvider container, ICustomIoAgentTranslatorService translatorSvr, Type[] allTypes)
        {
            var logger = container.GetService<ILoggerFactory>().CreateLogger(typeof(ServiceProviderExtensions).Name);

            foreach (var type in allTypes)
            {
                try
                {
                    // Each type gets its own try, so a failing type is logged and the rest of the
                    // assembly is still tried.
                    InitializeCustomAgent(container, translatorSvr, type);
                }
                catch (Exception e)
                {
                    string message = string.Format("Custom agent Initialize failure for {0}.", type.Name);
                    e.Handle(logger, message);
                }
            }

            return;
        }

        private static void InitializeCustomAgent(IServiceProvider container, ICustomIoAgentTranslatorService translatorSvr, Type t)
        {
            Dorbelio.ConnectionExpert.CustomIoAgentTranslation.ICustomIoAgentTranslator translator;
            // Types without a registered translator are skipped silently.
            if (translatorSvr.TryGetTranslator(t, out translator))
            {
                // Needs a public parameterless constructor; GetConstructor returns null otherwise,
                // and the resulting exception is logged by the caller for this type.
                object customCore = t.GetConstructor(new Type[0]).Invoke(null);
                Keysight.ConnectionExpert.Public.ICustomIoAgent initCore = translator.Translate(customCore);

                if (initCore != null)
                {
                    // The SDI module from the container is customized with the translated agent
                    // and then initialized; this repeats for each agent that translates to
                    // non-null.
                    var core = container.GetService<IoAgentModuleSdi>();
                    core.Customize(initCore);
                    core.Initialize();
                }
            }

            return;
        }

        /// <summary>
        /// Updates all available translators.
        /// This method finds all assemblies in the CustomIoAgents directory and translators in the service provider's executing assembly.
        /// </summary>
        /// <param name="provider">The services.</param>
        /// <returns>The service provider</returns>
        /// <exception cref="System.ArgumentNullException">The translator service is not available.</exception>
        public static IServiceProvider UpdateTranslators(this IServiceProvider provider)
        {
            var translationService = provider.GetService<ICustomIoAgentTranslatorService>();
            if (translationService == null)
            {
                // A missing service throws an ArgumentNullException with no parameter name.
                throw new ArgumentNullException();
            }

            // ToArray runs all assembly loading and translator construction before any translator
            // is registered.
            foreach (var translator in LoadIoAgentTranslators().ToArray())
            {
                translationService.SetTranslator(translator);
            }            

            return provider;
        }

        private static IEnumerable<Dorbelio.ConnectionExpert.CustomIoAgentTranslation.ICustomIoAgentTranslator> LoadIoAgentTranslators()
        {
            var dir = GetCustomAgentsPath();
            if (!Directory.Exists(dir))
            {
                // Without the folder, even this assembly's own translators are not returned.
                return Enumerable.Empty<Dorbelio.ConnectionExpert.CustomIoAgentTranslation.ICustomIoAgentTranslator>();
            }

            var assemblies = new List<Assembly>();
            var core = typeof(ServiceProviderExtensions).Assembly;
            // Deferred query; it runs when AddRange enumerates it, and failed loads come back null
            // and are filtered out.
            var files = Directory.GetFiles(dir, "*.dll")
                                 .Select(fileName => TryLoadAssembly(fileName))
                                 .Where(assembly => assembly != null);

            //Work on the core component and any extension assemblies in the agent directory
            assemblies.Add(core);
            assemblies.AddRange(files);

            // This assembly comes first, so its translators are registered before those of plug-in
            // DLLs.
            return assemblies.SelectMany(assembly => LoadCustomIoAgentTranslators(assembly));
        }

        private static Assembly TryLoadAssembly(string fileName)
        {
            try
            {
                // Loads the file, then loads it again by its assembly name into the current
                // domain; any failure gives null.
                return AppDomain.CurrentDomain.Load(Assembly.LoadFrom(fileName).GetName());
            }
            catch (Exception)
            {
                //The custom agent load will have logged and indicated the bad assembly, just proceed.
                return null;
            }
        }

        private static IEnumerable<Dorbelio.ConnectionExpert.CustomIoAgentTranslation.ICustomIoAgentTranslator> LoadCustomIoAgentTranslators(Assembly assembly)
        {
            var translators = new List<Dorbelio.ConnectionExpert.CustomIoAgentTranslation.ICustomIoAgentTranslator>();

            try
            {
                // Only concrete classes implementing the translator interface are created; an
                // exception from GetTypes or a constructor ends this assembly's scan but keeps the
                // translators made so far.
                foreach (Type type in assembly.GetTypes().Where(
                    type => typeof(Dorbelio.ConnectionExpert.CustomIoAgentTranslation.ICustomIoAgentTranslator).IsAssignableFrom(type) 
                            && !type.IsAbstract && !type.IsInterface))
                {
                    // Types with no public parameterless constructor are skipped.
                    var ctorInfo = type.GetConstructor(new Type[] { });
                    if (ctorInfo != null)
                    {
                        var translator = ctorInfo.Invoke(null) as Dorbelio.ConnectionExpert.CustomIoAgentTranslation.ICustomIoAgentTranslator;
                        translators.Add(translator);
                    }
                }
            }
            catch (Exception)
            {
                //The custom agent load will have logged and indicated the bad translator, just proceed.
            }

            return translators;
        }

        /// <summary>
        /// Gets the custom agents path.
        /// </summary>
        /// <returns>The path.</returns>
        private static string GetCustomAgentsPath()
        {
            string coreBaseDirPath = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(coreBaseDirPath, CustomAgentDirPath);
        }
    }
}
