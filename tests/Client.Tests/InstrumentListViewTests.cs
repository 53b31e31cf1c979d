/*
 * Reads the instrument list's DataTemplate in the module's Generic.xaml as XML and checks the
 * command descriptors that the module registers, without running WPF. Generic and ListView read
 * the markup from the source tree. Commands builds a service provider, points the global service
 * locator at it and initializes the instruments command provider. The first test ties the
 * toolbar's bindings to named descriptors. The second runs the Gear group's shortcut commands and
 * reads the interface property that the tree's IsExpanded setter binds.
 */
using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml.Linq;
using ConnectionExpert.Client.Components;
using ConnectionExpert.Client.Components.Instruments;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using Connectivity.Common;
using Connectivity.Presentation;
using Microsoft.Practices.Prism.PubSubEvents;
using Xunit;

namespace Client.Tests
{
    /// The instrument list's view (ConnectionExpert.Client.Components.Instruments's Generic.xaml): the selected instrument's toolbar and the interfaces' folding.
    public class InstrumentListViewTests
    {
        /// <summary>
        /// XAML namespace of the module's own types, so that elements such as
        /// TreeViewSelectedBehavior and InstrumentToolbarConverter are matched by namespace as well
        /// as by local name.
        /// </summary>
        private static readonly XNamespace Local = "clr-namespace:" + typeof(InstrumentsComponent).Namespace;

        /// <summary>
        /// Walks four folders up from the test's output folder to reach the module's project, so
        /// the output must sit four levels below the folder that holds it; each call loads the file
        /// again.
        /// </summary>
        private static XElement Generic() => XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "ConnectionExpert.Client.Components.Instruments", "src", "Themes", "Generic.xaml"));

        /// <summary>
        /// Single throws unless exactly one top-level DataTemplate has a DataType containing
        /// ':MyInstrumentListViewModel}', the type name at the end of its markup extension.
        /// </summary>
        private static XElement ListView() => Generic().Elements()
            .Single(e => e.Name.LocalName == "DataTemplate" && e.Attribute("DataType").Value.Contains(":MyInstrumentListViewModel}"));

        /// The instruments module's commands as its component registers them, and the instrument list.
        private static IServiceProvider Commands()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.TryRegisterInstance<IEventAggregator>(new EventAggregator());
            services.TryAddSingleton<ICommandRepository, DefaultCommandRepository>();
            services.TryAddSingleton<ICommandDescriptorRepository, DefaultCommandDescriptorRepository>();
            services.TryAddSingleton<IResourceContainer, DefaultResourceContainer>();
            services.TryAddSingleton<IResourceProvider, DefaultResourceProvider>();
            services.TryAddSingleton<IAddInstrumentMapping, DefaultAddInstrumentsMapping>();
            services.TryAddSingleton<IInstrumentsCommandProvider, InstrumentsCommandProvider>();
            services.TryAddSingleton<ICopyService, ConnectionExpert.IoControlAbout.CopyService>();
            // Built by a factory that passes null for two constructor arguments, and kept as a
            // singleton so the list the tests fill is the same instance the provider hands out
            // later.
            services.Add(new ServiceDescriptor(typeof(MyInstrumentListViewModel), p => new MyInstrumentListViewModel(
                p, null, p.GetService<IEventAggregator>(), null, p.GetService<ILoggerFactory>()), ServiceLifetime.Singleton));
            services.AddTransient<InterfaceViewModel>();
            var provider = services.BuildServiceProvider();
            // Sets process-wide state: code that resolves through ServiceLocator reaches this
            // provider, and each call to Commands replaces the previous one.
            ServiceLocator.SetLocatorProvider(() => new DefaultServiceLocator(provider));
            provider.GetService<IResourceContainer>().Register(new ResourceManager("ConnectionExpert.Client.Components.Instruments.Properties.Resources", typeof(InstrumentsComponent).Assembly));
            // Called last, once the resources are in the container; the tests read the descriptor
            // repository only after this.
            provider.GetService<IInstrumentsCommandProvider>().Initialize();
            return provider;
        }

        /// The tree hands its selection to the list, the toolbar shows the list's SelectedItem through InstrumentToolbarConverter,
        /// and each button runs its descriptor's command on the instrument (the converter's Tag): each of the converter's
        /// descriptors names a registered command (IO monitor's named none).
        [Fact]
        public void SelectedInstrumentsToolbarRunsTheRegisteredCommands()
        {
            var view = ListView();
            Assert.Single(view.Descendants(Local + "TreeViewSelectedBehavior"));
            var toolbar = view.Descendants().Single(e => e.Name.LocalName == "ToolBar");
            Assert.Equal("{Binding SelectedItem, Converter={StaticResource InstrumentToolbar}}", toolbar.Attribute("ItemsSource").Value);
            Assert.NotNull(typeof(MyInstrumentListViewModel).GetProperty("SelectedItem"));
            // Attributes().Single() expects the converter element to carry only its resource key,
            // which must be InstrumentToolbar, the name used in the toolbar's binding.
            Assert.Contains(Generic().Elements(Local + "InstrumentToolbarConverter"), e => e.Attributes().Single().Value == "InstrumentToolbar");
            var button = toolbar.Descendants().Single(e => e.Name.LocalName == "Button");
            Assert.Equal(new[] { "{Binding Command}", "{Binding Tag}" }, new[] { button.Attribute("Command").Value, button.Attribute("CommandParameter").Value });

            var descriptors = Commands().GetService<ICommandDescriptorRepository>();
            foreach (var name in new[] { "Instrs_RefreshInstrument", "Instrs_EdithInstrument", "Instrs_RemoveInstrument", "Instrs_IIO", "Instrs_IOM", "Instrs_CE", "Instrs_BV", "Instrs_WebUI", "Instrs_SFP" })
            {
                Assert.True(descriptors.GetDescriptor(name).Command != null, name + " names no registered command");
            }
        }

        /// Ctrl+Alt+C / Ctrl+Alt+E: the main window binds the "Gear" descriptors' shortcuts to their commands, which fold and
        /// unfold the list's interfaces; the tree's items are expanded as the interface property the view binds.
        [Fact]
        public void CollapseAndExpandShortcutsFoldTheTreesInterfaces()
        {
            var setter = ListView().Descendants().Single(e => e.Name.LocalName == "Setter" && e.Attribute("Property").Value == "IsExpanded");
            // Takes the property name out of a value like {Binding IsExpanded}: Substring drops
            // the 9 characters of '{Binding ' and TrimEnd removes the closing brace.
            var expanded = typeof(InterfaceViewModel).GetProperty(setter.Attribute("Value").Value.Substring("{Binding ".Length).TrimEnd('}'));
            var provider = Commands();
            var intfc = provider.GetService<InterfaceViewModel>();
            provider.GetService<MyInstrumentListViewModel>().Interfaces.Add(intfc);
            // Each key joins the modifiers and the key, so Alt, Control with C gives 'Alt,
            // Control+C'; descriptors without a shortcut key are left out, and two with the same
            // combination would make ToDictionary throw.
            var shortcuts = provider.GetService<ICommandDescriptorRepository>().GetDescriptorsByGroup("Gear")
                .Where(d => !string.IsNullOrEmpty(d.ShortcutKey)).ToDictionary(d => d.ShortcutModifiers + "+" + d.ShortcutKey);

            // Collapse runs before expand, so the last assertion sees the expand command set the
            // property back to true after collapse cleared it.
            shortcuts["Alt, Control+C"].Command.Execute(null);
            Assert.False((bool)expanded.GetValue(intfc));
            shortcuts["Alt, Control+E"].Command.Execute(null);
            Assert.True((bool)expanded.GetValue(intfc));
        }
    }
}
