/*
 * Checks how server extension types are found and vetted. The directory provider loads components
 * only from DLLs the security policy accepts, the strong-name policy accepts only the assembly's
 * own public key token, and the composite provider keeps its sources' order. With empty
 * configuration, the custom policy type is the strong-name one. NamePolicy records every IsValid
 * call and accepts a single assembly name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ConnectionExpert.Server.Components.DataStore;
using ConnectionExpert.Server.Components.Discovery;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using Xunit;

namespace ServerFramework.Tests
{
    public class ExtensionLoadingTests
    {
        /// <summary>Accepts one assembly name and records what it was asked.</summary>
        private sealed class NamePolicy : ExtensionSecurityPolicy
        {
            public readonly List<object[]> Asked = new List<object[]>();
            public string Accepted;

            public override bool IsValid(params object[] parameters)
            {
                Asked.Add(parameters);
                // parameters[0] must be an Assembly; the second argument is only recorded, and the
                // test checks it.
                return ((Assembly)parameters[0]).GetName().Name == Accepted;
            }
        }

        [Fact]
        public void DirectoryProviderLoadsComponentsOfAcceptedDllsOnly()
        {
            // A new folder for each run; both component assemblies are copied into it.
            var folder = Path.Combine(Path.GetTempPath(), "sf-components-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var type in new[] { typeof(DataStoreComponent), typeof(InstrumentDiscoveryComponent) })
            {
                File.Copy(type.Assembly.Location, Path.Combine(folder, Path.GetFileName(type.Assembly.Location)));
            }
            var policy = new NamePolicy { Accepted = typeof(DataStoreComponent).Assembly.GetName().Name };

            var types = new DirectoryExtensionProvider(folder, policy).GetExtensionTypes().ToList();

            Assert.Equal(new[] { typeof(DataStoreComponent).FullName }, types.Select(t => t.FullName).ToArray());
            // Two DLLs were copied, so the policy was asked twice, each time with an empty second
            // argument; only DataStoreComponent's assembly passed.
            Assert.Equal(2, policy.Asked.Count);
            Assert.All(policy.Asked, p => Assert.Equal(string.Empty, p[1]));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StrongNamePolicyAcceptsOnlyTheTokenTheAssemblyCarries()
        {
            var policy = new StrongNameSecurityPolicy();
            var signed = typeof(Xunit.Assert).Assembly;
            // The token as lowercase hex, two digits per byte, so the byte 0x0A becomes "0a".
            var token = string.Concat(signed.GetName().GetPublicKeyToken().Select(b => b.ToString("x2")));

            Assert.True(policy.IsValid(signed, token));
            // A token that differs from the assembly's is rejected, as is an empty token for the
            // component assembly below.
            Assert.False(policy.IsValid(signed, "7a01cdb2a9131f73"));
            Assert.False(policy.IsValid(typeof(DataStoreComponent).Assembly, string.Empty));
        }

        [Fact]
        public void CompositeProviderKeepsSourceOrderAndCustomPolicyDefaultsToStrongName()
        {
            var composite = new CompositeExtensionProvider(new AssemblyExtensionProvider(typeof(InstrumentDiscoveryComponent).Assembly),
                new AssemblyExtensionProvider(typeof(DataStoreComponent).Assembly));
            // Types come in the order of the sources given, not in the order of their assembly
            // names.
            Assert.Equal(new[] { typeof(InstrumentDiscoveryComponent), typeof(DataStoreComponent) }, composite.GetExtensionTypes().ToArray());
            // An empty configuration yields StrongNameSecurityPolicy as the custom policy type.
            Assert.Equal(typeof(StrongNameSecurityPolicy), new ConfigurationBuilder().Build().GetCustomSecurityPolicyType());
        }
    }
}
