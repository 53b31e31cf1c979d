/*
 * The chassis module's start-up parts (namespace ConnectionExpert.Client.Chassis): the commands that
 * show the chassis screens, the chassis navigation descriptors, the handler that turns the server's
 * chassis and PXI address publications into the module's events, and the SFP information the chassis
 * view offers for each module.
 */
namespace ConnectionExpert.Client.Chassis
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ConnectionExpert.Client.Components.Chassis;
    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Framework;
    using Connectivity.Common;
    using Connectivity.Presentation;
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>Registers the commands that bring up the chassis screens and their navigation descriptors.</summary>
    public class ChassisCommandsProvider : IChassisCommandsProvider
    {
        private readonly IServiceProvider mServiceProvider;
        private readonly ICommandRepository mCommandRepository;
        private readonly ICommandDescriptorRepository mDescriptorRepository;

        public ChassisCommandsProvider(IServiceProvider serviceProvider, ICommandRepository commandRepository, ICommandDescriptorRepository descriptorRepository)
        {
            mServiceProvider = serviceProvider;
            mCommandRepository = commandRepository;
            mDescriptorRepository = descriptorRepository;
        }

        /// <summary>
        /// Each command resolves its screen only when it runs. The trigger manager is cast with as,
        /// so if it isn't an IChassisOperation, Show gets null and does nothing. Register returns
        /// the repository, which lets the calls chain.
        /// </summary>
        public void Initialize()
        {
            mCommandRepository
                .Register("ShowChassisDetails", new DelegateCommand(() => Show(mServiceProvider.GetService<ChassisDetailViewModel>())))
                .Register("ShowChassisRenumber", new DelegateCommand(() => Show(mServiceProvider.GetService<ChassisRenumberViewModel>())))
                .Register("ShowChassisTriggers", new DelegateCommand(() => Show(mServiceProvider.GetService<IChassisTriggerManager>() as IChassisOperation)))
                .Register("ShowHideChassisTree", new DelegateCommand(() =>
                {
                    // Passes the opposite of the descriptor's IsSelected: a missing or unselected
                    // descriptor gives ToggleChassisTree(true), and a selected one gives false.
                    var descriptor = mDescriptorRepository.GetDescriptor("ShowHideChassisTree");
                    mServiceProvider.GetService<IChassisManager>().ToggleChassisTree(descriptor == null || !descriptor.IsSelected);
                }));

            // The first three descriptors share the ChassisNavigation group that Show walks to
            // mark the current screen. The hidden tree toggle is in ChassisPreNavigation, so Show
            // never changes its IsSelected.
            mDescriptorRepository
                .Register(new CommandDescriptor { Name = "ShowChassisDetails", CommandName = "ShowChassisDetails", Group = "ChassisNavigation", Location = 100,
                    Text = SR.GetString("LabelChassisContent"), Description = SR.GetString("TooltipChassisContentTab") })
                .Register(new CommandDescriptor { Name = "ShowChassisRenumber", CommandName = "ShowChassisRenumber", Group = "ChassisNavigation", Location = 200,
                    Text = SR.GetString("LabelChassisRenumber"), Description = SR.GetString("TooltipChassisNumbersTab") })
                .Register(new CommandDescriptor { Name = "ShowChassisTriggers", CommandName = "ShowChassisTriggers", Group = "ChassisNavigation", Location = 300,
                    Text = SR.GetString("LabelTriggerReservation"), Description = SR.GetString("TooltipChassisTriggersTab") })
                .Register(new CommandDescriptor { Name = "ShowHideChassisTree", CommandName = "ShowHideChassisTree", Group = "ChassisPreNavigation", IsVisible = false,
                    Text = SR.GetString("ShowChassisTree") });
        }

        /// <summary>Makes the screen the chassis manager's content, for the selected chassis, and the manager the main content.</summary>
        private void Show(IChassisOperation operation)
        {
            var manager = mServiceProvider.GetService<IChassisManager>();
            // A null operation or a missing manager leaves the selection, the content and the host
            // unchanged.
            if (operation == null || manager == null)
            {
                return;
            }

            foreach (var descriptor in mDescriptorRepository.GetDescriptorsByGroup("ChassisNavigation"))
            {
                // Only the descriptor whose mapped service resolves to this same instance is
                // selected. If the provider handed out a new object on each call, no navigation
                // descriptor would be selected.
                descriptor.IsSelected = ReferenceEquals(mServiceProvider.GetService(OperationType(descriptor.CommandName)), operation);
            }

            // Copied before Load so the screen loads for the chassis picked in the tree. With no
            // chassis selected, the operation keeps the number and model it already had.
            if (manager.SelectedChassis != null)
            {
                operation.ChassisNumber = manager.SelectedChassis.ChassisNumber;
                operation.RawModel = manager.SelectedChassis.RawModel;
            }

            manager.CurrentContent = operation;
            var host = mServiceProvider.GetService<IMainContentHost>();
            if (host != null)
            {
                host.Content = manager;
            }

            // Load runs last, after the screen is already the manager's content and the manager is
            // in the host, if a host is registered.
            operation.Load();
        }

        private static Type OperationType(string commandName)
        {
            // Maps a command name back to the service type that Show compares against. For
            // example, ShowChassisTriggers gives IChassisTriggerManager, and any other name,
            // ShowChassisDetails included, gives ChassisDetailViewModel.
            return commandName == "ShowChassisRenumber" ? typeof(ChassisRenumberViewModel)
                : commandName == "ShowChassisTriggers" ? typeof(IChassisTriggerManager) : typeof(ChassisDetailViewModel);
        }
    }

    /// <summary>Passes the server's chassis and instrument publications on as the module's events.</summary>
    public class ServerNotificationHandler
    {
        private readonly ICommunicationClient mClient;
        private readonly IEventAggregator mEventAggregator;

        public ServerNotificationHandler(ICommunicationClient client, IEventAggregator eventAggregator)
        {
            mClient = client;
            mEventAggregator = eventAggregator;
        }

        public void Initialize()
        {
            // Nothing reaches the event aggregator until this has run, and nothing here
            // unsubscribes again.
            mClient.Subscribe("ChassisChanges", OnChassisChanged);
            mClient.Subscribe(KnownConstants.AceApiInstrumentChanges_Publication, OnAddressesChanged);
        }

        private void OnChassisChanged(string topic, IResponseBody body)
        {
            var metadata = body?.GetMetadata();
            // A missing body or missing metadata still publishes, with an empty array, so
            // subscribers always get a sequence of zero or one model.
            var models = metadata == null ? new RawChassisModel[0] : new[] { metadata.ToModel() };
            mEventAggregator.GetEvent<ChassisChangedEvent>().Publish(models);
        }

        private void OnAddressesChanged(string topic, IResponseBody body)
        {
            var metadata = body?.GetMetadata();
            var address = metadata == null ? null : ObjectExtensionsProxy.ToAddress(metadata);
            // A null address publishes an empty array and a PXI address publishes a one-element
            // array. Any other address publishes nothing at all.
            if (address == null || address.IsPxi)
            {
                mEventAggregator.GetEvent<AddressesChangedEvent>().Publish(address == null ? new RawAddressModel[0] : new[] { address });
            }
        }

        private static class ObjectExtensionsProxy
        {
            public static RawAddressModel ToAddress(IMetaDictionary metadata)
            {
                return ConnectionExpert.Framework.Internal.ObjectExtensions.ToModel<RawAddressModel>(metadata);
            }
        }
    }

    /// <summary>The soft front panels of each module model, as the server's driver-update publication lists them.</summary>
    public class DefaultSfpInfoRepository : ISfpInfoRepository
    {
        /// <summary>
        /// Replaced as a whole on each driver-update publication and locked on itself, so a reader
        /// never sees it half-filled.
        /// </summary>
        private readonly List<RawSfpModel> mSfps = new List<RawSfpModel>();

        public DefaultSfpInfoRepository(ICommunicationClient client)
        {
            // Subscribes at construction, so GetSfps returns nothing until the first publication
            // after this point.
            client.Subscribe(KnownConstants.AceDriverUpdateNotifications_Publication, OnDriverUpdated);
        }

        public IEnumerable<RawSfpModel> GetSfps(string modelNumber)
        {
            lock (mSfps)
            {
                // Model numbers match ignoring case, so "ab12" finds "AB12", and a null
                // modelNumber matches only entries whose ModelNumber is null. ToList copies the
                // matches inside the lock, so callers enumerate a snapshot.
                return mSfps.Where(s => string.Equals(s.ModelNumber, modelNumber, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        private void OnDriverUpdated(string topic, IResponseBody body)
        {
            var sfps = body?.GetMetadata()?.GetMetaList("SfpDrivers");
            // A publication without metadata or without an SfpDrivers list keeps the previous
            // entries.
            if (sfps == null)
            {
                return;
            }

            lock (mSfps)
            {
                mSfps.Clear();
                // Entries that don't convert to a RawSfpModel are dropped.
                mSfps.AddRange(sfps.Select(ConnectionExpert.Framework.Internal.ObjectExtensions.ToModel<RawSfpModel>).Where(s => s != null));
            }
        }
    }
}
