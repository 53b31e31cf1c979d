/*
 * The policy for unsigned component assemblies (the custom policy that CompositeSecurityPolicy falls back to when an
 * assembly carries no public-key token; named in ServerConfigurations.json under CustomSecurityPolicyType). It accepts
 * an assembly whose name is the namespace of the server's components or lies under it
 * (ConnectionExpert.Server.Components.*), and refuses every other one.
 */
using System;
using System.Reflection;
using ConnectionExpert.Server.Components;
using Connectivity.Common;

namespace ConnectionExpert.Server
{
    public class ComponentNamespaceSecurityPolicy : ExtensionSecurityPolicy
    {
        private static readonly string ComponentNamespace = typeof(DefaultStartupComponent).Namespace;

        public override bool IsValid(params object[] parameters)
        {
            var assembly = parameters != null && parameters.Length > 0 ? parameters[0] as Assembly : null;
            if (assembly == null)
            {
                return false;
            }

            var name = assembly.GetName().Name;
            return string.Equals(name, ComponentNamespace, StringComparison.Ordinal)
                || name.StartsWith(ComponentNamespace + ".", StringComparison.Ordinal);
        }
    }
}
