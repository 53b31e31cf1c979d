using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Connectivity.Common;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>
    /// A server plug-in: registers its services, then configures itself once every component has registered.
    /// </summary>
    public abstract class ServerComponent : IExtension
    {
        public virtual void ConfigureServices(IServiceCollection services)
        {
        }

        public virtual void Configure(IExtensionBuilder builder)
        {
        }
    }

    /// <summary>
    /// The server components of one assembly.
    /// </summary>
    public class AssemblyExtensionProvider : IExtensionProvider
    {
        private readonly Assembly mAssembly;

        public AssemblyExtensionProvider(Assembly assembly)
        {
            mAssembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
        }

        public IEnumerable<Type> GetExtensionTypes()
        {
            return GetComponentTypes(mAssembly);
        }

        internal static IEnumerable<Type> GetComponentTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            return types.Where(t => typeof(ServerComponent).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.IsPublic).ToList();
        }
    }

    /// <summary>
    /// The server components of every DLL in a folder whose assembly its security policy accepts.
    /// The policy is asked with the assembly and its public-key token (hex, empty when unsigned).
    /// </summary>
    public class DirectoryExtensionProvider : IExtensionProvider
    {
        private readonly string mFolder;
        private readonly ExtensionSecurityPolicy mPolicy;

        public DirectoryExtensionProvider(string folder, ExtensionSecurityPolicy policy)
        {
            mFolder = folder;
            mPolicy = policy;
        }

        public ILogger Logger { get; set; }

        public IServiceProvider ServiceProvider { get; set; }

        public IEnumerable<Type> GetExtensionTypes()
        {
            var result = new List<Type>();
            if (string.IsNullOrEmpty(mFolder) || !Directory.Exists(mFolder))
            {
                Log(l => l.LogInformation("Component folder {0} does not exist.", mFolder));
                return result;
            }
            if (mPolicy != null && mPolicy.ServiceProvider == null)
            {
                mPolicy.ServiceProvider = ServiceProvider;
            }
            foreach (var file in Directory.GetFiles(mFolder, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var assembly = Assembly.LoadFrom(file);
                    var token = GetPublicKeyToken(assembly.GetName());
                    if (mPolicy == null || !mPolicy.IsValid(assembly, token))
                    {
                        Log(l => l.LogWarning("Component assembly {0} is refused by its security policy.", file));
                        continue;
                    }
                    var types = AssemblyExtensionProvider.GetComponentTypes(assembly).ToList();
                    Log(l => l.LogInformation("Loaded {0} component(s) from {1}.", types.Count, file));
                    result.AddRange(types);
                }
                catch (Exception ex)
                {
                    Log(l => l.LogError("Unable to load component assembly {0}: {1}", file, ex.Message));
                }
            }
            return result;
        }

        internal static string GetPublicKeyToken(AssemblyName name)
        {
            var token = name.GetPublicKeyToken();
            return token == null ? string.Empty : string.Concat(token.Select(b => b.ToString("x2")));
        }

        private void Log(Action<ILogger> write)
        {
            if (Logger != null)
            {
                write(Logger);
            }
        }
    }

    /// <summary>
    /// The components of several providers, in the order of the providers.
    /// </summary>
    public class CompositeExtensionProvider : IExtensionProvider
    {
        public CompositeExtensionProvider(params IExtensionProvider[] providers)
        {
            Providers = new List<IExtensionProvider>(providers ?? new IExtensionProvider[0]);
        }

        public List<IExtensionProvider> Providers { get; }

        public IEnumerable<Type> GetExtensionTypes()
        {
            var result = new List<Type>();
            Providers.ForEach(p => result.AddRange(p.GetExtensionTypes().Where(t => !result.Contains(t))));
            return result;
        }
    }

    /// <summary>
    /// Accepts an assembly only when it carries a public key whose token is the token it is checked for
    /// (parameters: the assembly, then the token it is registered under).
    /// </summary>
    public class StrongNameSecurityPolicy : ExtensionSecurityPolicy
    {
        public override bool IsValid(params object[] parameters)
        {
            if (parameters == null || parameters.Length < 2)
            {
                return false;
            }
            var expected = parameters[1] as string;
            if (string.IsNullOrEmpty(expected))
            {
                return false;
            }
            AssemblyName name = null;
            var assembly = parameters[0] as Assembly;
            if (assembly != null)
            {
                name = assembly.GetName();
            }
            else if (parameters[0] is string && File.Exists((string)parameters[0]))
            {
                name = AssemblyName.GetAssemblyName((string)parameters[0]);
            }
            if (name == null)
            {
                return false;
            }
            var publicKey = name.GetPublicKey();
            return publicKey != null && publicKey.Length > 0
                && string.Equals(DirectoryExtensionProvider.GetPublicKeyToken(name), expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Configuration of component loading.
    /// </summary>
    public static class ComponentConfigurationExtensions
    {
        public const string CustomSecurityPolicyTypeKey = "CustomSecurityPolicyType";
        /// <summary>
        /// The policy type for unsigned custom components, named (assembly-qualified) in configuration;
        /// the strong-name policy, which refuses unsigned assemblies, when none is named or it cannot be found.
        /// </summary>
        public static Type GetCustomSecurityPolicyType(this IConfiguration configuration)
        {
            var typeName = configuration == null ? null : configuration.GetValue(CustomSecurityPolicyTypeKey, string.Empty);
            var type = string.IsNullOrEmpty(typeName) ? null : Type.GetType(typeName, false);
            return type != null && typeof(ExtensionSecurityPolicy).IsAssignableFrom(type) ? type : typeof(StrongNameSecurityPolicy);
        }
    }
}
