/*
 * Edits a VXI-FireWire interface: fixed option lists for bus request level, timeout, trigger
 * polarity and trigger logic family, plus the chosen values bound to the view. LoadContent runs
 * the base load and copies the metadata fields into properties. It then asks ApiService for the
 * used interface ids and logical units to fill the free-choice lists, and sets the header last.
 * SaveChanges writes every field back. Choosing a trigger logic family also sets the trigger input
 * voltage and whether it can be edited. Two lazily built commands launch the resource manager and
 * locate the chassis.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Connectivity.Common;
using Connectivity.Presentation;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;

namespace ConnectionExpert.Client.Components.Instruments
{
   public sealed class VxiFirewireEditViewModel : InstrumentEditViewModel
   {
      /// <summary>
      /// Each list is built on the first read of its property, and each view model gets its own
      /// copy.
      /// </summary>
      private Lazy<ObservableCollection<string>> mRequestLevels;
      private Lazy<ObservableCollection<string>> mTimeouts;
      /// <summary>
      /// Each tuple pairs a display text with a short code, for example "High-To-Low" with "HL".
      /// </summary>
      private Lazy<ObservableCollection<Tuple<string, string>>> mPolarities;
      private Lazy<ObservableCollection<string>> mTriggerLevels;

      /// <summary>
      /// Both commands are created on the first get of their properties and cached in these fields.
      /// </summary>
      private ICommand mShowResMgrCommand;
      private ICommand mLocateCommand;

      private string mSelectedRequestLevel = string.Empty;
      private string mSelectedTimeout = string.Empty;
      private int mDelay;
      private bool mUseExtendedMemory;
      private bool mEnableExternalClock;
      private string mInPolarity = string.Empty;
      private string mOutPolarity = string.Empty;
      private string mSelectedTriggerLevel = string.Empty;
      private bool mEnableInputVolt;
      private double mTriggerInVolts;

      public VxiFirewireEditViewModel(IServiceProvider serviceProvider)
         : base(serviceProvider)
      {
         DeviceName = "VXI-Firewire interface";
         AgentName = "IoAgentVxiFirewire";

         mRequestLevels = new Lazy<ObservableCollection<string>>(() =>
         {
            return new ObservableCollection<string>
            {
               "0", "1", "2", "3"
            };
         });

         mTimeouts = new Lazy<ObservableCollection<string>>(() =>
         {
            return new ObservableCollection<string>
            {
               "Auto", "On", "Off"
            };
         });

         mPolarities = new Lazy<ObservableCollection<Tuple<string, string>>>(() =>
         {
            return new ObservableCollection<Tuple<string, string>>
            {
               Tuple.Create("High-To-Low", "HL"),
               Tuple.Create("Low-To-High", "LH")
            };
         });

         mTriggerLevels = new Lazy<ObservableCollection<string>>(() =>
         {
            return new ObservableCollection<string>
            {
               "TTL", "CMOS", "ECL", "Other",
            };
         });
      }

      #region Properties

      public VxiFirewireInterfaceMetadata VxiFirewireInterfaceModel
      {
         get { return Model.As<VxiFirewireInterfaceMetadata>(); }
      }

      public int Delay
      {
         get
         {
            return mDelay;
         }

         set
         {
            if (mDelay != value)
            {
               mDelay = value;
               OnPropertyChanged("Delay");
            }
         }
      }


      public ObservableCollection<string> RequestLevels
      {
         get
         {
            return mRequestLevels.Value;
         }
      }

      public ObservableCollection<string> Timeouts
      {
         get
         {
            return mTimeouts.Value;
         }
      }

      public ObservableCollection<Tuple<string, string>> Polarites
      {
         get
         {
            return mPolarities.Value;
         }
      }

      public ObservableCollection<string> TriggerLevels
      {
         get
         {
            return mTriggerLevels.Value;
         }
      }

      public string SelectedRequestLevel
      {
         get
         {
            return mSelectedRequestLevel;
         }

         set
         {
            if (mSelectedRequestLevel != value)
            {
               mSelectedRequestLevel = value;
               OnPropertyChanged("SelectedRequestLevel");
            }
         }
      }

      public string SelectedTimeout
      {
         get
         {
            return mSelectedTimeout;
         }

         set
         {
            if (mSelectedTimeout != value)
            {
               mSelectedTimeout = value;
               OnPropertyChanged("SelectedTimeout");
            }
         }
      }

      public bool UseExtendedMemory
      {
         get
         {
            return mUseExtendedMemory;
         }

         set
         {
            if (mUseExtendedMemory != value)
            {
               mUseExtendedMemory = value;
               OnPropertyChanged("UseExtendedMemory");
            }
         }
      }

      public bool EnableExternalClock
      {
         get
         {
            return mEnableExternalClock;
         }

         set
         {
            if (mEnableExternalClock != value)
            {
               mEnableExternalClock = value;
               OnPropertyChanged("EnableExternalClock");
            }
         }
      }

      public bool EnableInputVolt
      {
         get
         {
            return mEnableInputVolt;
         }

         set
         {
            if (mEnableInputVolt != value)
            {
               mEnableInputVolt = value;
               OnPropertyChanged("EnableInputVolt");
            }
         }
      }


      /// <summary>
      /// LoadContent fills this with the logical unit numbers still free.
      /// </summary>
      public ObservableCollection<int> AvailableLus { get; } = new ObservableCollection<int>();

      public string InPolarity
      {
         get
         {
            return mInPolarity;
         }

         set
         {
            if (mInPolarity != value)
            {
               mInPolarity = value;
               OnPropertyChanged("InPolarity");
            }
         }
      }

      public string OutPolarity
      {
         get
         {
            return mOutPolarity;
         }

         set
         {
            if (mOutPolarity != value)
            {
               mOutPolarity = value;
               OnPropertyChanged("OutPolarity");
            }
         }
      }

      public string SelectedTriggerLevel
      {
         get
         {
            return mSelectedTriggerLevel;
         }

         set
         {
            if (mSelectedTriggerLevel != value)
            {
               mSelectedTriggerLevel = value;
               OnPropertyChanged("SelectedTriggerLevel");
               // Runs after the change notice, so picking a family can in turn change
               // TriggerInVolts and EnableInputVolt.
               UpdateTriggerInVolts();

            }
         }
      }

      public double TriggerInVolts
      {
         get
         {
            return mTriggerInVolts;
         }

         set
         {
            // Both bounds are inclusive. A value outside -30 to 30 is dropped without notice:
            // setting 45.0 keeps the old value and raises no PropertyChanged.
            if (mTriggerInVolts != value && value >= -30.0 && value <= 30.0)
            {
               mTriggerInVolts = value;
               OnPropertyChanged("TriggerInVolts");
            }
         }
      }

      #endregion

      #region Commands

      public ICommand ShowResourceManagerCommand
      {
         get
         {
            if (mShowResMgrCommand == null)
            {
               // The lambda reads SiclInterfaceId and LogicalUnit when the command runs, not when
               // it is built, so with "vxi" and 16 it passes "vxi 16".
               mShowResMgrCommand =
                  new DelegateCommand(
                     () => ExternalAppExtensions.LaunchVxiResourceManager(ServiceProvider.GetService<ExternalApp>(),
                        SiclInterfaceId + " " + LogicalUnit));

               // The name is the runtime type name plus a suffix, here
               // "VxiFirewireEditViewModel_ShowResourceManagerCommand".
               mShowResMgrCommand.TrySetCommandName(GetType().Name + "_ShowResourceManagerCommand");
            }

            return mShowResMgrCommand;
         }
      }

      public ICommand LocateCommand
      {
         get
         {
            if (mLocateCommand == null)
            {
               mLocateCommand = new DelegateCommand(() => LocateChassis());
               mLocateCommand.TrySetCommandName(GetType().Name + "_LocateCommand");
            }

            return mLocateCommand;
         }
      }

      /// <summary>
      /// Being async void, this cannot be awaited by the command, so the call returns at the first
      /// await and the locate request completes on its own.
      /// </summary>
      private async void LocateChassis()
      {
         await ApiService.LocateVxiFirewireChassis(SiclInterfaceId);
      }

      #endregion

      #region Overrides

      protected override InstrumentMetadata LoadRawModel()
      {
         return GetModel<VxiFirewireInterfaceMetadata>();
      }

      protected override async Task LoadContent()
      {
         // The base load must finish before VxiFirewireInterfaceModel is read.
         await base.LoadContent();

         Delay = VxiFirewireInterfaceModel.RsrcMngrDelay;
         SelectedRequestLevel = VxiFirewireInterfaceModel.VmeBusReqLvl;
         SelectedTimeout = VxiFirewireInterfaceModel.VmeBto;
         UseExtendedMemory = VxiFirewireInterfaceModel.UseAllExtendedMem;
         EnableExternalClock = VxiFirewireInterfaceModel.ExtClockEnable;
         InPolarity = VxiFirewireInterfaceModel.ExtTrigInPolarity;
         OutPolarity = VxiFirewireInterfaceModel.ExtTrigOutPolarity;
         // Order matters: setting the family runs UpdateTriggerInVolts, which loads its preset,
         // and the next line then restores the stored level. A stored "TTL" with 2.0 ends at 2.0,
         // not 1.6. A stored level outside ±30 is rejected, so the 1.6 preset stays.
         SelectedTriggerLevel = VxiFirewireInterfaceModel.ExtTrigInLogicFamily;
         TriggerInVolts = VxiFirewireInterfaceModel.ExtTrigInLevel;

         // One call returns both the VISA and the SICL id sets used below.
         var usedIds = await ApiService.GetAllUsedInterfaceIdsAsync();

         // VISA names use upper-case "VXI" and SICL names lower-case "vxi". Each call gets the
         // range bounds, the used ids and this interface's current id.
         GenerateAvailableInterfaceList("VXI", InstrumentConsts.MinVisaIDRange, InstrumentConsts.MaxVisaIDCount, usedIds.VisaIds, VisaInterfaceId).ForEach(x =>
         {
            AvailableVisaIds.Add(x);
         });


         GenerateAvailableInterfaceList("vxi", InstrumentConsts.MinSiclIDRange, InstrumentConsts.MaxSiclIDCount, usedIds.SiclIds, SiclInterfaceId).ForEach(x =>
         {
            AvailableSiclIds.Add(x);
         });

         var usedLus = await ApiService.GetUsedLusAsync();

         GenerateAvailableLuList(InstrumentConsts.MinLURange, InstrumentConsts.MaxLUCount, usedLus, LogicalUnit).ForEach(x =>
         {
            AvailableLus.Add(x);
         });

         // Runs last, after the model and the lists are loaded.
         GenerateHeader();
      }

      protected override async Task SaveChanges()
      {
         // The base save runs first, then each field is written back in the same order LoadContent
         // read it.
         await base.SaveChanges();

         VxiFirewireInterfaceModel.RsrcMngrDelay = Delay;
         VxiFirewireInterfaceModel.VmeBusReqLvl = SelectedRequestLevel;
         VxiFirewireInterfaceModel.VmeBto = SelectedTimeout;
         VxiFirewireInterfaceModel.UseAllExtendedMem = UseExtendedMemory;
         VxiFirewireInterfaceModel.ExtClockEnable = EnableExternalClock;
         VxiFirewireInterfaceModel.ExtTrigInPolarity = InPolarity;
         VxiFirewireInterfaceModel.ExtTrigOutPolarity = OutPolarity;
         VxiFirewireInterfaceModel.ExtTrigInLogicFamily = SelectedTriggerLevel;
         VxiFirewireInterfaceModel.ExtTrigInLevel = TriggerInVolts;
      }

      protected override void OnModelChanged(InstrumentMetadata model)
      {
         base.OnModelChanged(model);

         // Builds the name from the default text, a space and the model's VisaName; IsEditMode
         // then compares this combined name with the bare default.
         DeviceName = "VXI-Firewire interface".Combine(" ").Combine(model.VisaName);

         // Runs only after DeviceName is updated.
         OnLoad();
      }

      public override bool IsEditMode()
      {
         // Ordinal comparison: any name other than the exact default counts as edit mode.
         return !DeviceName.Equals("VXI-Firewire interface") ? true : false;
      }

      public override string GetHelpTopic()
      {
         // Uses the base IsEdit flag; in add mode no help topic is returned.
         return IsEdit ? "VxiFirewireIntfc" : null;
      }

      #endregion

      #region Private Methods

      private void GenerateHeader()
      {
         // In view mode the header is left as it is.
         if (!InViewMode)
         {
            if (IsEditMode())
            {
               Header = ResourceProvider.GetString("HeaderVxiInterfaceEdit");
            }
            else
            {
               Header = ResourceProvider.GetString("HeaderVxiInterfaceAdd");
            }
         }
      }

      private void UpdateTriggerInVolts()
      {
         var trigType = SelectedTriggerLevel;
         // A null or empty selection changes neither the voltage nor the input flag.
         if (string.IsNullOrEmpty(trigType))
         {
            return;
         }

         switch (trigType)
         {
            case "TTL":
               // Each fixed family loads its preset voltage and locks the input.
               TriggerInVolts = 1.6;
               EnableInputVolt = false;
               break;
            case "CMOS":
               TriggerInVolts = 2.6;
               EnableInputVolt = false;
               break;
            case "ECL":
               TriggerInVolts = -1.23;
               EnableInputVolt = false;
               break;
            // "Other" keeps the current voltage and unlocks the input so a value can be typed.
            case "Other":
               EnableInputVolt = true;
               break;
            // Any text outside the four listed families leaves both the voltage and the input flag
            // unchanged.
            default:
               break;
         }
      }

      #endregion
   }
}
