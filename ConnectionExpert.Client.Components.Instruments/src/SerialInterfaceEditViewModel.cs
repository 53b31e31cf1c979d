/*
 * Edits one serial interface's settings as bindable strings on top of InstrumentEditViewModel.
 * LoadContent runs the base load, fetches the used interface IDs and LUs, and copies each setting
 * from the SerialInterfaceMetadata model into a property, turning null into empty. It then fills
 * the VISA, SICL and LU choice lists. Outside view mode it also fills the serial option lists from
 * the fixed arrays and sets the header. SaveChanges writes the settings back into the same
 * metadata before the base save. UpdateViewModeStatus sets CanAddInstruments from the menu status
 * service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Connectivity.Presentation;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.Components.Instruments
{
	public class SerialInterfaceEditViewModel : InstrumentEditViewModel
	{
		/// <summary>
		/// Fixed choices for the combo boxes. They are copied into the matching Available
		/// collections only when LoadContent runs outside view mode, and the chosen string is
		/// stored in the metadata exactly as shown.
		/// </summary>
		private static readonly string[] DefaultBaudRates = new string[23]
		{
			"50", "75", "110", "134", "150", "300", "1200", "2400", "3600", "4800",
			"9600", "19200", "38400", "57600", "76800", "96000", "115200", "134400", "172800", "211200",
			"230400", "460800", "921600"
		};

		private static readonly string[] DefaultStopBits = new string[2]
		{
			"1",
			"2"
		};

		private static readonly string[] DefaultDataSizes = new string[4]
		{
			"5",
			"6",
			"7",
			"8"
		};

		private static readonly string[] DefaultParities = new string[5]
		{
			"NONE",
			"ODD",
			"EVEN",
			"SPACE",
			"MARK"
		};

		private static readonly string[] DefaultFlows = new string[4]
		{
			"NONE",
			"XON/XOFF",
			"RTS/CTS",
			"DTR/DSR"
		};

		private static readonly string[] DefaultSRQs = new string[4]
		{
			"RI",
			"CTS",
			"DSR",
			"DCD"
		};

		private bool mCanAddInstruments;

		/// <summary>
		/// The string fields start empty, and LoadContent maps nulls from the model to empty, so
		/// bound properties never hold null after a load.
		/// </summary>
		private string mUsedAddressesOnThisInterface = string.Empty;

		private string mPortNumber = string.Empty;

		private string mBaudRate = string.Empty;

		private string mDataSize = string.Empty;

		private string mFlow = string.Empty;

		private string mStopBits = string.Empty;

		private string mParity = string.Empty;

		private string mSRQ = string.Empty;

		private string mDescription = string.Empty;

		/// <summary>
		/// LoadContent fills this from GenerateAvailableLuList whether or not the view is in view
		/// mode.
		/// </summary>
		public ObservableCollection<int> AvailableLus { get; } = new ObservableCollection<int>();


		public ObservableCollection<string> AvailableBaudRates { get; } = new ObservableCollection<string>();


		public ObservableCollection<string> AvailableStopBits { get; } = new ObservableCollection<string>();


		public ObservableCollection<string> AvailableDataSizes { get; } = new ObservableCollection<string>();


		public ObservableCollection<string> AvailableParities { get; } = new ObservableCollection<string>();


		public ObservableCollection<string> AvailableFlows { get; } = new ObservableCollection<string>();


		public ObservableCollection<string> AvailableSRQs { get; } = new ObservableCollection<string>();


		public string UsedAddressesOnThisInterface
		{
			get
			{
				return mUsedAddressesOnThisInterface;
			}
			set
			{
				if (mUsedAddressesOnThisInterface != value)
				{
					mUsedAddressesOnThisInterface = value;
					OnPropertyChanged("UsedAddressesOnThisInterface");
				}
			}
		}

		public string PortNumber
		{
			get
			{
				return mPortNumber;
			}
			set
			{
				if (mPortNumber != value)
				{
					mPortNumber = value;
					OnPropertyChanged("PortNumber");
				}
			}
		}

		public string BaudRate
		{
			get
			{
				return mBaudRate;
			}
			set
			{
				if (mBaudRate != value)
				{
					mBaudRate = value;
					OnPropertyChanged("BaudRate");
				}
			}
		}

		public string DataSize
		{
			get
			{
				return mDataSize;
			}
			set
			{
				if (mDataSize != value)
				{
					mDataSize = value;
					OnPropertyChanged("DataSize");
				}
			}
		}

		public string Flow
		{
			get
			{
				return mFlow;
			}
			set
			{
				if (mFlow != value)
				{
					mFlow = value;
					OnPropertyChanged("Flow");
				}
			}
		}

		public string StopBits
		{
			get
			{
				return mStopBits;
			}
			set
			{
				if (mStopBits != value)
				{
					mStopBits = value;
					OnPropertyChanged("StopBits");
				}
			}
		}

		public string Parity
		{
			get
			{
				return mParity;
			}
			set
			{
				if (mParity != value)
				{
					mParity = value;
					OnPropertyChanged("Parity");
				}
			}
		}

		public string SRQ
		{
			get
			{
				return mSRQ;
			}
			set
			{
				if (mSRQ != value)
				{
					mSRQ = value;
					OnPropertyChanged("SRQ");
				}
			}
		}

		public string Description
		{
			get
			{
				return mDescription;
			}
			set
			{
				if (mDescription != value)
				{
					mDescription = value;
					OnPropertyChanged("Description");
				}
			}
		}

		public bool CanAddInstruments
		{
			get
			{
				return mCanAddInstruments;
			}
			set
			{
				if (mCanAddInstruments != value)
				{
					mCanAddInstruments = value;
					OnPropertyChanged("CanAddInstruments");
				}
			}
		}

		/// <summary>
		/// Reads base.Model on every access, so it follows whatever model the base currently holds.
		/// Both loading and saving go through it.
		/// </summary>
		private SerialInterfaceMetadata RawAsrlInterface => base.Model.As<SerialInterfaceMetadata>();

		public SerialInterfaceEditViewModel(IServiceProvider serviceProvider)
			: base(serviceProvider)
		{
			// The agent and device names are fixed for this view model. OnModelChanged later
			// extends the device name with the model's VISA name.
			base.AgentName = "IoAgentAsrl";
			base.DeviceName = "Serial interface";
		}

		protected override InstrumentMetadata LoadRawModel()
		{
			return GetModel<SerialInterfaceMetadata>();
		}

		/// <summary>
		/// The eight serial fields are assigned to the metadata before base.SaveChanges runs, so
		/// the base save sees the edited values.
		/// </summary>
		protected override async Task SaveChanges()
		{
			RawAsrlInterface.UsedAddressesOnThisInterface = UsedAddressesOnThisInterface;
			RawAsrlInterface.PortNumber = PortNumber;
			RawAsrlInterface.BaudRate = BaudRate;
			RawAsrlInterface.DataSize = DataSize;
			RawAsrlInterface.Flow = Flow;
			RawAsrlInterface.StopBits = StopBits;
			RawAsrlInterface.Parity = Parity;
			RawAsrlInterface.SRQ = SRQ;
			await base.SaveChanges();
		}

		protected override async Task LoadContent()
		{
			// The base load runs first, and the model is only read through RawAsrlInterface after
			// it completes.
			await base.LoadContent();
			// The two API calls are awaited one after the other. Their results give the used IDs
			// and used LUs for the choice lists below.
			UsedInterfaceIdModel allIds = await ApiService.GetAllUsedInterfaceIdsAsync();
			IEnumerable<int> usedLus = await ApiService.GetUsedLusAsync();
			// These identifiers are set before the lists are generated because each one is passed
			// to its generator as the current value.
			VisaInterfaceId = RawAsrlInterface.VisaName;
			SiclInterfaceId = RawAsrlInterface.Name;
			LogicalUnit = RawAsrlInterface.LU;
			UsedAddressesOnThisInterface = RawAsrlInterface.UsedAddressesOnThisInterface ?? string.Empty;
			PortNumber = RawAsrlInterface.PortNumber ?? string.Empty;
			BaudRate = RawAsrlInterface.BaudRate ?? string.Empty;
			DataSize = RawAsrlInterface.DataSize ?? string.Empty;
			Flow = RawAsrlInterface.Flow ?? string.Empty;
			StopBits = RawAsrlInterface.StopBits ?? string.Empty;
			Parity = RawAsrlInterface.Parity ?? string.Empty;
			SRQ = RawAsrlInterface.SRQ ?? string.Empty;
			Description = RawAsrlInterface.Description ?? string.Empty;
			// VISA ids use the "ASRL" prefix and the VISA range constants; SICL ids use "COM" and
			// the SICL constants. Each takes its used IDs from allIds.
			IEnumerable<string> visaIds = GenerateAvailableInterfaceList("ASRL", InstrumentConsts.MinVisaIDRange, InstrumentConsts.MaxVisaIDCount, allIds.VisaIds, VisaInterfaceId);
			visaIds.ForEach(delegate(string x)
			{
				AvailableVisaIds.Add(x);
			});
			IEnumerable<string> siclIds = GenerateAvailableInterfaceList("COM", InstrumentConsts.MinSiclIDRange, InstrumentConsts.MaxSiclIDCount, allIds.SiclIds, SiclInterfaceId);
			siclIds.ForEach(delegate(string x)
			{
				AvailableSiclIds.Add(x);
			});
			IEnumerable<int> logicalUnits = GenerateAvailableLuList(InstrumentConsts.MinLURange, InstrumentConsts.MaxLUCount, usedLus, LogicalUnit);
			logicalUnits.ForEach(delegate(int x)
			{
				AvailableLus.Add(x);
			});
			// In view mode the serial option lists are not filled here and the header is not set,
			// so only the ID and LU lists receive entries.
			if (!InViewMode)
			{
				DefaultBaudRates.ForEach(delegate(string x)
				{
					AvailableBaudRates.Add(x);
				});
				DefaultStopBits.ForEach(delegate(string x)
				{
					AvailableStopBits.Add(x);
				});
				DefaultDataSizes.ForEach(delegate(string x)
				{
					AvailableDataSizes.Add(x);
				});
				DefaultParities.ForEach(delegate(string x)
				{
					AvailableParities.Add(x);
				});
				DefaultFlows.ForEach(delegate(string x)
				{
					AvailableFlows.Add(x);
				});
				DefaultSRQs.ForEach(delegate(string x)
				{
					AvailableSRQs.Add(x);
				});
				Header = ResourceProvider.GetString("LabelHeaderEditSerialInterface");
			}
		}

		/// <summary>
		/// Always reports edit mode, whatever IsEdit holds. GetHelpTopic relies on IsEdit instead.
		/// </summary>
		public override bool IsEditMode()
		{
			return true;
		}

		protected override void OnModelChanged(InstrumentMetadata model)
		{
			// Appends " " and the new model's VisaName to the base device name, then reloads
			// through OnLoad.
			base.DeviceName = "Serial interface".Combine(" ").Combine(model.VisaName);
			OnLoad();
		}

		public override string GetHelpTopic()
		{
			// The help topic depends on IsEdit: "AsrlInstr_Edit" when editing, "AsrlInstr_Add"
			// otherwise.
			if (base.IsEdit)
			{
				return "AsrlInstr_Edit";
			}
			return "AsrlInstr_Add";
		}

		public override void UpdateViewModeStatus()
		{
			// The base update runs first. The code then takes the first interface in
			// MyInstrumentListViewModel.Interfaces whose VisaAddress equals VisaInterfaceId.
			base.UpdateViewModeStatus();
			bool canAdd = false;
			IMenuStatusService service = base.ServiceProvider.GetService<IMenuStatusService>();
			InterfaceViewModel interfaceViewModel = base.ServiceProvider.GetService<MyInstrumentListViewModel>().Interfaces.Where((InterfaceViewModel i) => i.VisaAddress == base.VisaInterfaceId).FirstOrDefault();
			// When no interface matches, CanAddInstruments stays false. Otherwise it takes the
			// IsEnabled value from the menu status service's check for that interface.
			if (interfaceViewModel != null)
			{
				canAdd = service.CanAddInstruments(interfaceViewModel).IsEnabled;
			}
			CanAddInstruments = canAdd;
		}
	}
}
