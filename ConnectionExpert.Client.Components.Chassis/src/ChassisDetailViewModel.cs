/*
 * Backs a chassis detail view: Load reads the chassis record in RawModel, sets the capability
 * flags, and rebuilds the slot list and the three command lists that the view binds to. Slot
 * building takes this chassis's PXI addresses from the address repository and makes one view model
 * per in-range slot, with its module and soft front panel commands. Addresses that share a slot
 * number or an occupied-slot list are merged, multi-slot modules are wrapped in a group, empty
 * positions are filled and the result is sorted. Command descriptors carry only a command name;
 * the actions behind those names are registered by the constructor in the shared command
 * repository and read RawModel when they run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.Framework.Navigation;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Connectivity.Presentation;

namespace ConnectionExpert.Client.Components.Chassis
{
	/// <summary>
	/// Load returns early while RawModel is null, leaving only the no-chassis message, so the
	/// chassis record from the base class must be set before loading.
	/// </summary>
	public class ChassisDetailViewModel : ChassisOperationBaseViewModel
	{
		/// <summary>
		/// Each dependency is checked, and a null one throws ArgumentNullException naming that
		/// parameter. Commands are registered last, after every field their handlers read has been
		/// assigned.
		/// </summary>
		public ChassisDetailViewModel(IServiceProvider serviceProvider,
			IApiService apiService,
			ICommandRepository commandRepository,
			ICommandDescriptorRepository commandDescriptorRepository,
			IChassisManager chassisManager,
			ISfpInfoRepository sfpRepository,
			IDriversRepository driverRepository,
			IResourceProvider resourceProvider,
			IAddressRepository addressRepository,
			ILoggerFactory loggerFactory,
			IBusyIndicateService busyIndicateService,
			INotificationMessageRepository notificationMessageRepository,
			IRawInstrumentRepository instrumentRepository)
		{
			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}

			if (apiService == null)
			{
				throw new ArgumentNullException("apiService");
			}

			if (commandRepository == null)
			{
				throw new ArgumentNullException("commandRepository");
			}

			if (resourceProvider == null)
			{
				throw new ArgumentNullException("resourceProvider");
			}

			if (sfpRepository == null)
			{
				throw new ArgumentNullException("sfpRepository");
			}

			if (addressRepository == null)
			{
				throw new ArgumentNullException("addressRepository");
			}

			if (commandDescriptorRepository == null)
			{
				throw new ArgumentNullException("commandDescriptorRepository");
			}

			if (loggerFactory == null)
			{
				throw new ArgumentNullException("loggerFactory");
			}
			if (chassisManager == null)
			{
				throw new ArgumentNullException("chassisManager");
			}

			if (busyIndicateService == null)
			{
				throw new ArgumentNullException("busyIndicateService");
			}

			if (notificationMessageRepository == null)
			{
				throw new ArgumentNullException("notificationMessageRepository");
			}

			if (driverRepository == null)
			{
				throw new ArgumentNullException("driverRepository");
			}

			if (instrumentRepository == null)
			{
				throw new ArgumentNullException("instrumentRepository");
			}
			mServiceProvider = serviceProvider;
			mApiService = apiService;
			mCommandRepository = commandRepository;
			mCommandDescriptorRepository = commandDescriptorRepository;
			mNotificationMessageRepository = notificationMessageRepository;
			mChassisManager = chassisManager;
			mResourceProvider = resourceProvider;
			mSfpRepository = sfpRepository;
			mDriverRepository = driverRepository;
			mAddressRepository = addressRepository;
			mBusyIndicateService = busyIndicateService;
			mInstrumentRepository = instrumentRepository;

			mLogger = loggerFactory.CreateLogger("Chassis");
			RegisterCommands();
		}

		/// <summary>
		/// Static with a count of one, so it is shared by every instance: a second Load, on this or
		/// any other view model, waits until the first releases it in its finally block.
		/// </summary>
		private static readonly SemaphoreSlim LoadLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Separates slot numbers in a module's occupied-slot list, which is the grouping key split
		/// by IsOccupiedMultiSlots.
		/// </summary>
		private const string SlotSeparator = ",";
		private readonly IServiceProvider mServiceProvider;
		private readonly IApiService mApiService;
		private readonly IResourceProvider mResourceProvider;
		private readonly ICommandRepository mCommandRepository;
		private readonly ISfpInfoRepository mSfpRepository;
		private readonly IDriversRepository mDriverRepository;
		private readonly IAddressRepository mAddressRepository;
		private readonly ICommandDescriptorRepository mCommandDescriptorRepository;
		private readonly IChassisManager mChassisManager;
		private readonly ILogger mLogger;
		private readonly IBusyIndicateService mBusyIndicateService;
		private readonly INotificationMessageRepository mNotificationMessageRepository;
		private readonly IRawInstrumentRepository mInstrumentRepository;

		/// <summary>
		/// Top-level entries in display order: single slots, multi-slot groups and unused
		/// placeholders, all rebuilt by LoadSlots.
		/// </summary>
		private readonly ObservableCollection<SlotViewModel> mSlots = new ObservableCollection<SlotViewModel>();

		private readonly ObservableCollection<CommandDescriptor> mChassisInfoCommands =
			new ObservableCollection<CommandDescriptor>();

		private readonly ObservableCollection<CommandDescriptor> mManufacturerAgnosticCommands =
			new ObservableCollection<CommandDescriptor>();

		private readonly ObservableCollection<CommandDescriptor> mChassisCommands = new ObservableCollection<CommandDescriptor>();

		private string mInstrumentWebPageHost = string.Empty;

		private bool mIsAxi;
		private bool mHasControllerAddress;
		private bool mHasShelfManagerAddress;
		private bool mHasBackplaneAddress;
		private bool mIsCompanyChassis;

		private string mChassisIdentifyResult = string.Empty;
		private bool mCanIdentifyChassis;
		private bool mIdentifyingChassis;

		/// <summary>
		/// Set by Load only when ChassisTechnology is "AXIe"; LoadCommandDescriptors uses it to add
		/// the shelf manager page and the soft front panel entries.
		/// </summary>
		public bool IsAxi
		{
			get
			{
				return mIsAxi;
			}
			set
			{
				if (mIsAxi != value)
				{
					mIsAxi = value;
					OnPropertyChanged("IsAxi");
				}
			}
		}

		/// <summary>
		/// When true, LoadCommandDescriptors adds either a web page entry or a soft front panel
		/// entry, depending on the controller address prefix.
		/// </summary>
		public bool HasControllerAddress
		{
			get
			{
				return mHasControllerAddress;
			}
			set
			{
				if (mHasControllerAddress != value)
				{
					mHasControllerAddress = value;
					OnPropertyChanged("HasControllerAddress");
				}
			}
		}

		public bool HasShelfManagerAddress
		{
			get
			{
				return mHasShelfManagerAddress;
			}
			set
			{
				if (mHasShelfManagerAddress != value)
				{
					mHasShelfManagerAddress = value;
					OnPropertyChanged("HasShelfManagerAddress");
				}
			}
		}

		public bool HasBackplaneAddress
		{
			get
			{
				return mHasBackplaneAddress;
			}
			set
			{
				if (mHasBackplaneAddress != value)
				{
					mHasBackplaneAddress = value;
					OnPropertyChanged("HasBackplaneAddress");
				}
			}
		}

		public bool IsCompanyChassis
		{
			get
			{
				return mIsCompanyChassis;
			}
			set
			{
				if (mIsCompanyChassis != value)
				{
					mIsCompanyChassis = value;
					OnPropertyChanged("IsCompanyChassis");
				}
			}
		}

		/// <summary>
		/// Set in Load from RawModel being both connected and supporting chassis identification.
		/// </summary>
		public bool CanIdentifyChassis
		{
			get
			{
				return mCanIdentifyChassis;
			}
			set
			{
				if (mCanIdentifyChassis != value)
				{
					mCanIdentifyChassis = value;
					OnPropertyChanged("CanIdentifyChassis");
				}
			}
		}

		public string ChassisIdentifyResult
		{
			get
			{
				return mChassisIdentifyResult;
			}
			set
			{
				if (mChassisIdentifyResult != value)
				{
					mChassisIdentifyResult = value;
					OnPropertyChanged("ChassisIdentifyResult"); 
				}
			}
		}

		public bool IdentifyingChassis
		{
			get
			{
				return mIdentifyingChassis;
			}

			set
			{
				if (mIdentifyingChassis != value)
				{
					mIdentifyingChassis = value;
					OnPropertyChanged("IdentifyingChassis");
				}
			}
		}

		public ObservableCollection<SlotViewModel> Slots
		{
			get
			{
				return mSlots;
			}
		}

		public ObservableCollection<CommandDescriptor> ChassisInfoCommands
		{
			get
			{
				return mChassisInfoCommands;
			}
		}

		public ObservableCollection<CommandDescriptor> ManufacturerAgnosticCommands
		{
			get
			{
				return mManufacturerAgnosticCommands;
			}
		}

		public ObservableCollection<CommandDescriptor> ChassisCommands
		{
			get
			{
				return mChassisCommands;
			}
		}

		private SlotViewModel mSelectedSlot;

		public SlotViewModel SelectedSlot
		{
			get
			{
				return mSelectedSlot;
			}

			set
			{
				if (mSelectedSlot != value)
				{
					// The old selection, and every group's inner selection, is cleared before the
					// new value is stored. This keeps at most one slot selected across the outer
					// list and all groups, at the cost of a first change notice carrying null.
					OnSlotSelectionChanged();
					mSelectedSlot = value;
					OnPropertyChanged("SelectedSlot");
				}
			}
		}

		private bool mIsDetailMode;
		public bool IsDetailMode
		{
			get
			{
				return mIsDetailMode;
			}
			set
			{
				if (mIsDetailMode != value)
				{
					mIsDetailMode = value;
					OnPropertyChanged("IsDetailMode");
					// Pushes the new mode into every slot so the whole view switches together.
					UpdateDetailMode(mIsDetailMode);
				}
			}

		}

		/// <summary>
		/// Group entries hold their own flag plus one per member, so both levels are set.
		/// </summary>
		private void UpdateDetailMode(bool detailMode)
		{
			foreach (var slot in Slots)
			{
				slot.IsDetailMode = detailMode;
				if (slot is MultiSlotsViewModel)
				{
					(slot as MultiSlotsViewModel).Slots.ForEach(x=>x.IsDetailMode = detailMode);
				}
			}
		}

		private ICommand mShowDetailCommand;

		public ICommand ShowDetailCommand
		{
			get
			{
				if (mShowDetailCommand == null)
				{
					// Flips each top-level entry's flag on its own. Unlike setting IsDetailMode,
					// this leaves IsDetailMode itself and the members inside groups unchanged.
					mShowDetailCommand = new DelegateCommand(()=>
					{
						foreach (var slotViewModel in Slots)
						{
							var flag = slotViewModel.IsDetailMode;
							slotViewModel.IsDetailMode = !flag;
						}
					});
				}
				return mShowDetailCommand;
			}
		}

		public override string GetHelpTopic()
		{
			return "ChassisDetails";
		}

		/// <summary>
		/// Async void, so callers cannot await it. Failures are passed to the logger's handler
		/// instead of escaping, and the lock is always released.
		/// </summary>
		public override async void Load()
		{
			await LoadLock.WaitAsync();
			try
			{
				// Starting hidden with the no-chassis message means the null-RawModel return below
				// leaves the view showing that message.
				IsVisible = false;
				Description = mResourceProvider.GetString("MessageNoChassisConnected");

				if (RawModel == null)
				{
					return;
				}
				
				CanIdentifyChassis = RawModel.Connected && RawModel.IsIdentifyChassisSupported;
				IsLoading = true;
				IsAxi = false;
				HasShelfManagerAddress = false;
				Description = BuildTitle(mResourceProvider, mResourceProvider.GetString("ContentBannerPrefix"));

				// This is an exact, case-sensitive match. Only an AXIe chassis can report a shelf
				// manager address.
				if (RawModel.ChassisTechnology.Equals("AXIe"))
				{
					IsAxi = true;
					if (!string.IsNullOrEmpty(RawModel.ShelfManagerAddress))
					{
						HasShelfManagerAddress = true;
					}
				}

				HasControllerAddress = !string.IsNullOrEmpty(RawModel.ControllerAddress);
				HasBackplaneAddress = !string.IsNullOrEmpty(RawModel.BackplaneAddress);
				IsCompanyChassis = InstrumentIdHelper.IsCompanyDevice(RawModel.Manufacturer);
				ParentNumber = RawModel.ParentNumber;

				SetChassisNumber(RawModel.ChassisNumber);
				// Addresses must be initialized before LoadSlots reads the repository.
				// LoadCommandDescriptors runs last because it reads the flags set above.
				await mApiService.InitializeAddresses(mAddressRepository);
				await LoadSlots();
				LoadCommandDescriptors();
				IsLoading = false;
				IsVisible = true;
			}
			catch (Exception ex)
			{
				ex.Handle(mLogger);
			}
			finally
			{
				LoadLock.Release();
			}
		}

		/// <summary>
		/// Only addresses in one of these two formats can become slots; GetFormattedAddress later
		/// picks between the two forms.
		/// </summary>
		private bool IsBDFValid(RawAddressModel raw)
		{
			return raw.IsBDFFormat || raw.IsIBDFFormat;
		}

		/// <summary>
		/// Builds the slot list off to the side and fills Slots only at the end. A failure partway
		/// leaves Slots empty rather than half-built.
		/// </summary>
		private async Task LoadSlots()
		{
			Slots.Clear();
			// This format number is passed to GenerateSingleSlots, where GetFormattedAddress turns
			// it into a format test.
			var format = await mApiService.GetUseLegacyPxiFormat();
			var addresses = mAddressRepository.GetAddresses().Where(x => x.IsPxi && x.ChassisNumber == ChassisNumber && IsBDFValid(x));
			// Single-slot modules group by their slot Order, so the BDF and IBDF addresses of one
			// slot fall together. Multi-slot modules group by their occupied list, e.g. "3,4", so
			// all their addresses form one group.
			var slotGroups = GenerateSingleSlots(addresses, format).GroupBy(x => x.MultiInfo.IsMultiSlotsOccupied ? x.MultiInfo.OccupiedSlotList : x.Order);
			var slotList = new List<SlotViewModel>();
			foreach (var group in slotGroups)
			{
				int[] occupiedSlots;
				// A group counts as multi-slot when its key lists several slots or any member has
				// multiple endpoints; it is then replaced by one MultiSlotsViewModel.
				if (IsOccupiedMultiSlots(group, out occupiedSlots))
				{
					var updateMultiSlots = UpdateMultiSlots(group, occupiedSlots);
					slotList.AddRange(updateMultiSlots);
				}
				else
				{
					// When several addresses share one slot, the one added last to the group is
					// kept and the others are dropped.
					var slot = group.LastOrDefault();
					slotList.Add(slot);
				}
			}

			// The single slot position that is not used by any instrument
			FillUnusedSlots(slotList);

			// Sort the slots by slot index and sub-slot index in an ascending way
			slotList.Sort(new SlotComparer());

			// ActualIndex is the zero-based position after sorting, so it matches each entry's
			// index in Slots.
			int index = 0;
			if (Slots.Count == RawModel.Slots)
			{
				Slots.Clear();
			}

			foreach (var item in slotList)
			{
				item.ActualIndex = index;
				Slots.Add(item);
				index++;
			}
		}

		/// <summary>
		/// For a 5-slot chassis with modules in slots 1 and 3, placeholders are added for 2, 4 and
		/// 5. Slots are compared as strings against i.ToString().
		/// </summary>
		private void FillUnusedSlots(List<SlotViewModel> slotList)
		{
			// Deferred query, re-run on every Any call, so it also sees members flattened out of
			// groups and placeholders added earlier in the loop.
			var allSlots = slotList.SelectMany(x => x is MultiSlotsViewModel ? ((MultiSlotsViewModel)x).Slots.ToArray() : new[] {x});
			for (int i = 1; i <= RawModel.Slots; i++)
			{
				if (!allSlots.Any(x => x.Order == i.ToString()))
				{
					var unusedSlotViewModel = new UnusedSlotViewModel(i);
					slotList.Add(unusedSlotViewModel);
				}
			}
		}

		/// <summary>
		/// Builds a group for a module spanning several slots: one placeholder per occupied slot,
		/// then real slots swapped in where an address matches. The group members share the primary
		/// slot's address and commands.
		/// </summary>
		private IEnumerable<SlotViewModel> UpdateMultiSlots(IEnumerable<SlotViewModel> group, int[] occupiedSlots)
		{
			var children = new List<SlotViewModel>();
			// The first visible member is the primary. Every visible member is marked LeftMost.
			var primary = group.FirstOrDefault(x => x.MultiInfo.Visible);
			group.Where(x => x.MultiInfo.Visible).ForEach(x => x.LeftMost = true);

			// Occupied slots [3, 4] give: placeholder 3, separator, placeholder 4. There is no
			// separator after the last slot.
			for (int i = 0; i < occupiedSlots.Length; i++)
			{
				var slot = new SlotViewModel(new RawSlotModel(occupiedSlots[i]));
				children.Add(slot);
				if (i != occupiedSlots.Length - 1)
				{
					var separator = new SlotSeparatorViewModel();
					children.Add(separator);
				}
			}

			for (int index = 0; index < children.Count; index++)
			{
				var slot = children[index];
				// Only entries with an Order are candidates for replacement. A slot with no
				// matching address keeps its placeholder.
				if (slot.Order != null)
				{
					// Longest AddressInfo comes first, so ties in the later checks go to the entry
					// with the longest address info.
					var equalOrderSlots = group.Where(x => x.Order == slot.Order).OrderByDescending(x => x.RawModel.AddressInfo.Length);
					SlotViewModel selectSlot = null; 
					if (equalOrderSlots.Count() > 1)
					{
						// For a non-primary slot, an entry whose current format equals its raw
						// format is preferred, with IBDF as the fallback. The primary slot applies
						// the same rule but only among visible entries.
						if (slot.Order != primary?.Order)
						{
							selectSlot = equalOrderSlots.FirstOrDefault(x => x.CurrentAddressFormat == x.RawModel.AddressFormat ) ?? 
							             equalOrderSlots.First(x => x.RawModel.AddressFormat == (int)AddressFormat.IBDF);
						}
						else
						{
							selectSlot = equalOrderSlots.FirstOrDefault(x => 
							x.RawModel.Visible && x.CurrentAddressFormat == x.RawModel.AddressFormat) ??
										 equalOrderSlots.First(x => x.RawModel.Visible && x.RawModel.AddressFormat == (int)AddressFormat.IBDF);
						}
					}
					else
					{
						// With one candidate, it is used if its formats match or it is IBDF;
						// otherwise the placeholder stays.
						selectSlot = equalOrderSlots.FirstOrDefault(
							x => x.CurrentAddressFormat == x.RawModel.AddressFormat || x.RawModel.AddressFormat == (int)AddressFormat.IBDF);
					}

					if (selectSlot != null)
					{
						if (selectSlot.Order == primary?.Order)
						{
							selectSlot.LeftMost = true;
						}
						children[index] = selectSlot;
					}
				}
			}

			// Every child, placeholders and separators included, navigates to the primary's
			// address. Selecting any part of the module therefore leads to the same instrument.
			if (primary != null)
			children.ForEach(x =>
			{
				x.NavigationAddress = primary.Address;
				x.PrimarySlotAddress = primary.Address;
				x.PrimarySlotModel = primary.Model;
			});

			var masterSlot = primary;
			if (masterSlot != null)
			{
				// Copies the primary's own slot and SFP commands into its primary-command lists.
				foreach (var slotCommand in primary.SlotCommands)
				{
					masterSlot.PrimarySlotCommands.Add(slotCommand);
				}
				foreach (var sfpCommand in primary.SfpCommands)
				{
					masterSlot.PrimarySfpCommands.Add(sfpCommand);
				}
			}

			var multiSlotsViewModel = new MultiSlotsViewModel(children);
			// Selection inside the group clears the outer selection and every group's selection
			// the same way setting SelectedSlot does.
			multiSlotsViewModel.SelectionChangedHandler = () => { OnSlotSelectionChanged(); };

			return new[] {multiSlotsViewModel};
		}

		/// <summary>
		/// Raises SelectedSlot only when it was set, then clears each group's inner selection.
		/// </summary>
		private void OnSlotSelectionChanged()
		{
			if (mSelectedSlot != null)
			{
				mSelectedSlot = null;
				OnPropertyChanged("SelectedSlot");
			}

			foreach (SlotViewModel item in Slots)
			{
				var multiSlots = item as MultiSlotsViewModel;
				if (multiSlots != null && multiSlots.SelectedItem != null)
				{
					multiSlots.SelectedItem = null;
				}
			}
		}

		/// <summary>
		/// Returns false with an empty array for an empty key. Key "3,4,5" gives [3, 4, 5]. Key "3"
		/// with a multi-endpoint member gives [3].
		/// </summary>
		private static bool IsOccupiedMultiSlots(IGrouping<string, SlotViewModel> group, out int[] slots)
		{
			var result = false;
			var slotList = new List<int>();
			if (!string.IsNullOrEmpty(group.Key))
			{
				var occupiedSlots = group.Key.Split(new[] {SlotSeparator}, StringSplitOptions.RemoveEmptyEntries);
				result = occupiedSlots.Length > 1 || group.Any(x => x.RawModel.IsMultiEndpoints);
				if (result)
				{
					var firstSlot = int.Parse(occupiedSlots.FirstOrDefault());
					// Only the first number is parsed and the range is counted up from it, so the
					// list is read as consecutive slots: "7,8" gives 7 and 8.
					for (int i = firstSlot; i < firstSlot + occupiedSlots.Length; i++)
					{
						slotList.Add(i);
					}
				}
			}

			slots = slotList.ToArray();
			return result;
		}

		/// <summary>
		/// Addresses are visited in slot-number order. Those outside 1 to RawModel.Slots are
		/// skipped, and every kept address yields a new slot, duplicates included, for LoadSlots to
		/// merge.
		/// </summary>
		private IEnumerable<SlotViewModel> GenerateSingleSlots(IEnumerable<RawAddressModel> addresses, int addressFormat)
		{
			var slotList = new List<SlotViewModel>();
			foreach (var address in addresses.OrderBy(x => x.SlotNumber))
			{
				if ((address.SlotNumber >= 1 && address.SlotNumber <= RawModel.Slots))
				{
					var rawSlotModel = new RawSlotModel(address);
					var slot = new SlotViewModel(rawSlotModel);
					slotList.Add(slot);
					// The module-details entry is added first, so it leads the slot's command
					// list.
					slot.SlotCommands.Add(CreateViewModuleDetailsDescriptor(slot));
					var sfps = mSfpRepository.GetSfps(rawSlotModel.Model);
					mLogger.LogDebug(string.Format("Get {0} SFPs for {1} ", sfps.Count(),
					                               rawSlotModel.Model));
					foreach (var sfp in sfps)
					{
						// Each SFP record is cloned before its address is set to this module's
						// VISA address, so modules sharing a model get separate records.
						var item = sfp.Clone();
						item.Address = address.VisaAddress;
						// With several SFPs the label shows each one's description and version;
						// with a single SFP a generic start label is used.
						var descriptor = new CommandDescriptor
						{
							CommandName = "StartChassisModuleSoftFrontPanel",
							Name = item.ModelNumber,
							Tag = item,
							Description =
								string.IsNullOrEmpty(item.ToolTip) ? SR.GetString("TooltipStartChassisSfp") : item.ToolTip,
							Text = sfps.Count() > 1
								       ? string.Format(mResourceProvider.GetString("Label_SFPLinkFormat"), item.Description, item.Version)
								       : mResourceProvider.GetString("LabelStartSoftFrontPanel")
						};
						slot.SfpCommands.Add(descriptor);
					}

					// If the requested format exists for this slot, its VISA address replaces the
					// raw one. Otherwise the slot keeps the original address and every candidate
					// address is written to the debug log.
					var formattedAddress = GetFormattedAddress(address, addressFormat);
					if (formattedAddress != null)
					{
						rawSlotModel.Address = formattedAddress.VisaAddress;
						slot.CurrentAddressFormat = addressFormat;
						slot.UpdateAddress();
					}
					else
					{
						foreach (var addr in addresses)
						{
							mLogger.LogDebug(string.Format("{0}   {1} {2} {3} {4} {5}",addr.VisaAddress,addr.PersistentId,addr.IsBDFFormat,addr.AddressFormat,addr.ChassisNumber,addr.BusNumber));
						}
					}
				}
			}
			return slotList;
		}

		/// <summary>
		/// 1 selects IBDF, BDF selects BDF, and any other format number falls back to IBDF. The
		/// match must share chassis, bus and slot numbers with the given address.
		/// </summary>
		private RawAddressModel GetFormattedAddress(RawAddressModel address, int format)
		{
			Func<RawAddressModel,bool> formatPredicate;
			switch (format)
			{
				case (int)AddressFormat.IBDF:
					formatPredicate = a => a.IsIBDFFormat;
					break;
				case 	(int)AddressFormat.BDF:
					formatPredicate = a => a.IsBDFFormat;
					break;
				default:
					formatPredicate = a => a.IsIBDFFormat;
					break;
			}
			return mAddressRepository.GetAddresses().FirstOrDefault(x => formatPredicate(x) && x.ChassisNumber == address.ChassisNumber && x.BusNumber == address.BusNumber && x.SlotNumber == address.SlotNumber);
		}

		/// <summary>
		/// Rebuilds all three lists from the flags set in Load, so it must run after them.
		/// </summary>
		private void LoadCommandDescriptors()
		{
			ChassisInfoCommands.Clear();
			if (IsCompanyChassis)
			{
				ChassisInfoCommands.Add(new CommandDescriptor
				{
					Text = mResourceProvider.GetString("LabelViewChassisInfoOnline"),
					Description = SR.GetString("TooltipViewChassisInfoOnline"),
					CommandName = "ViewChassisInfoOnline"
				});
			}

			ManufacturerAgnosticCommands.Clear();
			// These two delete entries match the two commands' can-execute rules. The first is
			// shown for a local deletable chassis, the second for a remote chassis that is
			// disconnected.
			ManufacturerAgnosticCommands.Add(new CommandDescriptor
			{
				Text = mResourceProvider.GetString("LabelDeleteChassis"),
				Description = mResourceProvider.GetString("TipDeleteChassis"),
				CommandName = "DeleteChassis",
				IsVisible = !RawModel.IsRemoteChassis && RawModel.Deletable
			});
			ManufacturerAgnosticCommands.Add(new CommandDescriptor
			{
				Text = mResourceProvider.GetString("LabelDeleteChassis"),
				Description = mResourceProvider.GetString("TipDeleteDisconnectedChassis"),
				CommandName = "DeleteConnectedChassis",
				IsVisible = RawModel.IsRemoteChassis && !RawModel.Connected
			});

			ChassisCommands.Clear();
			if (HasControllerAddress)
			{
				// A controller address starting with "TCPIP" (case-sensitive) gets a web page
				// entry; any other controller address gets a soft front panel entry.
				if (RawModel.ControllerAddress.StartsWith("TCPIP"))
				{
					ChassisCommands.Add(new CommandDescriptor
					{
						Text = mResourceProvider.GetString("LabelViewChassisWebPage"),
						Description = mResourceProvider.GetString("TipViewChassisWebPage"),
						CommandName = "ViewChassisWebPage"
					});
				}
				else
				{
					ChassisCommands.Add(new CommandDescriptor
					{
						Text = mResourceProvider.GetString("LabelStartChassisSoftFrontPanel"),
						Description = SR.GetString("TooltipStartChassisSfp"),
						CommandName = "StartChassisSoftFrontPanel"
					});
				}
			}

			if (IsAxi)
			{
				if (HasShelfManagerAddress)
				{
					ChassisCommands.Add(new CommandDescriptor
					{
						Text = mResourceProvider.GetString("LabelViewChassisShelfManagerWebPage"),
						Description = mResourceProvider.GetString("TipViewChassisShelfManagerWebPage"),
						CommandName = "ViewChassisShelManagerWebPage"
					});
				}

				// Prevents a second soft front panel entry when the controller branch above
				// already added one.
				if (!ChassisCommands.Any(x => x.CommandName == "StartChassisSoftFrontPanel"))
				ChassisCommands.Add(new CommandDescriptor
				{
					Text = mResourceProvider.GetString("LabelStartChassisSoftFrontPanel"),
					Description = SR.GetString("TooltipStartChassisSfp"),
					CommandName = "StartChassisSoftFrontPanel"
				});
			}
		}

		/// <summary>
		/// Registers handlers by the names used in CommandName above. Each handler reads RawModel
		/// when it runs, not when it is registered, so it follows whichever chassis is loaded.
		/// </summary>
		private void RegisterCommands()
		{
			mCommandRepository.Register("ViewChassisInfoOnline",
				new DelegateCommand(() => { GoToProductWebSite(); }, () => InstrumentIdHelper.IsCompanyDevice(RawModel.Manufacturer)));

			mCommandRepository.Register("ViewChassisWebPage",
				new DelegateCommand(async () =>
				{
					// The page host comes from the controller's VISA address. Only the page launch
					// is inside the try block.
					Uri uri = new VisaInfo(RawModel.ControllerAddress).HostnameOrIpAddress.ToUri();
					try
					{
						await uri.ShowWebPageAsync();
					}
					catch (Exception ex)
					{
						ex.Handle(mLogger);
					}
				}));

			mCommandRepository.Register("ViewChassisShelManagerWebPage", new DelegateCommand(async () =>
			{
				Uri uri = new VisaInfo(RawModel.ShelfManagerAddress).HostnameOrIpAddress.ToUri();
				try
				{
					await uri.ShowWebPageAsync();
				}
				catch (Exception ex)
				{
					ex.Handle(mLogger);
				}
			}));

			mCommandRepository.Register("StartChassisSoftFrontPanel",
				new DelegateCommand(LaunchSoftwareFrontPanel, () =>
				{
					// Enabled only when a launcher can be built for the model, reports that it can
					// launch, and the chassis is connected.
					var result = false;
					var sfpRecord = GetSfpLauncher(RawModel.Model);
					if (sfpRecord != null)
					{
						mLogger.LogDebug(string.Format("SFP: {0} {1}", sfpRecord.Path, sfpRecord.Parameter));
						result = sfpRecord.CanLaunch();
					}

					return result && RawModel.Connected;
				}));

			mCommandRepository.Register("DeleteChassis",
				new DelegateCommand(
					async () =>
						   {
						       mBusyIndicateService.Show();
								try
								{
								// The number is captured first so the notification still names the
								// deleted chassis after OnDeleteSucceeded reloads the chassis
								// manager.
								var number = RawModel.ChassisNumber;
								var session =  await mApiService.DeleteChassisAsync(RawModel.ChassisNumber);
								// Busy status follows each session update. The reload runs only
								// through Then once the session finishes, and the success notice
								// is added after it.
								await mApiService.WaitSessionFinished(session,sessionData =>
								{
									mBusyIndicateService.Status = sessionData?.Status;
								},CancellationToken.None,10000)
								                         .Then(() => OnDeleteSucceeded());
								mBusyIndicateService.Hide();
								mNotificationMessageRepository.Add(new NotificationMessage(string.Format(mResourceProvider.GetString("MessageChassisDeletedFormat"), number)) { Category = "Chassis" });
								}
								catch (Exception ex)
								{
									mBusyIndicateService.Hide();
									ex.Handle(mLogger);
								}
						   },
					() => !RawModel.IsRemoteChassis && RawModel.Deletable));

			mCommandRepository.Register("DeleteConnectedChassis",
				new DelegateCommand(async () =>
				{
					// The previous busy status is saved and restored in finally, so this remote
					// delete does not leave its text behind.
					var originStatus = mBusyIndicateService.Status;
					mBusyIndicateService.Status = "Deleting Remote Chassis...";
					mBusyIndicateService.Show();
					try
					{
					var number = RawModel.ChassisNumber;
					var session = await mApiService.DeleteDisconnectedChassisAsync(RawModel.ChassisNumber);
					await mApiService.WaitSessionFinished(session, sessionData =>
					{
						mBusyIndicateService.Status = sessionData?.Status;
					}, CancellationToken.None, 25000)
									 .Then(async() =>
									 {
										 // The last session status reported during the wait
										 // becomes the result message. If none was reported, no
										 // notification is added.
										 if (!string.IsNullOrEmpty(mBusyIndicateService.Status))
										 {
											 var result = string.Format(mResourceProvider.GetString("MessageChassisDeleteResultFormat"), number, mBusyIndicateService.Status);
											 mLogger.LogInformation(result);
											 mNotificationMessageRepository.Add(new NotificationMessage(result) { Category = "Chassis" });
										 }
										 await OnDeleteSucceeded();
									 });
					}
					catch (Exception ex)
					{
						ex.Handle(mLogger);
					}
					finally
					{
						mBusyIndicateService.Hide();
						mBusyIndicateService.Status = originStatus;
					}
				}, () => !RawModel.Connected));
			mCommandRepository.Register("StartChassisModuleSoftFrontPanel",
				new DelegateCommand<CommandDescriptor>(async (descriptor) =>
				{
					// The descriptor's Tag holds the SFP record cloned in GenerateSingleSlots,
					// which already carries the module's address.
					if (descriptor != null)
					{
						var item = descriptor.Tag as RawSfpModel;
						if (item != null)
						{
							var launcher = new AppLaunchModel
							{
								Path = Path.Combine(item.Path, item.ExecutableName), Parameter = item.Address
							};
							mLogger.LogDebug(string.Format("SFP: {0} {1}", launcher.Path, launcher.Parameter));
							await launcher.LaunchAsync();
						}
					}
				}));

			mCommandRepository.Register("ViewChassisModuleDetails",
				new DelegateCommand<CommandDescriptor>(descriptor =>
				{
					if (descriptor != null)
					{
						var viewModel = descriptor.Tag as SlotViewModel;
						// Navigates through another registered command. For a member of a
						// multi-slot group, NavigationAddress is the primary slot's address.
						var command = mCommandRepository.GetCommand("ShowIntrumentManager");
						if (command != null && viewModel != null)
						{
							mLogger.LogDebug(string.Format("Address to be selected {0}", viewModel.NavigationAddress));
							command.Execute(viewModel.NavigationAddress);
						}
					}
				}));
		}

		/// <summary>
		/// Tag points back to the slot so ViewChassisModuleDetails can read its navigation address.
		/// </summary>
		private CommandDescriptor CreateViewModuleDetailsDescriptor(SlotViewModel viewModel)
		{
			return new CommandDescriptor
			{
				Name = "ViewChassisModuleDetails",
				CommandName = "ViewChassisModuleDetails",
				Text = mResourceProvider.GetString("LabelGoToInstrumentView"),
				Description = SR.GetString("TooltipGoToInstrumentList"),
				Tag = viewModel
			};
		}

		private async void LaunchSoftwareFrontPanel()
		{
			var sfpRecord = GetSfpLauncher(RawModel.Model);
			if (sfpRecord == null)
			{
				mLogger.LogWarning("Attempting to launch Soft Front Panel. The SFP Record was null. Can't continue.");
				return;
			}
			// Case-insensitive: "PXI0::…" is given the legacy-format address, while "PXI10::…" and
			// non-PXI addresses are passed unchanged.
			if (RawModel.ControllerAddress.ToLower().StartsWith("pxi") && !RawModel.ControllerAddress.ToLower().StartsWith("pxi10"))
			{
				sfpRecord.Parameter = GetLegacyFormatAddress();
			}
			else
			{
				sfpRecord.Parameter = RawModel.ControllerAddress;
			}
			mLogger.LogInformation(string.Format("SFP path: {0}, The address send to SFP is {1}", sfpRecord.Path, sfpRecord.Parameter));
			await sfpRecord.LaunchAsync();
		}

		private async void GoToProductWebSite()
		{
			await RawModel.Model.GotCompanyWebSiteAsync();
		}

		private string GetLegacyFormatAddress()
		{
			// The first address of the same model and chassis whose VISA text contains neither "-"
			// nor "CHASSIS" is used. Failing that, the controller address is used.
			var address = mAddressRepository.GetAddresses().FirstOrDefault(x => x.Model == RawModel.Model && x.ChassisNumber == RawModel.ChassisNumber && !x.VisaAddress.Contains("-") && !x.VisaAddress.Contains("CHASSIS"));
			if (address != null)
			{
				return address.VisaAddress;
			}
			return RawModel.ControllerAddress;
		}

		private async Task OnDeleteSucceeded()
		{
			mLogger.LogDebug("Delete chassis finished.");
			// Selection is cleared before the reload so the view does not keep pointing at the
			// removed chassis.
			mChassisManager.SelectedChassis = null;
			await mChassisManager.Load();
		}

		private AppLaunchModel GetSfpLauncher(string modelName)
		{
			// The launcher is built from the model name and controller address, with an empty
			// third argument.
			return mServiceProvider.BuildSfpLaunchModel(modelName, RawModel.ControllerAddress, string.Empty);
		}
	}
}
