/*
 * Models a GPIB interface board as a model element whose settings live in the base class's
 * property store under string keys. KnownGpibPciPropertyNames supplies those keys, and each typed
 * property reads and writes through GetProperty or SetProperty with one of them. Setting PNPprefix
 * or PNPsn rebuilds the stored serial number string, which keeps those two values tied to
 * SerialNumber. IsEquivalent matches boards by their five PNP identity values, while IsSameState
 * also compares the driver and bus settings. Clone builds a fresh instance and copies this one's
 * data onto it.
 */
using System.Text;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.GpibPci
{
    /// <summary>
    /// Holds the property-store keys used by ModelInterfaceGpibPci; each constant's value is its
    /// own name, so renaming a constant's value changes the key under which stored settings are
    /// found.
    /// </summary>
    public sealed class KnownGpibPciPropertyNames
    {
        /// <summary>
        /// The user specifies the interface pnp prefix (VXI plug&amp;play ID)
        /// </summary>
        public const string PNPvid = "PNPvid";

        /// <summary>
        /// The user specifies the pnp model of the interface (This and the next entry together should show the specific interface board, e.g., 0x4822.) (the VXI plug&amp;play instrument type)
        /// </summary>
        public const string PNPmodel = "PNPmodel";

        /// <summary>
        /// The user sepcifies the instance number of the interface to which the PCI ID refers (VXI plug&amp;play secondary ID)
        /// </summary>
        public const string PNPsecId = "PNPsecId";

        /// <summary>
        /// The user specifies the lower half of the (PCI) serial number that the interface reports.
        /// </summary>
        public const string PNPsn = "PNPsn";

        /// <summary>
        /// The user specifies the upper half or the queryable upper half of the (PCI) serial number that the interface reports.
        /// Queryable means that the MSB equals 00 instead of a valid letter for the upper half of the PCI serial number.
        /// This is used in conjunction with the PNPsn to uniquely identify the PCI Interface.
        /// </summary>
        public const string PNPprefix = "PNPprefix";

        /// <summary>
        /// Key for the flag saying whether this board acts as system controller on the bus; the
        /// model defaults it to true.
        /// </summary>
        public const string SystemController = "SystemController";
        /// <summary>
        /// indicates the bus address of GPIB interface.
        /// </summary>
        public const string BusAddress = "BusAddress";
        /// <summary>
        /// Keysight 488 driver initialization settings:
        /// </summary>
        public const string Keysight488AUTOPOLL = "Keysight488AUTOPOLL";
        /// <summary>
        /// Keysight 488 driver initialization settings:
        /// </summary>
        public const string Keysight488EOSChar = "Keysight488EOSChar";
        /// <summary>
        /// Keysight 488 driver initialization settings:
        /// </summary>
        public const string Keysight488EOSrd = "Keysight488EOSrd";
        /// <summary>
        /// Keysight 488 driver initialization settings:
        /// </summary>
        public const string Keysight488EOSwrt = "Keysight488EOSwrt";
        /// <summary>
        /// Keysight 488 driver initialization settings:
        /// </summary>
        public const string Keysight488EOT = "Keysight488EOT";
        /// <summary>
        /// Keysight 488 driver initialization settings:
        /// </summary>
        public const string Keysight488PPollTime = "Keysight488PPollTime";
        /// <summary>
        /// Keysight 488 driver initialization settings:
        /// </summary>
        public const string Keysight488SRE = "Keysight488SRE";
        /// <summary>
        /// Keysight 488 driver initialization settings:
        /// </summary>
        public const string Keysight488Timing = "Keysight488Timing";
        /// <summary>
        /// Keysight 488 driver initialization settings:
        /// </summary>
        public const string Keysight488TMO = "Keysight488TMO";

        /// <summary>
        /// Gpib Initialization Settings
        /// </summary>
        public const string AtnDelay = "AtnDelay";
        /// <summary>
        /// build inliened interface model number
        /// </summary>
        public const string InterfaceModelNumber = "InterfaceModelNumber";
        /// <summary>
        /// build inlined interface serial number
        /// </summary>
        public const string InterfaceSerialNumber = "InterfaceSerialNumber";
    }

    /// <summary>
    /// Typed view over the base property store for one board; it keeps no fields of its own, so
    /// every value read back is whatever was last stored under the matching key.
    /// </summary>
    public class ModelInterfaceGpibPci : ModelInterface
    {
        /// <summary>
        /// Identity values default to zero, and a zero PNPprefix is what makes
        /// GetInterfaceSerialNumber omit the two-character prefix.
        /// </summary>
        private const int PNPvid_Default = default(int);
        private const int PNPModel_Default = default(int);
        private const int PNPsecId_Default = default(int);
        private const int PNPprefix_Default = default(int);
        private const uint PNPsn_Default = default(uint);
        private const bool SystemController_Default = true;
        /// <summary>
        /// Default bus address used for the board itself when nothing else is configured.
        /// </summary>
        private const int BusAddress_Default = 21;
        private const int AtnDelay_Default = default(int);
        /// <summary>
        /// Default DeviceCapacity, assigned in the constructor and compared in IsSameState.
        /// </summary>
        private const int deviceCapacity_Default = 930;

        public ModelInterfaceGpibPci()
        {
            this.LegacyRegistrySupported = true;
            this.AgentName = IoAgentModuleGpibPci.GetAgentId();
            this.TulipDriverName = IoAgentModuleGpibPci.GetTulipDriverName();
            Exported = IoAgentModuleGpibPci.GetEnableExportDefault();
            AutoDiscoverDevices = true;
            AutoPollForDevices = true;

            // Each identity setter writes to the store; the PNPprefix and PNPsn setters below also
            // recompute SerialNumber as a side effect.
            this.PNPvid =  PNPvid_Default;
            this.PNPmodel = PNPModel_Default;
            this.PNPsecId = PNPsecId_Default;
            this.PNPprefix = PNPprefix_Default;
            this.PNPsn = PNPsn_Default;
            // The defaults give a system controller at bus address 21 with a zero attention delay.
            this.SystemController = SystemController_Default;

            this.BusAddress = BusAddress_Default;
            this.AtnDelay = AtnDelay_Default;

            // Driver settings start as autopoll on, EOS character 0 with EOS on read and write
            // off, EOT on and SRE off; the three string settings come from shared framework
            // defaults.
            Keysight488AUTOPOLL = true;
            Keysight488EOSChar = 0;
            Keysight488EOSrd = false;
            Keysight488EOSwrt = false;
            Keysight488EOT = true;
            Keysight488SRE = false;
            Keysight488PPollTime = ConnectionExpert.Framework.AgentKeys.Keysight488PPollTime_default;
            Keysight488Timing = ConnectionExpert.Framework.AgentKeys.Keysight488Timing_default;
            Keysight488TMO = ConnectionExpert.Framework.AgentKeys.Keysight488TMO_default;
            DeviceCapacity = deviceCapacity_Default;

            // This runs after the PNPprefix and PNPsn setters, so it overwrites the serial just
            // computed from the zero defaults; SerialNumber stays empty until one of those two
            // setters runs again.
            this.ModelNumber = string.Empty;
            this.SerialNumber = string.Empty;
        }

        public int PNPvid
        {
            get
            {
                return this.GetProperty<int>(KnownGpibPciPropertyNames.PNPvid);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.PNPvid, value);
            }
        }

        public int PNPmodel
        {
            get
            {
                return this.GetProperty<int>(KnownGpibPciPropertyNames.PNPmodel);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.PNPmodel, value);
            }
        }

        public int PNPsecId
        {
            get
            {
                return this.GetProperty<int>(KnownGpibPciPropertyNames.PNPsecId);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.PNPsecId, value);
            }
        }

        /// <summary>
        /// Second half of the serial number identity; only its low 16 bits are used when building
        /// the serial text.
        /// </summary>
        public int PNPprefix
        {
            get
            {
                return this.GetProperty<int>(KnownGpibPciPropertyNames.PNPprefix);
            }
            set
            {
                // The value is stored before the serial is rebuilt, because
                // GetInterfaceSerialNumber reads PNPprefix back from the store.
                SetProperty(KnownGpibPciPropertyNames.PNPprefix, value);
                this.SerialNumber = GetInterfaceSerialNumber();
            }
        }

        /// <summary>
        /// Lower half of the serial identity, formatted as eight hex digits in the serial text.
        /// </summary>
        public uint PNPsn
        {
            get
            {
                return this.GetProperty<uint>(KnownGpibPciPropertyNames.PNPsn);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.PNPsn, value);
                // Keeps SerialNumber in step with PNPsn; a direct SerialNumber assignment is
                // replaced the next time PNPprefix or PNPsn is set.
                this.SerialNumber = GetInterfaceSerialNumber();
            }
        }

        public bool SystemController
        {
            get
            {
                return this.GetProperty<bool>(KnownGpibPciPropertyNames.SystemController);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.SystemController, value);
            }
        }

        public int BusAddress
        {
            get
            {
                return this.GetProperty<int>(KnownGpibPciPropertyNames.BusAddress);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.BusAddress, value);
            }
        }

        public int AtnDelay
        {
            get
            {
                return this.GetProperty<int>(KnownGpibPciPropertyNames.AtnDelay);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.AtnDelay, value);
            }
        }

        /// <summary>
        /// this property is not input in the new interface
        /// </summary>
        public string SerialNumber
        {
            get
            {
                // Read with GetString under the InterfaceSerialNumber key, unlike the typed
                // GetProperty calls used by the numeric settings.
                return GetString(KnownGpibPciPropertyNames.InterfaceSerialNumber);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.InterfaceSerialNumber, value);
            }
        }

        /// <summary>
        ///  this property is not input in the new interface
        /// </summary>
        public string ModelNumber
        {
            get
            {
                // Nothing in this class assigns GetInterfaceModelNumber's result here; the
                // constructor only stores an empty string.
                return GetString(KnownGpibPciPropertyNames.InterfaceModelNumber);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.InterfaceModelNumber, value);
            }
        }
        /// <summary>
        /// default to 1
        /// </summary>
        public bool Keysight488AUTOPOLL
        {
            get
            {
                return this.GetProperty<bool>(KnownGpibPciPropertyNames.Keysight488AUTOPOLL);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.Keysight488AUTOPOLL, value);
            }
        }

        /// <summary>
        /// Read-only; the board number is not stored under its own key but taken from the base
        /// class's MainBoardNumber, so it is not part of IsSameState.
        /// </summary>
        public int Keysight488BoardNumber
        {
            get
            {
                return this.MainBoardNumber;
            }
        }

        /// <summary>
        /// default to 0
        /// </summary>
        public int Keysight488EOSChar
        {
            get
            {
                return this.GetProperty<int>(KnownGpibPciPropertyNames.Keysight488EOSChar);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.Keysight488EOSChar, value);
            }
        }

        /// <summary>
        /// default to 0
        /// </summary>
        public bool Keysight488EOSrd
        {
            get
            {
                return this.GetProperty<bool>(KnownGpibPciPropertyNames.Keysight488EOSrd);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.Keysight488EOSrd, value);
            }
        }

        /// <summary>
        /// default to 0
        /// </summary>
        public bool Keysight488EOSwrt
        {
            get
            {
                return this.GetProperty<bool>(KnownGpibPciPropertyNames.Keysight488EOSwrt);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.Keysight488EOSwrt, value);
            }
        }

        /// <summary>
        /// default to 1
        /// </summary>
        public bool Keysight488EOT
        {
            get
            {
                return this.GetProperty<bool>(KnownGpibPciPropertyNames.Keysight488EOT);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.Keysight488EOT, value);
            }
        }

        /// <summary>
        /// The poll time, timing and timeout settings are kept as strings, and IsSameState compares
        /// them with ordinal string equality.
        /// </summary>
        public string Keysight488PPollTime
        {
            get
            {
                return this.GetProperty<string>(KnownGpibPciPropertyNames.Keysight488PPollTime);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.Keysight488PPollTime, value);
            }
        }

        /// <summary>
        /// default to 0
        /// </summary>
        public bool Keysight488SRE
        {
            get
            {
                return this.GetProperty<bool>(KnownGpibPciPropertyNames.Keysight488SRE);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.Keysight488SRE, value);
            }
        }

        public string Keysight488Timing
        {
            get
            {
                return this.GetProperty<string>(KnownGpibPciPropertyNames.Keysight488Timing);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.Keysight488Timing, value);
            }
        }

        public string Keysight488TMO
        {
            get
            {
                return this.GetProperty<string>(KnownGpibPciPropertyNames.Keysight488TMO);
            }
            set
            {
                SetProperty(KnownGpibPciPropertyNames.Keysight488TMO, value);
            }
        }

        /// <summary>
        /// Always reports the GPIB interface type, whatever the stored settings are.
        /// </summary>
        public override ConnectionExpert.Framework.VisaInterfaceType VisaInterfaceType
        {
            get
            {
                return ConnectionExpert.Framework.VisaInterfaceType.GpibInterface;
            }
        }

        #region implementation of ModelElement
        /// <summary>
        /// Two elements count as the same physical board only when both are this type and all five
        /// PNP identity values match; bus address, driver settings and base state are ignored here.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelInterfaceGpibPci ele = element as ModelInterfaceGpibPci;
            // A null element or one of another type fails the as-cast, so the method returns false
            // before any property is read.
            bool baseOne = ele != null;
            return baseOne
                && this.PNPvid == ele.PNPvid
                && this.PNPmodel == ele.PNPmodel
                && this.PNPsecId == ele.PNPsecId
                && this.PNPprefix == ele.PNPprefix
                && this.PNPsn == ele.PNPsn;
        }

        /// <summary>
        /// Unlike IsEquivalent, this also requires the base state to match and covers the derived
        /// serial and model strings, bus settings, device capacity and the driver settings.
        /// </summary>
        public override bool IsSameState(ModelElement element)
        {
            // The base comparison runs first and is kept separately, so a match here alone is not
            // enough; both it and the local checks must be true.
            bool baseOne = base.IsSameState(element);

            ModelInterfaceGpibPci ele = element as ModelInterfaceGpibPci;
            bool mine = ele != null
                && this.PNPvid == ele.PNPvid
                && this.PNPmodel == ele.PNPmodel
                && this.PNPsecId == ele.PNPsecId
                && this.PNPprefix == ele.PNPprefix
                && this.PNPsn == ele.PNPsn
                && this.SerialNumber == ele.SerialNumber
                && this.ModelNumber == ele.ModelNumber
                && this.BusAddress == ele.BusAddress
                && this.SystemController == ele.SystemController
                && this.AutoDiscoverDevices == ele.AutoDiscoverDevices
                && this.AtnDelay == ele.AtnDelay
                && this.DeviceCapacity == ele.DeviceCapacity
                && this.Keysight488AUTOPOLL == ele.Keysight488AUTOPOLL
                && this.Keysight488EOSChar == ele.Keysight488EOSChar
                && this.Keysight488EOSrd == ele.Keysight488EOSrd
                && this.Keysight488EOSwrt == ele.Keysight488EOSwrt
                && this.Keysight488EOT == ele.Keysight488EOT
                && this.Keysight488PPollTime == ele.Keysight488PPollTime
                && this.Keysight488SRE == ele.Keysight488SRE
                && this.Keysight488Timing == ele.Keysight488Timing
                && this.Keysight488TMO == ele.Keysight488TMO;

            return baseOne && mine;
        }

        /// <summary>
        /// The clone first receives constructor defaults, then CopyDataTo is called to move this
        /// instance's data onto it, so any value the copy does not carry keeps its default.
        /// </summary>
        public override ModelElement Clone()
        {
            var clone = new ModelInterfaceGpibPci();
            this.CopyDataTo(clone);
            return clone;
        }
        #endregion

        #region helpers
        /// <summary>
        /// Builds the serial text from PNPprefix and PNPsn: for example PNPprefix 0x4142 gives
        /// bytes 0x41 and 0x42, read as ASCII "AB", and PNPsn 0x1234 gives "00001234", so the
        /// result is "AB00001234".
        /// </summary>
        public string GetInterfaceSerialNumber()
        {
            string prefix = string.Empty;
            // A zero prefix leaves the prefix empty, so only the eight hex digits from PNPsn
            // remain, as in "00001234".
            if (!PNPprefix.Equals(0))
            {
                // The high byte comes first, then the low byte; bits above the low 16 are masked
                // off, and a zero high byte with a nonzero low byte yields a NUL character at the
                // front.
                byte[] charBytes = new byte[2] { (byte)((PNPprefix >> 8) & 0xff), (byte)(PNPprefix & 0xff) };
                prefix = Encoding.ASCII.GetString(charBytes);
            }
            // Uppercase hex padded to eight digits, so any uint fills exactly eight characters,
            // from "00000000" to "FFFFFFFF".
            string sn = string.Format("{0:X8}", PNPsn);

            return string.Format("{0}{1}", prefix, sn);
        }

        /// <summary>
        /// Builds a display model string from PNPmodel; the five listed codes each pick a sub-name,
        /// and the vendor name and trailing "GPIB" are always added.
        /// </summary>
        public string GetInterfaceModelNumber()
        {
            string deviceName = "Keysight Technologies";
            string deviceSubName = string.Empty;
            string gpibModel = "GPIB";
            switch (PNPmodel)
            {
                case 0x9050:
                    deviceSubName = "82350A PCI";
                    break;
                case 0x0B01:
                    deviceSubName = "82350B PCI";
                    break;
                case 0x12D6:
                    deviceSubName = "82350C PCI";
                    break;
                case 0x1218:
                    deviceSubName = "82351A PCIe";
                    break;
                case 0x12D7:
                    deviceSubName = "82351B PCIe";
                    break;
                // For any other code the sub-name stays empty, so the result holds two spaces
                // between the vendor name and "GPIB".
                default:
                    break;
            }
            return string.Format("{0} {1} {2}", deviceName, deviceSubName, gpibModel);
        }
        #endregion
    }
}
