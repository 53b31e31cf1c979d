// Stand-in for the IVI configuration server COM interop (Ivi.ConfigServer.Interop; COM class
// EBC90D48-10D2-4E40-AE35-C993E127B815). No COM here: the store is read from its XML file.
// Only the members the IVI driver component (ConnectionExpert.Server.Components.IviDriver) calls. The master store is the file
// <IviStandardRootDir>\Data\IviConfigurationStore.xml, the root dir read from HKLM\SOFTWARE\IVI (Mono's registry).
// File form read: <IviConfigStore><IviSoftwareModule><Name/><Description/><ProgID/><ModulePath32/><ModulePath64/>
// <SupportedInstrumentModels/><AssemblyQualifiedClassName/><IviPublishedAPI><Name/><Type/><MajorVersion/><MinorVersion/>
// </IviPublishedAPI>...</IviSoftwareModule>...</IviConfigStore> (elements found at any depth).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Ivi.ConfigServer.Interop
{
    public interface IIviPublishedAPI
    {
        string Name { get; }
        string Type { get; }
        int MajorVersion { get; }
        int MinorVersion { get; }
    }

    public interface IIviSoftwareModule2
    {
        string Name { get; }
        string Description { get; }
        string ProgID { get; }
        string ModulePath32 { get; }
        string ModulePath64 { get; }
        string SupportedInstrumentModels { get; }
        string AssemblyQualifiedClassName { get; }
        IEnumerable PublishedAPIs { get; }
    }

    [Guid("EBC90D48-10D2-4E40-AE35-C993E127B815")]
    public class IviConfigStore
    {
        private readonly List<IIviSoftwareModule2> mModules = new List<IIviSoftwareModule2>();

        /// <summary>The master store file, or empty when the IVI root dir is not registered.</summary>
        public string MasterLocation
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IVI"))
                {
                    var root = key == null ? null : key.GetValue("IviStandardRootDir") as string;
                    return string.IsNullOrEmpty(root) ? string.Empty : Path.Combine(Path.Combine(root, "Data"), "IviConfigurationStore.xml");
                }
            }
        }

        /// <summary>
        /// In this stub this is a plain list with no lookup by name, unlike the IVI configuration
        /// server's software module collection, which also offers Count and an Item accessor.
        /// </summary>
        public IEnumerable SoftwareModules { get { return mModules; } }

        /// <summary>Loads the store file; throws like the COM server when it is missing or malformed.</summary>
        public void Deserialize(string path)
        {
            var document = XDocument.Load(path);
            mModules.Clear();
            foreach (var element in document.Descendants("IviSoftwareModule"))
            {
                var apis = new List<IIviPublishedAPI>();
                foreach (var api in element.Descendants("IviPublishedAPI"))
                {
                    apis.Add(new PublishedApi(Text(api, "Name"), Text(api, "Type"), Number(api, "MajorVersion"), Number(api, "MinorVersion")));
                }
                mModules.Add(new SoftwareModule
                {
                    Name = Text(element, "Name"),
                    Description = Text(element, "Description"),
                    ProgID = Text(element, "ProgID"),
                    ModulePath32 = Text(element, "ModulePath32"),
                    ModulePath64 = Text(element, "ModulePath64"),
                    SupportedInstrumentModels = Text(element, "SupportedInstrumentModels"),
                    AssemblyQualifiedClassName = Text(element, "AssemblyQualifiedClassName"),
                    PublishedAPIs = apis
                });
            }
        }

        private static string Text(XElement parent, string name)
        {
            var child = parent.Element(name);
            return child == null ? string.Empty : child.Value.Trim();
        }

        private static int Number(XElement parent, string name)
        {
            int value;
            return int.TryParse(Text(parent, name), out value) ? value : 0;
        }

        private sealed class SoftwareModule : IIviSoftwareModule2
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string ProgID { get; set; }
            public string ModulePath32 { get; set; }
            public string ModulePath64 { get; set; }
            public string SupportedInstrumentModels { get; set; }
            public string AssemblyQualifiedClassName { get; set; }
            public IEnumerable PublishedAPIs { get; set; }
        }

        private sealed class PublishedApi : IIviPublishedAPI
        {
            public PublishedApi(string name, string type, int major, int minor)
            {
                Name = name;
                Type = type;
                MajorVersion = major;
                MinorVersion = minor;
            }

            public string Name { get; }
            public string Type { get; }
            public int MajorVersion { get; }
            public int MinorVersion { get; }
        }
    }
}
