/*
 * Builds and registers the commands for the instruments area of the UI. Command descriptors carry
 * names, labels, groups, icons and shortcuts and go into the descriptor repository. The executable
 * delegate commands go into the command repository under string keys, and descriptors refer to
 * those keys through CommandName. The constructor only stores dependencies and fills the
 * agent-to-add-command mapping; nothing is registered until Initialize runs the Register methods
 * in sequence. Most commands resolve their view models from the service provider when they
 * execute, initialize or bind them from the argument, and show them as dialogs. Others call the
 * API service or launch external tools. The same key strings link descriptors, commands and the
 * mapping, so a key changed in one place must be changed everywhere it appears.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Practices.Prism.PubSubEvents;
using Connectivity.Presentation;
using Connectivity.Common;

using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Client;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class InstrumentsCommandProvider : IInstrumentsCommandProvider
    {
        #region members
        /// <summary>
        /// Every command body resolves its view models, dialogs and services through this provider
        /// at execution time, so most dependencies are looked up when a command runs, not when it
        /// is registered.
        /// </summary>
        private IServiceProvider mServiceProvider;
        /// <summary>
        /// Receives the executable commands keyed by name. The interface add-instrument commands
        /// also read from it through GetCommand, using the key returned by the add-instrument
        /// mapping.
        /// </summary>
        private ICommandRepository mCommandRepository;
        /// <summary>
        /// Receives all descriptors. The main-host command also reads its own descriptor back by
        /// name to mark it selected.
        /// </summary>
        private ICommandDescriptorRepository mCommandDescriptorRepository;
        private readonly ILogger mLogger;
        private readonly IResourceProvider mResourceProvider;
        /// <summary>
        /// Maps an IO agent name to the key of the command that adds an instrument on that agent.
        /// It is filled in the constructor and read by the interface add-instrument commands, both
        /// the list and the Detail variants.
        /// </summary>
        private readonly IAddInstrumentMapping mAddInstrumentMapping;
        /// <summary>
        /// Used only by the CopyVisaAddress command to put the chosen address string on the
        /// clipboard.
        /// </summary>
        private readonly ICopyService mCopyService;
        #endregion


        #region constructor
        /// <summary>
        /// Five dependencies are checked before any field is assigned: the service provider,
        /// command repository, descriptor repository, logger factory and resource provider. Any of
        /// them being null throws ArgumentNullException with that parameter's name. The agent
        /// mappings are then registered at once, so they exist before Initialize wires up the
        /// commands that read them.
        /// </summary>
        public InstrumentsCommandProvider(IServiceProvider serviceProvider,
                                   ICommandRepository commandRepository,
                                   ICommandDescriptorRepository commandDescriptorRepository,
                                   IResourceProvider resourceProvider,
                                   IAddInstrumentMapping addInstrumentMapping,
                                   ILoggerFactory loggerFactory,
                                   ICopyService copyService)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            if (commandRepository == null)
            {
                throw new ArgumentNullException("commandRepository");
            }

            if (commandDescriptorRepository == null)
            {
                throw new ArgumentNullException("commandDescriptorRepository");
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            if (resourceProvider == null)
            {
                throw new ArgumentNullException("resourceProvider");
            }

            mServiceProvider = serviceProvider;
            mCommandRepository = commandRepository;
            mCommandDescriptorRepository = commandDescriptorRepository;
            mResourceProvider = resourceProvider;
            
            this.mAddInstrumentMapping = addInstrumentMapping;
            // The logger is created with this type as its category. Only the two SFP launch
            // commands write to it.
            mLogger = loggerFactory.CreateLogger<InstrumentsCommandProvider>();

            this.mCopyService = copyService;

            // These pairs are read by the interface add-instrument commands. Both GPIB agents map
            // to the same GPIB add command, and every target key is registered as a command in
            // RegisterAddDevicesCommand. When the mapping yields a null or empty name for an
            // agent, those commands return without doing anything.
            this.mAddInstrumentMapping.Register("IoAgentTcpip", "Instrs_AddLanInstr");
            this.mAddInstrumentMapping.Register("IoAgentGpibPci", "Instrs_AddGpibInstr");
            this.mAddInstrumentMapping.Register("IoAgentGpibUsb", "Instrs_AddGpibInstr");
            this.mAddInstrumentMapping.Register("IoAgentAsrl", "Instrs_AddAsrlInstr");
        }
        #endregion

        #region cmdprovider interface

        /// <summary>
        /// Registers every command and descriptor, and must be called after construction because
        /// the constructor registers none of them. The RegisterInterfaceContextMenuCommands name
        /// does not appear here; the interface menu is registered by
        /// RegisterInterfaceContextMenuCommands through the call below, and instrument commands by
        /// RegisterInstrumentContextMenuCommaands.
        /// </summary>
        public void Initialize()
        {
            RegisterMainHostCommand();
            RegisterAddDevicesCommand();
            RegisterRefreshCommand();
            RegisterUpdateDriverCommand();
            RegisterUpdateFpgaCommand();
            RegisterIdentifyChassisCommand();

            // RegisterInstrumentContextMenuCommaands registers the instrument commands: refresh,
            // edit, remove, copy address and aliases. RegisterInstrumentContextMenuCommands,
            // called later, only adds labelled menu descriptors that point at those keys, so the
            // two spellings are different methods.
            RegisterInterfaceContextMenuCommands();
            RegisterInstrumentContextMenuCommaands();

            // A descriptor with only a name, used as a menu separator. It has no command key.
            mCommandDescriptorRepository.Register(new SeperatorCommandDescriptor() { Name = "Instrs_Separator" });

            RegisterSpecificInstrumentToolbarCommands();
            RegisterLanInstrumentNavigationCommands();
            RegisterInstrumentContextMenuCommands();
            RegisterAliasEditCommand();
        }
        #endregion

        #region private methods
        /// <summary>
        /// The content host is resolved once, here, and captured by the lambda. The list view model
        /// is resolved again on every execution. The command parameter is a model name string,
        /// which TrySelect receives after the list has been made the main content.
        /// </summary>
        private void RegisterMainHostCommand()
        {
            IMainContentHost mainContentHost = mServiceProvider.GetService<IMainContentHost>();

            var cmd = new DelegateCommand<string>(
                (string modelName) =>
                {
                    // Instrument Manager will be the main content
                    MyInstrumentListViewModel vm = mServiceProvider.GetService<MyInstrumentListViewModel>();

                    mainContentHost.Content = vm;
                    vm.TrySelect(modelName);

                    // Highlight the instrument manager button/tab
                    var commandDescriptor = mCommandDescriptorRepository.GetDescriptor("ShowIntrumentManager");
                    // Looked up when the command executes, by which time the registration below
                    // has normally happened. If no descriptor is found, the highlight is skipped
                    // and the command still switches the content.
                    if (commandDescriptor != null)
                    {
                        commandDescriptor.IsSelected = true;
                    }
                });

            mCommandRepository.Register("ShowIntrumentManager", cmd);
            // The descriptor shares the key "ShowIntrumentManager" with the command, and its label
            // comes from the resource entry LabelInstrumentManager.
            mCommandDescriptorRepository.Register(new CommandDescriptor
            {
                Name = "ShowIntrumentManager",
                CommandName = "ShowIntrumentManager",
                Text = mResourceProvider.GetString("LabelInstrumentManager")
            });
        }

        /// <summary>
        /// Builds the add-devices menu: one parent descriptor with eight child descriptors. It then
        /// registers the commands that add or edit instruments and interfaces, plus the expand and
        /// collapse shortcut commands. Each add or edit command resolves its own view model type
        /// when it runs. If the service provider yields none, the command returns silently.
        /// Otherwise it initializes the view model with the DeviceModel argument and opens it
        /// through ShowInDialog.
        /// </summary>
        private void RegisterAddDevicesCommand()
        {
            CommandDescriptor addDevicesCd = new CommandDescriptor()
            {
                Name = "Instrs_AddDevices",
                CommandName = "Instrs_AddDevices",
                Symbol = "&#xf067;",
            };

            // Child names are the agent name followed directly by the label. For example,
            // "IoAgentTcpip" and "LAN instrument" give "IoAgentTcpipLAN instrument". Group places
            // each child in either the instrument group or the interface group, and Location gives
            // it a number within that group.
            CommandDescriptor addLanInstrumentCmd = new CommandDescriptor()
            {
                Name = string.Format("{0}{1}", "IoAgentTcpip", "LAN instrument"),
                CommandName = "Instrs_AddLanInstr",
                Group = "AddEditInstrumentGroup",
                Location = 100
            };

            CommandDescriptor addGpibInstrumentCmd = new CommandDescriptor()
            {
                Name = string.Format("{0}{1}", "IoAgentGpibUsb", "GPIB instrument"),
                CommandName = "Instrs_AddGpibInstr",
                Group = "AddEditInstrumentGroup",
                Location = 300
            };

            CommandDescriptor addSerialCmd = new CommandDescriptor()
            {
                Name = string.Format("{0}", "IoAgentAsrl"),
                CommandName = "Instrs_AddAsrlInstr",
                Group = "AddEditInterfaceGroup",
                Location = 200
            };

            CommandDescriptor addLanInterfaceCmd = new CommandDescriptor()
            {
                Name = string.Format("{0}{1}", "IoAgentTcpip", "LAN interface"),
                CommandName = "Instrs_AddLanIntfc",
                Group = "AddEditInterfaceGroup",
                Location = 100
            };

            CommandDescriptor addGpibVxiInterfaceCmd = new CommandDescriptor()
            {
                Name = string.Format("{0}{1}", "IoAgentGpibVxi", "GPIB-VXI interface"),
                CommandName = "Instrs_AddGpibVxiIntfc",
                Group = "AddEditInterfaceGroup",
                Location = 200
            };

            CommandDescriptor addRemoteGpibInterfaceCmd = new CommandDescriptor
            {
                Name = string.Format("{0}{1}", "IoAgentGpibRemote", "Remote GPIB interface"),
                CommandName = "Instrs_AddRmtGpibIntfc",
                Group = "AddEditInterfaceGroup",
                Location = 500
            };

            CommandDescriptor addRemoteUsbInterfaceCmd = new CommandDescriptor
            {
                Name = string.Format("{0}{1}", "IoAgentUsbRemote", "Remote USB interface"),
                CommandName = "Instrs_AddRmtUsbIntfc",
                Group = "AddEditInterfaceGroup",
                Location = 600
            };
           
            CommandDescriptor addRemoteSerialInterfaceCmd = new CommandDescriptor
            {
                Name = string.Format("{0}{1}", "IoAgentAsrlRemote", "Remote serial instrument"),
                CommandName = "Instrs_AddRmtAsrlIntfc",
                Group = "AddEditInterfaceGroup",
                Location = 400
            };

            // Add, Edit Instrument and Interface
            addDevicesCd.Children.Add(addLanInstrumentCmd);
            // The children are attached to the parent in this order. Each child is also registered
            // on its own below, after the parent, so GetDescriptor can find it by name as well as
            // through the parent's Children.
            addDevicesCd.Children.Add(addGpibInstrumentCmd);
            addDevicesCd.Children.Add(addSerialCmd);
            addDevicesCd.Children.Add(addLanInterfaceCmd);
            addDevicesCd.Children.Add(addGpibVxiInterfaceCmd);
            addDevicesCd.Children.Add(addRemoteGpibInterfaceCmd);
            addDevicesCd.Children.Add(addRemoteUsbInterfaceCmd);
            addDevicesCd.Children.Add(addRemoteSerialInterfaceCmd);

            mCommandDescriptorRepository
                .Register(addDevicesCd)
                .Register(addLanInstrumentCmd)
                .Register(addGpibInstrumentCmd)
                .Register(addSerialCmd)
                .Register(addLanInterfaceCmd)
                .Register(addGpibVxiInterfaceCmd)
                .Register(addRemoteGpibInterfaceCmd)
                .Register(addRemoteUsbInterfaceCmd)
                .Register(addRemoteSerialInterfaceCmd);

            // Neither of these descriptors is visible as a menu item. They carry the shortcuts
            // Alt+Control+C, which collapses all interfaces in the instrument list, and
            // Alt+Control+E, which expands them. Their commands are registered at the end of the
            // chain below.
            var expandCollapse = new CommandDescriptor()
            {
                Group = "Gear",
                Name = "CollapseAllInterfaces",
                CommandName = "CollapseAllInterfaces",
                IsVisible = false,
                ShortcutKey = "C",
                ShortcutModifiers = "Alt, Control",
            };

            var expandInterfaces = new CommandDescriptor()
            {
                Group = "Gear",
                Name = "ExpendAllInterfaces",
                CommandName = "ExpendAllInterfaces",
                IsVisible = false,
                ShortcutKey = "E",
                ShortcutModifiers = "Alt, Control"
            };

            // register only
            mCommandDescriptorRepository
                .Register(expandCollapse)
                .Register(expandInterfaces);

            // Each lambda asks the service provider for its view model on every execution. Whether
            // that returns a fresh instance or a shared one depends on how the type is registered.
            // Initialize returns the view model, which lets ShowInDialog be chained.
            mCommandRepository
                .Register("Instrs_AddLanInstr", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        // show lan instrument add edit form
                        var viewModel = mServiceProvider.GetService<LanInstrumentEditViewModel>();
                        if (viewModel == null)
                        {
                            return;
                        }

                        viewModel
                            .Initialize(model)
                            .ShowInDialog(560, 640);
                    }))

                .Register("Instrs_AddGpibInstr", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {                        
                        var viewModel = mServiceProvider.GetService<GpibInstrumentEditViewModel>();
                        if (viewModel == null)
                        {
                            return;
                        }

                        viewModel
                           .Initialize(model)
                           .ShowInDialog(600, 720);
                    }))

                .Register("Instrs_AddAsrlInstr", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        var vm = mServiceProvider.GetService<SerialInstrumentEditViewModel>();
                        if (vm == null)
                        {
                            return;
                        }

                        vm.Initialize(model)
                            .ShowInDialog(600, 720);
                    }))

                .Register("Instrs_AddLanIntfc", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        // show lan interface add/edit form
                        var viewModel = mServiceProvider.GetService<LanInterfaceEditViewModel>();
                        if (viewModel == null)
                        {
                            return;
                        }

                        viewModel
                           .Initialize(model)
                           .ShowInDialog(600, 720);
                    }))

                .Register("Instrs_AddRmtAsrlIntfc", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        var editor = mServiceProvider.GetService<RemoteSerialEditViewModel>();
                        if (editor == null)
                        {
                            return;
                        }

                        editor.Initialize(model)
                            .ShowInDialog(710, 800);
                    }))

                .Register("Instrs_AddRmtGpibIntfc", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        var editor = mServiceProvider.GetService<RemoteGpibEditViewModel>();
                        if (editor == null)
                        {
                            return;
                        }

                        editor.Initialize(model)
                            .ShowInDialog(710, 800);
                    }))

                .Register("Instrs_AddRmtUsbIntfc", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        var editor = mServiceProvider.GetService<RemoteUsbEditViewModel>();
                        if (editor == null)
                        {
                            return;
                        }

                        editor.Initialize(model)
                            .ShowInDialog(710, 800);
                    }))

                .Register("Instrs_EditGpibPciIntfac", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        var viewModel = mServiceProvider.GetService<GpibPciEditViewModel>();
                        if (viewModel == null)
                        {
                            return;
                        }

                        viewModel
                            .Initialize(model)
                            .ShowInDialog(600, 720);
                    }))

                .Register("Instrs_EditGpibNiIntfac", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        var viewModel = mServiceProvider.GetService<GpibNiEditViewModel>();
                        if (viewModel == null)
                        {
                            return;
                        }

                        viewModel
                            .Initialize(model)
                            .ShowInDialog(600, 720);
                    }))

                .Register("Instrs_EditGpibUsbIntfac", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        var viewModel = mServiceProvider.GetService<GpibUsbEditViewModel>();
                        if (viewModel == null)
                        {
                            return;
                        }

                        viewModel
                            .Initialize(model)
                            .ShowInDialog(600, 720);
                    }))
                    
                .Register("Instrs_EditVxiFirewireIntfac", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        var viewModel = mServiceProvider.GetService<VxiFirewireEditViewModel>();
                        if (viewModel == null)
                        {
                            return;
                        }

                        viewModel
                            .Initialize(model)
                            .ShowInDialog(600, 720);
                    }))

                .Register("Instrs_AddGpibVxiIntfc", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        // The add command here and the edit command under
                        // "Instrs_EditGpibVxiIntfac" below both open
                        // GpibVxiInterfaceEditViewModel. They differ only in their key and in the
                        // DeviceModel they are given.
                        var viewModel = mServiceProvider.GetService<GpibVxiInterfaceEditViewModel>();
                        if (viewModel == null)
                        {
                            return;
                        }

                        viewModel
                            .Initialize(model)
                            .ShowInDialog(600, 720);
                    }))

                .Register("Instrs_EditGpibVxiIntfac", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        var viewModel = mServiceProvider.GetService<GpibVxiInterfaceEditViewModel>();
                        if (viewModel == null)
                        {
                            return;
                        }

                        viewModel
                            .Initialize(model)
                            .ShowInDialog(600, 720);
                    }))

                .Register("Instrs_EditGpibVxiIntrument", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        var viewModel = mServiceProvider.GetService<GpibVxiEditViewModel>();
                        if (viewModel == null)
                        {
                            return;
                        }

                        viewModel
                            .Initialize(model)
                            .ShowInDialog(600, 720);
                    }))

                .Register("Instrs_AddSdiInstr", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        // SDI devices have no fixed editor type. The manual-entry views come from
                        // ISdiCustomViewsProvider, keyed by the model's agent name. The add view
                        // is chosen by the model's device name, and that name is also passed to
                        // ShowInDialog. If the provider has no views for the agent, the command
                        // returns.
                        var editor = mServiceProvider.GetService<ISdiCustomViewsProvider>().GetManualEntryViews(model.AgentName);
                        if (editor == null)
                        {
                            return;
                        }

                        var vm = editor.GetManualAddView(model.DeviceName);
                        vm.ShowInDialog(model.DeviceName, 500, 600);
                    }))

                .Register("Instrs_EditSdiInstr", new DelegateCommand<DeviceModel>(
                    (DeviceModel model) =>
                    {
                        // Editing an SDI instrument from a DeviceModel uses
                        // SdiAddEditInstrumentViewModel. This differs from the instrument
                        // context-menu edit, which goes through the SDI manual-entry views.
                        var viewModel = mServiceProvider.GetService<SdiAddEditInstrumentViewModel>();
                        if (viewModel == null)
                        {
                            return;
                        }

                        viewModel.Initialize(model)
                            .ShowInDialog(600, 720);
                    }))

                .Register("CollapseAllInterfaces", new DelegateCommand(
                    () =>
                    {
                        // Both commands act on the instrument list view model resolved at
                        // execution time. They are the targets of the hidden shortcut descriptors
                        // registered above.
                        mServiceProvider.GetService<MyInstrumentListViewModel>()
                            .CollapseAll();
                    }))
                .Register("ExpendAllInterfaces", new DelegateCommand(
                    () =>
                    {
                        mServiceProvider.GetService<MyInstrumentListViewModel>()
                            .ExpandAll();
                    }))
                ;
        }

        /// <summary>
        /// Refreshes every interface first, then asks the API service to refresh the instrument
        /// list; the second step starts only after the interface refresh completes.
        /// </summary>
        private void RegisterRefreshCommand()
        {
            var refreshCommandDescriptor = new CommandDescriptor()
            {
                Name = "Instrs_RefreshAll",
                CommandName = "Instrs_RefreshAll",
                Text = mResourceProvider.GetString("LabelRefreshAll")
            };
            var refreshCommand = new DelegateCommand(async () =>
            {
                // The descriptor captured by the lambda is disabled while the refresh runs. The
                // finally block re-enables it even when either awaited call throws, so the button
                // cannot be left disabled by a failure.
                refreshCommandDescriptor.IsEnabled = false;
                try
                {
                    // ToArray takes a snapshot of the interface collection, so the Refresh
                    // extension works on a fixed set even if the list changes while interfaces are
                    // being refreshed.
                    await mServiceProvider.GetService<MyInstrumentListViewModel>()
                        .Interfaces.ToArray().Refresh(mServiceProvider);

                    await mServiceProvider.GetService<IApiService>()
                        .RefreshInstrumentList();
                }
                finally
                {
                    refreshCommandDescriptor.IsEnabled = true;
                }
            });

            mCommandDescriptorRepository.Register(refreshCommandDescriptor);
            mCommandRepository.Register("Instrs_RefreshAll", refreshCommand);
        }

        /// <summary>
        /// Opens a fixed driver-search web page through the shell with Process.Start. The call is
        /// wrapped in TaskExtensions.Try.
        /// </summary>
        private void RegisterUpdateDriverCommand()
        {
            DelegateCommand<InstrumentViewModel> updateDriverCommand = new DelegateCommand<InstrumentViewModel>(
                (InstrumentViewModel instrument) =>
                {
                    string url = "http://www.vendor.example/find/drivers";
                    Connectivity.Common.TaskExtensions.Try(() => System.Diagnostics.Process.Start(url), null);
                });
            mCommandRepository.Register("Instrs_UpdateDrivers", updateDriverCommand);
        }

        /// <summary>
        /// Does something only for an instrument that is Ready, reports IsFpgaChassis and has a
        /// non-empty ChassisId; otherwise the command does nothing. UpdatingFpga is set to true
        /// before the awaited API call and set back to false after it returns.
        /// </summary>
        private void RegisterUpdateFpgaCommand()
        {
            DelegateCommand<InstrumentViewModel> updateFpgaCommand = new DelegateCommand<InstrumentViewModel>(
                async (InstrumentViewModel instrument) =>
                {
                    string chassisNumber = instrument.ChassisId;
                    if (!string.IsNullOrEmpty(chassisNumber) && instrument.IsFpgaChassis && instrument.WorkStatus == WorkStatus.Ready)
                    {
                        instrument.UpdatingFpga = true;
                        await mServiceProvider.GetService<IApiService>()
                            .UpdateFpgaStateAsync(chassisNumber);

                        instrument.UpdatingFpga = false;
                    }
                });
            mCommandRepository.Register("Instrs_UpdateFpga", updateFpgaCommand);
        }

        /// <summary>
        /// Asks the API for the chassis FPGA state and records it on the instrument. A true result
        /// becomes Working with CanUpdateFpga false; a false result becomes Broken with
        /// CanUpdateFpga true. The method returns CanUpdateFpga, which is the opposite of the API
        /// result.
        /// </summary>
        private async Task<bool> GetFpgaStateForInstrument(InstrumentViewModel instrument)
        {
            string chassisId = instrument.ChassisId;

            bool result = await mServiceProvider.GetService<IApiService>()
                .GetFpgaStateAsync(chassisId);

            instrument.FpgaChassisState = result ? FpgaChassisStates.Working : FpgaChassisStates.Broken;
            instrument.CanUpdateFpga = instrument.FpgaChassisState != FpgaChassisStates.Working;
            return instrument.CanUpdateFpga;
        }

        /// <summary>
        /// Acts only when the instrument has CanIdentifyChassis set and is Ready. With a chassis
        /// number, IdentifyingChassis is raised around the awaited API call, and
        /// ChassisIdentifyResult is emptied on success or given a failure message. Without a
        /// chassis number, an error message is stored and no call is made.
        /// </summary>
        private void RegisterIdentifyChassisCommand()
        {
            DelegateCommand<InstrumentViewModel> identifyChassisCommand = new DelegateCommand<InstrumentViewModel>(
                async (InstrumentViewModel instrument) =>
                {
                    if (instrument.CanIdentifyChassis && instrument.WorkStatus == WorkStatus.Ready)
                    {
                        string chassisNumber = instrument.ChassisId;
                        if (!string.IsNullOrEmpty(chassisNumber))
                        {
                            IApiService apiService = mServiceProvider.GetService<IApiService>();
                            instrument.IdentifyingChassis = true;
                            bool result = await apiService.IdentifyChassis(chassisNumber);
                            instrument.IdentifyingChassis = false;
                            instrument.ChassisIdentifyResult = result ? string.Empty : "Failed to identify chassis";
                        }
                        else
                        {
                            instrument.ChassisIdentifyResult = "Bad chassis, cannot get chassis number.";
                        }
                    }
                });
            mCommandRepository.Register("Instrs_IdentifyChassis", identifyChassisCommand);
        }

        /// <summary>
        /// Registers the interface context menu as four descriptors in one group, plus nine
        /// commands. The first four commands take an InterfaceViewModel from the list. The four
        /// Detail variants take an InstrumentEditViewModel and use its VisaInterfaceId where the
        /// list variants use VisaAddress. The last command refreshes an interface located by its
        /// VISA string.
        /// </summary>
        private void RegisterInterfaceContextMenuCommands()
        {
            CommandDescriptor refreshCd = new CommandDescriptor()
            {
                Name = "Instrs_RefreshInterface",
                Group = "Instrs_InterfaceContextMenuGroup",
                Text = mResourceProvider.GetString("LabelRescanInterface"),
                CommandName = "Instrs_RefreshInterface",
                IsEnabled = true
            };

            CommandDescriptor editCd = new CommandDescriptor()
            {
                Name = "Instrs_EditInterface",
                Group = "Instrs_InterfaceContextMenuGroup",
                Text = mResourceProvider.GetString("LabelEdit"),
                CommandName = "Instrs_EditInterface",
                IsEnabled = true
            };

            CommandDescriptor removeCd = new CommandDescriptor()
            {
                Name = "Instrs_RemoveInterface",
                Group = "Instrs_InterfaceContextMenuGroup",
                Text = mResourceProvider.GetString("LabelRemove"),
                CommandName = "Instrs_RemoveInterface",
                IsEnabled = true
            };

            CommandDescriptor addInstrumentCd = new CommandDescriptor()
            {
                Name = "Instrs_InterfaceAddInstrument",
                Group = "Instrs_InterfaceContextMenuGroup",
                Text = mResourceProvider.GetString("LabelAddInstrument"),
                CommandName = "Instrs_InterfaceAddInstrument",
                IsEnabled = true,
            };

            // Awaits the interface's own Refresh, given the service provider.
            DelegateCommand<InterfaceViewModel> refreshInterfaceCmd = new DelegateCommand<InterfaceViewModel>(
                async (InterfaceViewModel intfc) =>
                {
                    await intfc.Refresh(mServiceProvider);
                }
                );

            DelegateCommand<InterfaceViewModel> editInterfaceCmd = new DelegateCommand<InterfaceViewModel>(
                async (InterfaceViewModel intfc) =>
                {
                    // The editor is resolved by the interface's agent name, so each agent can have
                    // its own editor type. An agent with no registered editor makes the command do
                    // nothing. After ShowInDialog returns, the alias repository is updated with an
                    // empty set of raw addresses.
                    var editor = mServiceProvider.GetService<InstrumentEditViewModel>(intfc.AgentName);
                    if (editor != null)
                    {
                        // The device name is set only when the interface has a VISA address.
                        // Otherwise the editor keeps whatever device name it already had.
                        if (!string.IsNullOrEmpty(intfc.VisaAddress))
                        {
                            editor.SetDeviceName(intfc.VisaAddress);
                        }

                        editor.ShowInDialog(600, 720);
                        await mServiceProvider.UpdateAliasRepository(Enumerable.Empty<RawAddressModel>());
                    }
                });

            DelegateCommand<InterfaceViewModel> removeInterfaceCmd = new DelegateCommand<InterfaceViewModel>(
                async (InterfaceViewModel intfc) =>
                {
                    // An interface with dependents does not go to deletion. Instead a close-only
                    // dialog lists the dependencies; its completion callback does nothing and its
                    // can-close check always returns true. With no dependents, or when
                    // GetDependencies returns null, the delete confirmation view model is opened.
                    IInterfaceDependencies dependencies = await GetDependencies(intfc);
                    if (dependencies != null && dependencies.HasDependents == true)
                    {
                        InterfaceDependenciesViewModel viewModel = new InterfaceDependenciesViewModel(dependencies);

                        mServiceProvider.GetService<IDialogVisualizer>()
                        .ShowDialogWithClose(
                            viewModel,
                            SR.GetString("LabelHeaderInterfaceDependencies"),
                            new Action<DialogCompletedEventArgs>(arg =>
                            {
                                // no action upon closing the view
                            }),
                            new Func<bool>(() =>
                            {
                                return true;
                            }),
                            null,
                            "Close",
                            null);
                    }
                    else
                    {
                        new ConfirmDeleteInterfaceViewModel(mServiceProvider, intfc)
                            .ShowInDialog(240, 200);
                    }
                }
                );

            DelegateCommand<InterfaceViewModel> addInstrumentCmd = new DelegateCommand<InterfaceViewModel>(
                (InterfaceViewModel intfc) =>
                {
                    // PCI GPIB interfaces look up both the add command and the manually added
                    // devices under the USB GPIB agent name. For example, agent "IoAgentGpibPci"
                    // becomes "IoAgentGpibUsb", which the constructor maps to
                    // "Instrs_AddGpibInstr", which opens GpibInstrumentEditViewModel. Since both
                    // GPIB agents map to the same command, the substitution matters mainly for the
                    // device lookup below.
                    string interfaceAgentToFindAssociatedInstrumentsWith = (intfc.AgentName == "IoAgentGpibPci")
                    ? "IoAgentGpibUsb"
                    : intfc.AgentName;

                    var commandName = this.mAddInstrumentMapping.GetAddInstrumentsCommandName(interfaceAgentToFindAssociatedInstrumentsWith);

                    if (string.IsNullOrEmpty(commandName))
                    {
                        return;
                    }

                    // If no command is registered under the mapped key, nothing happens.
                    var cmd = mCommandRepository.GetCommand(commandName);

                    if (cmd != null)
                    {
                        var listVm = mServiceProvider.GetService<MyInstrumentListViewModel>();
                        // Gets the manually added device models for the agent. With more than one,
                        // the first whose DeviceName contains this interface's VISA address is
                        // used. With exactly one, it is used whatever its name. With none, or no
                        // match, nothing happens.
                        var manuallyAddDevices = listVm.GetManuallyUpdateInstrumentDevice(interfaceAgentToFindAssociatedInstrumentsWith);

                        if (manuallyAddDevices != null)
                        {
                            var node = manuallyAddDevices.Count() > 1
                                ? manuallyAddDevices.Where(d => d.DeviceName.Contains(intfc.VisaAddress)).FirstOrDefault()
                                : manuallyAddDevices.FirstOrDefault();

                            if (node != null)
                            {
                                // ParentVisaName is set on the object returned by Clone, not on
                                // the list's entry, and that object is passed to the add command
                                // so the new instrument is tied to this interface.
                                var cmdArg = node.Clone() as DeviceModel;
                                cmdArg.ParentVisaName = intfc.VisaAddress;
                                cmd.Execute(cmdArg);
                            }
                        }
                    }
                });

            // Detail variants follow the same flows as the list commands above. Their argument is
            // the interface editor view model, and its VisaInterfaceId plays the role of
            // VisaAddress.
            DelegateCommand<InstrumentEditViewModel> refreshInterfaceDetailCmd = new DelegateCommand<InstrumentEditViewModel>(
                async (InstrumentEditViewModel intfc) =>
                {
                    await intfc.Refresh(mServiceProvider);
                }
                );

            DelegateCommand<InstrumentEditViewModel> editInterfaceDetailCmd = new DelegateCommand<InstrumentEditViewModel>(
                async (InstrumentEditViewModel intfc) =>
                {
                    var editor = mServiceProvider.GetService<InstrumentEditViewModel>(intfc.AgentName);
                    if (editor != null)
                    {
                        if (!string.IsNullOrEmpty(intfc.VisaInterfaceId))
                        {
                            editor.SetDeviceName(intfc.VisaInterfaceId);
                        }

                        editor.ShowInDialog(600, 720);
                        await mServiceProvider.UpdateAliasRepository(Enumerable.Empty<RawAddressModel>());
                    }
                });

            DelegateCommand<InstrumentEditViewModel> removeInterfaceDetailCmd = new DelegateCommand<InstrumentEditViewModel>(
                (InstrumentEditViewModel intfc) =>
                {
                    // Unlike the list variant, dependencies are read from the editor itself, with
                    // no extra loading. An editor that does not implement IInterfaceDependencies
                    // counts as having no dependents.
                    var dependencies = intfc as IInterfaceDependencies;

                    if (dependencies != null && dependencies.HasDependents == true)
                    {
                        InterfaceDependenciesViewModel viewModel = new InterfaceDependenciesViewModel(dependencies);
                        mServiceProvider.GetService<IDialogVisualizer>()
                            .ShowDialogWithClose(
                                viewModel,
                                SR.GetString("LabelHeaderInterfaceDependencies"),
                                new Action<DialogCompletedEventArgs>(arg =>
                                {
                                    // no action upon closing the view
                                }),
                                new Func<bool>(() =>
                                {
                                    return true;
                                }),
                                null,
                                "Close",
                                null);
                    }
                    else
                    {
                        // The confirmation needs the list's InterfaceViewModel. It is found by
                        // matching PersistentId against the editor's GetModelPersistentId, and if
                        // no interface matches, no dialog is shown.
                        InterfaceViewModel idv = mServiceProvider.GetService<MyInstrumentListViewModel>().Interfaces
                            .Where(i => i.PersistentId == intfc.GetModelPersistentId())
                            .FirstOrDefault();
                        if (idv != null)
                        {
                            new ConfirmDeleteInterfaceViewModel(mServiceProvider, idv)
                                .ShowInDialog(240, 320);
                        }
                    }
                }
                );

            DelegateCommand<InstrumentEditViewModel> addInstrumentDetailCmd = new DelegateCommand<InstrumentEditViewModel>(
                (InstrumentEditViewModel intfc) =>
                {
                    // Same agent substitution as the list variant: "IoAgentGpibPci" is looked up
                    // as "IoAgentGpibUsb".
                    string interfaceAgentToFindAssociatedInstrumentsWith = (intfc.AgentName == "IoAgentGpibPci")
                    ? "IoAgentGpibUsb"
                    : intfc.AgentName;

                    var commandName = this.mAddInstrumentMapping.GetAddInstrumentsCommandName(interfaceAgentToFindAssociatedInstrumentsWith);

                    if (string.IsNullOrEmpty(commandName))
                    {
                        return;
                    }

                    var cmd = mCommandRepository.GetCommand(commandName);

                    if (cmd != null)
                    {
                        var listVm = mServiceProvider.GetService<MyInstrumentListViewModel>();
                        var manuallyAddDevices = listVm.GetManuallyUpdateInstrumentDevice(interfaceAgentToFindAssociatedInstrumentsWith);
                        if (manuallyAddDevices != null)
                        {
                            var node = manuallyAddDevices.Count() > 1
                                ? manuallyAddDevices.Where(d => d.DeviceName.Contains(intfc.VisaInterfaceId)).FirstOrDefault()
                                : manuallyAddDevices.FirstOrDefault();

                            if (node != null)
                            {
                                var cmdArg = node.Clone() as DeviceModel;
                                cmdArg.ParentVisaName = intfc.VisaInterfaceId;
                                cmd.Execute(cmdArg);
                            }
                        }

                    }
                });

            // Matches the VISA address with ordinal string equality. If no interface matches, the
            // command does nothing.
            DelegateCommand<string> refreshInterfaceByVisa = new DelegateCommand<string>(
                async visa =>
                {
                    var intfc = mServiceProvider.GetService<MyInstrumentListViewModel>().Interfaces
                        .Where(i => i.VisaAddress == visa)
                        .FirstOrDefault();

                    if(intfc != null)
                        await intfc.Refresh(mServiceProvider);
                }
                );

            // first level from root
           mCommandDescriptorRepository
                .Register(refreshCd)
                .Register(editCd)
                .Register(removeCd)
                .Register(addInstrumentCd);

           mCommandRepository
                .Register("Instrs_RefreshInterface", refreshInterfaceCmd)
                .Register("Instrs_EditInterface", editInterfaceCmd)
                .Register("Instrs_RemoveInterface", removeInterfaceCmd)
                .Register("Instrs_InterfaceAddInstrument", addInstrumentCmd)

                .Register("Instrs_RefreshInterfaceDetail", refreshInterfaceDetailCmd)
                .Register("Instrs_EditInterfaceDetail", editInterfaceDetailCmd)
                .Register("Instrs_RemoveInterfaceDetail", removeInterfaceDetailCmd)
                .Register("Instrs_InterfaceAddInstrumentDetail", addInstrumentDetailCmd)

                .Register("Instrs_RefreshInterfaceByVisa", refreshInterfaceByVisa)
                ;
                
        }

        /// <summary>
        /// Returns the interface's dependency information. If the interface already has detail
        /// content, that content is used, or null when it does not implement
        /// IInterfaceDependencies. Otherwise a separate editor is resolved by agent name, pointed
        /// at the interface's VISA address and awaited through Load, so its dependency data is
        /// filled before it is returned. If there is no editor or the VISA address is empty, the
        /// result is null, and the remove command treats null as no dependents.
        /// </summary>
        private async Task<IInterfaceDependencies> GetDependencies(InterfaceViewModel intfc)
        {
            // this is a workaround before rendering this subset interface expanded with specific content
            // the effect is to add more instantiation of the same type and waste memory
            IInterfaceDependencies dependencies = null;

            if (intfc.DetailContent == null)
            {
                var intfcDetail = mServiceProvider.GetService<InstrumentEditViewModel>(intfc.AgentName);
                if (intfcDetail != null)
                {
                    // The agent name is copied onto the freshly resolved editor before it loads.
                    intfcDetail.AgentName = intfc.AgentName;

                    if (!string.IsNullOrEmpty(intfc.VisaAddress))
                    {
                        intfcDetail.SetDeviceName(intfc.VisaAddress);
                        await intfcDetail.Load();
                        
                        dependencies = intfcDetail as IInterfaceDependencies;
                    }
                }
            }
            else
            {
                dependencies = intfc.DetailContent as IInterfaceDependencies;
            }

            return dependencies;
        }

        /// <summary>
        /// Registers the per-instrument commands and four descriptors that carry only Name and
        /// CommandName. The labelled context-menu entries for most of these keys are added later by
        /// RegisterInstrumentContextMenuCommands.
        /// </summary>
        private void RegisterInstrumentContextMenuCommaands()
        {
            CommandDescriptor refreshCd = new CommandDescriptor()
            {
                Name = "Instrs_RefreshInstrument",
                CommandName = "Instrs_RefreshInstrument"
            };

            CommandDescriptor editCd = new CommandDescriptor()
            {
                Name = "Instrs_EdithInstrument",
                CommandName = "Instrs_EdithInstrument"
            };

            CommandDescriptor removeCd = new CommandDescriptor()
            {
                Name = "Instrs_RemoveInstrument",
                CommandName = "Instrs_RemoveInstrument"
            };

            CommandDescriptor sendVerifyCmd = new CommandDescriptor()
            {
                Name = "Instrs_SendVerifyCommand",
                CommandName = "Instrs_SendVerifyCommand"
            };

            DelegateCommand<InstrumentViewModel> refreshInstrumentCmd = new DelegateCommand<InstrumentViewModel>(
                  (InstrumentViewModel instr) =>
                  {
                      // Skipped while the instrument reports ResourceInUse. Refresh is started
                      // without being awaited, so the command returns before the refresh
                      // completes.
                      if (instr.WorkStatus != WorkStatus.ResourceInUse)
                      {
                          instr.Refresh(this.mServiceProvider);
                      }
                     
                  });

            DelegateCommand<InstrumentViewModel> editInstrumentCmd = new DelegateCommand<InstrumentViewModel>(
                async (InstrumentViewModel instr) =>
                {
                    // SDI instruments are edited through the SDI manual-entry views. The device
                    // name is composed with Combine from the agent's first manually added device
                    // name, a space and the instrument's first VISA address. If there is no such
                    // device, deviceName is null or empty and the command returns.
                    if (instr.IsSdi)
                    {
                        string agentName = instr.AgentName;
                        var currentDevice = mServiceProvider.GetService<MyInstrumentListViewModel>()
                            .GetManuallyUpdateInstrumentDevice(agentName)
                            .FirstOrDefault();

                        string deviceName = currentDevice?.DeviceName.Combine(" ")
                            .Combine(instr.Addresses.FirstOrDefault()?.VisaAddress);
                        if (string.IsNullOrEmpty(deviceName))
                        {
                            return;
                        }

                        var editor = mServiceProvider.GetService<ISdiCustomViewsProvider>().GetManualEntryViews(agentName);
                        if (editor == null)
                        {
                            return;
                        }

                        var vm = editor.GetManualEditView(deviceName);
                        vm?.ShowInDialog(deviceName, 500, 600);

                        // After the edit dialog call, SdiInstrumentEditEvent is published with the
                        // instrument through the event aggregator. This happens whether or not
                        // GetManualEditView returned a view.
                        mServiceProvider.GetService<IEventAggregator>()
                            .GetEvent<SdiInstrumentEditEvent>()
                            .Publish(instr);
                    }
                    else
                    {
                        // Other instruments get an editor keyed by GetInstrumentEditorKey applied
                        // to the agent name. The editor is bound to the instrument and shown, and
                        // the alias repository is then updated with no raw addresses.
                        var viewModel = mServiceProvider.GetService<InstrumentEditViewModel>(instr.AgentName.GetInstrumentEditorKey());
                        if (viewModel == null)
                        {
                            return;
                        }

                        viewModel.Bind(instr);
                        viewModel.ShowInDialog(600, 720);
                        await mServiceProvider.UpdateAliasRepository(Enumerable.Empty<RawAddressModel>());
                    }
                },
                (InstrumentViewModel instrument) =>
                {
                    // The can-execute check repeats the lookups made by the execute branches. It
                    // returns false in exactly the cases where execution would return early: a
                    // null instrument, an SDI instrument without a device name or manual-entry
                    // views, or no editor for the agent key.
                    if (instrument == null)
                    {
                        return false;
                    }

                    if (instrument.IsSdi)
                    {
                        string agentName = instrument.AgentName;
                        var currentDevice = mServiceProvider.GetService<MyInstrumentListViewModel>()
                            .GetManuallyUpdateInstrumentDevice(agentName)
                            .FirstOrDefault();

                        string deviceName = currentDevice?.DeviceName.Combine(" ")
                            .Combine(instrument.Addresses.FirstOrDefault()?.VisaAddress);

                        return !string.IsNullOrEmpty(deviceName)
                            && mServiceProvider.GetService<ISdiCustomViewsProvider>().GetManualEntryViews(agentName) != null;
                    }

                    return mServiceProvider.GetService<InstrumentEditViewModel>(instrument.AgentName.GetInstrumentEditorKey()) != null;
                });

            DelegateCommand<InstrumentViewModel> removeInstrumentCmd = new DelegateCommand<InstrumentViewModel>(
                (InstrumentViewModel instr) =>
                {
                    // Deletion goes through a confirmation view model, constructed with the
                    // service provider and the instrument.
                    ConfirmDeleteInstrumentViewModel vm = new ConfirmDeleteInstrumentViewModel(mServiceProvider, instr);
                    vm.ShowInDialog(480, 240);
                },
                (InstrumentViewModel instrument) =>
                {
                    // if no instrument selected, get out early
                    if (instrument == null)
                    {
                        return false;
                    }

                    // disable deletion of PXI instruments
                    if (instrument.IsPxi)
                    {
                        return false;
                    }

                    return true;
                }
            );

           // Shows a message box with the instrument's friendly address. The Send verify menu
           // entry registered later points at Instrs_IIO, not at this key.
           DelegateCommand<InstrumentViewModel> sendVerifyCommand = new DelegateCommand<InstrumentViewModel>(
                (InstrumentViewModel instr) =>
                {
                    MessageBox.Show("Send Verify Command to " + instr.FriendlyAddress);
                    return;
                });

            DelegateCommand<InstrumentViewModel> copyVisaAddress = new DelegateCommand<InstrumentViewModel>(
                (InstrumentViewModel instr) =>
                {
                   // Starts from the selected address, else the first address's VISA string. For
                   // PXI instruments this is replaced by the first address whose VISA string
                   // contains "chassis", compared case-insensitively, at any position after the
                   // first character (IndexOf must be greater than 0). If none matches,
                   // FriendlyAddress is used. Nothing is copied when the result is null or empty.
                   string visaAddress = instr.SelectedAddress != null ? instr.SelectedAddress.VisaAddress
                        : instr.Addresses.FirstOrDefault()?.VisaAddress;
                    if (instr.IsPxi)
                    {

                        var firstPxi = instr.Addresses.FirstOrDefault(x => x.VisaAddress.IndexOf("chassis", StringComparison.InvariantCultureIgnoreCase) > 0 );
                        if (firstPxi != null)
                        {
                            visaAddress = firstPxi.VisaAddress;
                        } else
                        {
                            visaAddress = instr.FriendlyAddress;
                        }
                    }
                    if (!string.IsNullOrEmpty(visaAddress))
                        mCopyService.CopyText(visaAddress);
                });

            var editAliasAddress = new DelegateCommand<InstrumentViewModel>(
                (InstrumentViewModel instr) =>
                {
                    // Uses the selected address or else the first one, and an instrument with no
                    // addresses does nothing. The address is wrapped in a new AddressViewModel
                    // before the alias editor is bound. The editor's own ClosingAction is passed
                    // to ShowInDialog. The can-execute check always returns true.
                    var address = (instr.SelectedAddress != null) ? instr.SelectedAddress : instr.Addresses.FirstOrDefault();
                    if (address != null)
                    {
                        var visaAddress = new AddressViewModel(address);
                        var aliasesEditor = mServiceProvider.GetService<AddressAliasesEditViewModel>();
                        // bind and show the dialog
                        aliasesEditor.Bind(visaAddress);
                        aliasesEditor.ShowInDialog(aliasesEditor.ClosingAction, 640, 480);
                        var aliasCache = mServiceProvider.GetService<IAliasRepository>();
                    }
                },
                (InstrumentViewModel instr) => {
                    return true;
                });

            // Register returns the repository, so the calls chain; the four plain descriptors are
            // registered through it.
            var ed = ((mCommandDescriptorRepository.Register(refreshCd))
                .Register(editCd))
                .Register(removeCd);

            ed.Register(sendVerifyCmd);

            mCommandRepository
                .Register("Instrs_RefreshInstrument", refreshInstrumentCmd)
                .Register("Instrs_EdithInstrument", editInstrumentCmd)
                .Register("Instrs_RemoveInstrument", removeInstrumentCmd)
                .Register("Instrs_SendVerifyCommand", sendVerifyCommand)
                .Register("CopyVisaAddress", copyVisaAddress)
                .Register("EditAliasesCommand", editAliasAddress);
        }

        /// <summary>
        /// Registers the toolbar commands that launch external tools or pages for an instrument.
        /// Each descriptor's Symbol is a WPF pack URI into the Resources folder of the assembly
        /// named in relativeUri.
        /// </summary>
        private void RegisterSpecificInstrumentToolbarCommands()
        {
            string relativeUri = "ConnectionExpert.Client.Components.Instruments";
            var interactiveIoCmdDescriptor = new CommandDescriptor()
            {
                Name = "Instrs_IIO",
                CommandName = "Instrs_IIO",
                Symbol = $"pack://application:,,,/{relativeUri};component/Resources/iio.ico"
            };

            var ioMonitorCmdDescriptor = new CommandDescriptor()
            {
                Name = "Instrs_IOM",
                CommandName = "Instrs_IOM",
                Symbol = $"pack://application:,,,/{relativeUri};component/Resources/iom.png"
            };

            var commandExpertCmdDescriptor = new CommandDescriptor()
            {
                Name = "Instrs_CE",
                CommandName = "Instrs_CE",
                Symbol = $"pack://application:,,,/{relativeUri};component/Resources/ce.png"
            };

            var benchVueCmd = new CommandDescriptor()
            {
                Name = "Instrs_BV",
                CommandName = "Instrs_BV",
                Symbol = $"pack://application:,,,/{relativeUri};component/Resources/bv.png"
            };

            var webUiCmdDescriptor = new CommandDescriptor()
            {
                Name = "Instrs_WebUI",
                CommandName = "Instrs_WebUI",
                Symbol = $"pack://application:,,,/{relativeUri};component/Resources/web.png"
            };
            
            var sfpCmdDescriptor = new CommandDescriptor()
            {
                Name = "Instrs_SFP",
                CommandName = "Instrs_SFP",
                Symbol = $"pack://application:,,,/{relativeUri};component/Resources/sfp.png"
            };

            var interactiveIoCmd = new DelegateCommand<InstrumentViewModel>(
                (InstrumentViewModel instr) =>
                {
                    // Picks the address for the interactive IO tool: the selected address first,
                    // else the first address marked FavoriteConnection, else an empty string,
                    // which is still passed to RunInteractiveIo. When ExternalApp resolves to
                    // null, nothing runs.
                    var favoriteAddress = instr.Addresses.Where(a => a.FavoriteConnection).FirstOrDefault();
                    string visaAddress = (favoriteAddress != null) ? favoriteAddress.VisaAddress : string.Empty;
                    string visaToUse = instr.SelectedAddress != null ? instr.SelectedAddress.VisaAddress : visaAddress;

                    var app = mServiceProvider.GetService<ExternalApp>();
                    app?.RunInteractiveIo(visaToUse);
                },
                
                (InstrumentViewModel instr) =>
                {
                    // The can-execute cases are: a null instrument gives false; an instrument with
                    // neither a selected address nor any addresses gives true; otherwise the
                    // result is false only when the chosen address has IsAdvertiseAsAddress set.
                    var address = (instr != null) ? ((instr.SelectedAddress != null) ? instr.SelectedAddress : instr.Addresses.FirstOrDefault()) : null;
                    if (instr == null || address == null)
                    {
                        return instr != null;
                    }
                    else
                    {
                        return !address.IsAdvertiseAsAddress;
                    }
                });

            var ioMonitorCmd = new DelegateCommand<InstrumentViewModel>(
                (InstrumentViewModel instr) =>
                {
                    var app = mServiceProvider.GetService<ExternalApp>();
                    app?.RunIoMonitor();
                });

            var commandExpertCmd = new DelegateCommand<InstrumentViewModel>(
                (InstrumentViewModel instr) =>
                {
                    // When the registry check reports the tool installed, arguments are built from
                    // the selected or first VISA address, and with no address nothing launches.
                    // For example, model "M1" and address "A1" give "-name M1 -modelNumber M1
                    // -address A1". With an empty model, only "-address A1" is passed.
                    if (RegistryHelper.IsCommandExpertInstalled())
                    {
                        // build an argument string for Command Expert
                        var firstAddress = instr.SelectedAddress!=null?instr.SelectedAddress.VisaAddress:instr.Addresses.FirstOrDefault()?.VisaAddress;

                        if (!string.IsNullOrEmpty(firstAddress))
                        {
                            StringBuilder argumentString = new StringBuilder();

                            if (!string.IsNullOrEmpty(instr.Model))
                            {
                                argumentString.AppendFormat("-name {0} ", instr.Model);
                                argumentString.AppendFormat("-modelNumber {0} ", instr.Model);
                            }

                            argumentString.AppendFormat("-address {0}", firstAddress);

                            string arg = argumentString.ToString();
                            var app = mServiceProvider.GetService<ExternalApp>();
                            app?.RunCommandExpert(arg);
                        }
                    }
                    else
                    {
                        // When the tool is not installed, a dialog is shown with the app's name
                        // and a download link instead.
                        var vm = mServiceProvider.GetService<UtilityNotInstalledViewModel>();
                        vm.AppName = "Command Expert";
                        vm.AppDownloadUrl = "http://www.vendor.example/command-expert";

                        vm.ShowInDialog(680, 320);
                    }
                },
                (InstrumentViewModel instr) =>
                {
                    // The command is disabled on ARM machines, as reported by OsInformation.isARM.
                    return !OsInformation.isARM();
                });

            var benchVueCmdCmd = new DelegateCommand<InstrumentViewModel>(
                (InstrumentViewModel instr) =>
                {
                    // Passes FriendlyAddress, or null when there is no instrument. The same
                    // not-installed dialog and ARM rule apply as for the command above.
                    if (RegistryHelper.IsBenchVueInstalled())
                    {
                        var app = mServiceProvider.GetService<ExternalApp>();
                        app?.RunBenchVue(instr?.FriendlyAddress);
                    }
                    else
                    {
                        var vm = mServiceProvider.GetService<UtilityNotInstalledViewModel>();
                        vm.AppName = "BenchVue";
                        vm.AppDownloadUrl = "http://www.vendor.example/benchvue-software";

                        vm.ShowInDialog(680, 320);
                    }
                },
                (InstrumentViewModel instr) =>
                {
                    return !OsInformation.isARM();
                });

            var webUiCmd = new DelegateCommand<InstrumentViewModel>(
                (InstrumentViewModel instr) =>
                {
                    instr.ShowWebUi();
                },
                (InstrumentViewModel instrument) =>
                {
                    // Enabled only when all of these hold: FriendlyAddress is non-empty,
                    // FormCannonicalHttpUrl turns it into a non-empty string, that string passes
                    // Uri.IsWellFormedUriString, and constructing a Uri from it does not throw. A
                    // relative string passes the first check, but the single-argument Uri
                    // constructor throws on it; the exception is caught and yields false.
                    if (instrument == null)
                    {
                        return false;
                    }

                    var instrumentAddress = instrument.FriendlyAddress;
                    if (string.IsNullOrEmpty(instrumentAddress))
                    {
                        return false;
                    }

                    var uri = instrumentAddress.FormCannonicalHttpUrl();
                    if (string.IsNullOrEmpty(uri))
                    {
                        return false;
                    }

                    try
                    {
                        if (Uri.IsWellFormedUriString(uri, UriKind.RelativeOrAbsolute))
                        {
                            var canonicalizedUri = new Uri(uri);
                            return true;
                        }
                        return false;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                });

            var sfpCmd = new DelegateCommand<InstrumentViewModel>(
                async instr =>
                {
                    // GetSelectedOrDefaultPxiAddress supplies the address. When it is empty, every
                    // VISA address is logged at debug level, but the launch model is still built
                    // with the empty address. A null launch model launches nothing, because the
                    // null-coalescing awaits a completed task.
                    var address = instr.GetSelectedOrDefaultPxiAddress();
                    AppLaunchModel appLaunchModel;
                    if (string.IsNullOrEmpty(address))
                    {
                        mLogger.LogDebug("No prefer address found, instrument addresses:");
                        foreach (var add in instr.Addresses)
                        {
                            mLogger.LogDebug(add.VisaAddress);
                        }
                    }

                    appLaunchModel = mServiceProvider.BuildSfpLaunchModel(instr, address);
                    mLogger.LogInformation($"SFP path: {appLaunchModel?.Path}, The parameter send to SFP is {appLaunchModel?.Parameter}");

                    await (appLaunchModel?.LaunchAsync() ?? Task.CompletedTask);
                },
                (InstrumentViewModel instrument) =>
                {
                    // Enabled only when a launch model can be built, it reports CanLaunch, and the
                    // instrument is Ready. BuildSfpLaunchModel runs again on every can-execute
                    // evaluation.
                    if (instrument == null)
                    {
                        mLogger.LogDebug("Cannot execute SFP return false because instrument is null.");
                        return false;
                    }

                    var address = instrument.GetSelectedOrDefaultPxiAddress();
                    var appLaunchModel = mServiceProvider.BuildSfpLaunchModel(instrument, address);

                    if (appLaunchModel != null)
                    {
                        mLogger.LogDebug($"Can launch: '{appLaunchModel.CanLaunch()}' with '{appLaunchModel.Path}' '" +
                            $"{appLaunchModel.Parameter}'");
                    }
                    return (appLaunchModel?.CanLaunch() ?? false) && instrument.WorkStatus == WorkStatus.Ready;
                });

            // Performs the same launch as Instrs_SFP, but builds the model before logging. Its
            // can-execute check does not require WorkStatus.Ready.
            var openSfpCmd = new DelegateCommand<InstrumentViewModel>(
                async instr =>
                {
                    var address = instr.GetSelectedOrDefaultPxiAddress();
                    AppLaunchModel appLaunchModel = mServiceProvider.BuildSfpLaunchModel(instr, address);
                    if (string.IsNullOrEmpty(address))
                    {
                        mLogger.LogDebug("No prefer address found, instrument addresses:");
                        foreach (var add in instr.Addresses)
                        {
                            mLogger.LogDebug(add.VisaAddress);
                        }
                    }
                    mLogger.LogInformation($"SFP path: {appLaunchModel?.Path}, The address send to SFP is {appLaunchModel?.Parameter}");
                   
                    await (appLaunchModel?.LaunchAsync() ?? Task.CompletedTask);
                },
                (InstrumentViewModel instrument) =>
                {
                    if (instrument == null)
                    {
                        mLogger.LogDebug("Cannot execute Open SFP return false because instrument is null.");
                        return false;
                    }

                    var address = instrument.GetSelectedOrDefaultPxiAddress();
                    var appLaunchModel = mServiceProvider.BuildSfpLaunchModel(instrument, address);

                    if (appLaunchModel == null)
                    {
                        return false;
                    }

                    return appLaunchModel.CanLaunch();
                });

            // Each descriptor's CommandName equals the key its command is registered under in the
            // chain that follows.
            mCommandDescriptorRepository
                .Register(interactiveIoCmdDescriptor)
                .Register(ioMonitorCmdDescriptor)
                .Register(commandExpertCmdDescriptor)
                .Register(benchVueCmd)
                .Register(webUiCmdDescriptor)
                .Register(sfpCmdDescriptor);

            mCommandRepository
                .Register("Instrs_IIO", interactiveIoCmd)
                .Register("Instrs_IOM", ioMonitorCmd)
                .Register("Instrs_CE", commandExpertCmd)
                .Register("Instrs_BV", benchVueCmdCmd)
                .Register("Instrs_WebUI", webUiCmd)
                .Register("Instrs_SFP", sfpCmd)
                .Register("OpenSfpApp", openSfpCmd);
        }

        /// <summary>
        /// Switches the LAN instrument editor between its discovered-instrument list and its manual
        /// address entry. Each command sets CurrentSelection to one of the two objects the editor
        /// already holds, and both commands take the editor itself as their argument.
        /// </summary>
        private void RegisterLanInstrumentNavigationCommands()
        {
            var browseCmdDescriptor = new CommandDescriptor()
            {
                Name = "Instrs_DiscoveredList",
                CommandName = "Instrs_DiscoveredList",
                Text = SR.GetString("LabelHeaderSelectFromList")
            };

            var enterAddressCmdDescriptor = new CommandDescriptor()
            {
                Name = "Instrs_EnterAddress",
                CommandName = "Instrs_EnterAddress",
                Text = SR.GetString("LabelHeaderEnterAddress")
            };

            var browseCmd = new DelegateCommand<LanInstrumentEditViewModel>(
                (LanInstrumentEditViewModel vm) =>
                {
                    vm.CurrentSelection = vm.DiscoveredList;
                });

            var enterAddressCmd = new DelegateCommand<LanInstrumentEditViewModel>(
                (LanInstrumentEditViewModel vm) =>
                {
                    vm.CurrentSelection = vm.EnterAddress;
                });

            mCommandDescriptorRepository
               .Register(browseCmdDescriptor)
               .Register(enterAddressCmdDescriptor);

            mCommandRepository
                .Register("Instrs_DiscoveredList", browseCmd)
                .Register("Instrs_EnterAddress", enterAddressCmd);
        }

        /// <summary>
        /// Adds labelled context-menu descriptors, all in InstrumentContextGroup, that point at
        /// commands registered elsewhere by key. Check connection runs Instrs_RefreshInstrument,
        /// Edit runs Instrs_EdithInstrument, the descriptor named RemoteInstrument runs
        /// Instrs_RemoveInstrument, and Send verify runs Instrs_IIO. No commands are registered
        /// here.
        /// </summary>
        private void RegisterInstrumentContextMenuCommands()
        {
            var resMan = mResourceProvider;

            // set reusable commands
            var checkConnectionCmdDescriptor = new CommandDescriptor()
            {
                Name = "CheckConnection",
                Group = "InstrumentContextGroup",
                CommandName = "Instrs_RefreshInstrument",
                Text = resMan.GetString("LabelCheckConnection"),
                IsEnabled = true
            };

            var editInstrumentCmdDescriptor = new CommandDescriptor()
            {
                Name = "EditInstrument",
                Group = "InstrumentContextGroup",
                CommandName = "Instrs_EdithInstrument",
                Text = resMan.GetString("LabelEdit"),
                IsEnabled = true
            };

            var deleteInstrumentCmdDescriptor = new CommandDescriptor()
            {
                Name = "RemoteInstrument",
                Group = "InstrumentContextGroup",
                CommandName = "Instrs_RemoveInstrument",
                Text = resMan.GetString("LabelRemove"),
                IsEnabled = true
            };

            var editAddressAliasCmdDescriptor = new CommandDescriptor
            {
                Name = "EditAliasesCommand",
                Group = "InstrumentContextGroup",
                CommandName = "EditAliasesCommand",
                Text = resMan.GetString("LabelEditAddressAliases"),
                IsEnabled = true
            };

            var copyVisaAddressDescriptor = new CommandDescriptor
            {
                Name = "CopyVisaAddress",
                Group = "InstrumentContextGroup",
                CommandName = "CopyVisaAddress",
                Text = resMan.GetString("LabelCopyVisaAddress"),
                IsEnabled = true
            };

            // Besides its label, this entry carries a tooltip text from resources in Description,
            // and its CommandName sends it to the interactive IO command.
            var sendVerifyCmdDescriptor = new CommandDescriptor
            {
                Name = "SendVerifyCommand",
                Group = "InstrumentContextGroup",
                CommandName = "Instrs_IIO",
                Text = resMan.GetString("LabelSendVerifyCommand"),
                Description = resMan.GetString("LabelSendVerifyCommandTooltip"),
                IsEnabled = true
            };

            // The command under OpenSfpApp is registered in
            // RegisterSpecificInstrumentToolbarCommands. Unlike Instrs_SFP, it can run when the
            // instrument is not Ready.
            var openSfpCmdDescriptor = new CommandDescriptor
            {
                Name = "OpenSfpApp",
                Group = "InstrumentContextGroup",
                CommandName = "OpenSfpApp",
                Text = resMan.GetString("LabelOpenSfpApp"),
                IsEnabled = true
            };

            mCommandDescriptorRepository
                .Register(checkConnectionCmdDescriptor)
                .Register(editInstrumentCmdDescriptor)
                .Register(deleteInstrumentCmdDescriptor)
                .Register(editAddressAliasCmdDescriptor)
                .Register(copyVisaAddressDescriptor)
                .Register(sendVerifyCmdDescriptor)
                .Register(openSfpCmdDescriptor);
        }

        /// <summary>
        /// Adds two alias entry points. EditAddressAliases takes an AddressViewModel directly,
        /// whereas EditAliasesCommand derives one from an instrument. ShowAliasManager opens the
        /// alias manager dialog and has a descriptor labelled from resources.
        /// </summary>
        private void RegisterAliasEditCommand()
        {
            var editAddressAliasCmd = new DelegateCommand<AddressViewModel>(
                (AddressViewModel address) =>
                {
                    // Binds the given address and passes the editor's own ClosingAction to
                    // ShowInDialog, the same pattern EditAliasesCommand uses.
                    var vm = mServiceProvider.GetService<AddressAliasesEditViewModel>();
                    vm.Bind(address);
                    vm.ShowInDialog(vm.ClosingAction, 640, 480);
                });

            mCommandRepository
                .Register("EditAddressAliases", editAddressAliasCmd);

            // register the command to display Alias Manager UI
            mCommandRepository.Register("ShowAliasManager", new DelegateCommand(
                () =>
                {
                    mServiceProvider.GetService<AliasManagerViewModel>()
                        .ShowInDialog();
                }));
            mCommandDescriptorRepository.Register(new CommandDescriptor
            {
                Name = "ShowAliasManager",
                CommandName = "ShowAliasManager",
                Text = mResourceProvider.GetString("LabelHeaderAliasManager")
            });
        }

        #endregion
    }
}
