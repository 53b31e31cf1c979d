/*
 * Shared pieces of the instrument screens: menu item state, the connection-test state, the
 * auto-discovery settings of an interface, the instrument list settings, the agent-to-name and
 * agent-to-command tables, and the event published when an edited device was saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using Connectivity.Presentation;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.InstrumentShared
{
    public class MenuItemStatusDescriptor
    {
        public bool IsEnabled { get; set; } = true;

        public bool IsVisible { get; set; } = true;
    }

    /// <summary>Whether a connection test runs.</summary>
    public class ConnectionTestViewModel : ViewModel
    {
        private bool mIsTesting;

        public bool IsTesting
        {
            get { return mIsTesting; }
            private set
            {
                if (mIsTesting != value)
                {
                    mIsTesting = value;
                    OnPropertyChanged(nameof(IsTesting));
                }
            }
        }

        public void BeginTesting()
        {
            IsTesting = true;
        }

        public void EndTesting()
        {
            IsTesting = false;
        }
    }

    /// <summary>Something whose dirty state can be reset.</summary>
    public interface IStatusReseter
    {
        void ResetStatus();
    }

    /// <summary>The auto-discovery and auto-poll settings of an interface, with the note they give.</summary>
    public class AutoDiscoveryInfoViewModel : ViewModel
    {
        private bool mIsEnabled = true;
        private bool mIsAutoScanEnabled;
        private bool mAutoDiscovery;
        private bool mAutoPoll;
        private bool mAutoPollOverride;
        private string mMessage;

        public bool IsEnabled { get { return mIsEnabled; } set { Set(ref mIsEnabled, value, nameof(IsEnabled)); } }

        public bool IsAutoScanEnabled { get { return mIsAutoScanEnabled; } set { Set(ref mIsAutoScanEnabled, value, nameof(IsAutoScanEnabled)); } }

        public bool AutoDiscovery { get { return mAutoDiscovery; } set { Set(ref mAutoDiscovery, value, nameof(AutoDiscovery)); } }

        public bool AutoPoll { get { return mAutoPoll; } set { Set(ref mAutoPoll, value, nameof(AutoPoll)); } }

        public bool AutoPollOverride { get { return mAutoPollOverride; } set { Set(ref mAutoPollOverride, value, nameof(AutoPollOverride)); } }

        public string Message { get { return mMessage; } private set { Set(ref mMessage, value, nameof(Message)); } }

        /// <summary>Tells whether the interface looks for instruments by itself.</summary>
        public void UpdateMessage()
        {
            Message = !IsEnabled ? string.Empty
                : AutoDiscovery || (IsAutoScanEnabled && (AutoPoll || AutoPollOverride)) ? "Auto discovery is on" : "Auto discovery is off";
        }

        private void Set<T>(ref T field, T value, string name)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(name);
            }
        }
    }

    /// <summary>The instrument list's saved settings (configuration section InstrumentListSetting).</summary>
    public class IntrumentListSettings
    {
        public bool ShowFilter { get; set; }

        public bool ShowNotes { get; set; }

        public List<InterfaceSectionSetting> InterfaceSettings { get; set; } = new List<InterfaceSectionSetting>();

        /// <summary>The interface sections shown when no settings are saved: LAN first, then the others, all expanded.</summary>
        public static List<InterfaceSectionSetting> DefaultInterfaceSettings()
        {
            return new[] { "IoAgentTcpip", "IoAgentGpibPci", "IoAgentGpibUsb", "IoAgentUsb", "IoAgentAsrl", "IoAgentPxi" }
                .Select((name, i) => new InterfaceSectionSetting { Name = name, IsExpended = true, Position = i })
                .ToList();
        }
    }

    public class InterfaceSectionSetting
    {
        public string Name { get; set; }

        public bool IsExpended { get; set; }

        public int Position { get; set; }
    }

    /// <summary>The headers and friendly address names the io-agents' devices are shown with.</summary>
    public interface IAgentDeviceTranslation
    {
        string GetHeader(string agentName);

        string GetFriendlyName(string agentId, RawAddressModel address);

        IAgentDeviceTranslation RegisterHeader(string agentName, string header);

        IAgentDeviceTranslation RegisterFriendlyName(string agentId, Func<RawAddressModel, string> friendlyNameCreator);
    }

    /// <summary>Which command adds instruments to an interface of an io-agent.</summary>
    public interface IAddInstrumentMapping
    {
        string GetAddInstrumentsCommandName(string agentId);

        IAddInstrumentMapping Register(string agentId, string addInstrumentsCommandName);
    }

    /// <summary>Published when an edited instrument or interface was saved.</summary>
    public class RawInstrumentChangedEvent : PubSubEvent<InstrumentMetadata>
    {
    }
}
