/*
 * Models a PXI-family chassis as a device element owned by the PXI agent, holding its slot,
 * trigger, PCI bus and controller-address data. ChassisNumber and IsPxi live in the base property
 * bag through GetProperty and SetProperty. Most other values live in private fields, and only
 * certain setters and getters mirror them into Properties. IsEquivalent decides whether two
 * snapshots describe the same physical chassis, IsSameState adds placement and connection checks
 * on top, and Clone relies on CopyDataTo to carry every field across. The VISA name is derived on
 * each read from the parent PXI interface and the chassis number.
 */
using System;
using ConnectionExpert.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Server.Components.PXI.IoAgent;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.PXI
{
    public class ModelChassis : Framework.ModelDevice
    {
        /// <summary>
        /// Backing fields for the properties below; the constructor assigns nearly all of them
        /// again, so its values (for example IsKeysightChassis 0 rather than the 1 here) are the
        /// ones a new chassis starts with.
        /// </summary>
        private int _numSlots;
        private string _chassisSftPath = string.Empty;

        private int _chassisType;
        private string _chassisTechnology = string.Empty;

        private int _parentNum = -1;
        private string _slotList = string.Empty;
        private string _triggerBusList = string.Empty;
        private string _triggerSlotList = string.Empty;
        private string _controllerAddress = string.Empty;
        private string _mACAddress = string.Empty;
        private int _isKeysightChassis = 1;

        private bool _isFpgaChassis = false;
        private bool _fpgaChassisState = false;

        private string _pciBusSegmentList = string.Empty;
        private string _pciBusNumberList = string.Empty;
        private int _deletable = 0; // default to false
        private int _interfaceNumber;
        private int _connected = 1;

        private string _chassisID = string.Empty;

        /// <summary>
        /// Separates the local controller address from the shelf manager address inside
        /// RawControllerAddress, as in "ctrl+shelf".
        /// </summary>
        private const char CompoundAddressInfoDelimiter = '+';

        /// <summary>
        /// Every property is set through its setter, so setters with side effects run here too:
        /// InterfaceNumber writes Properties["InterfaceNumber"], while RawControllerAddress and
        /// ChassisID receive empty strings and so leave Properties untouched.
        /// </summary>
        public ModelChassis()
        {
            this.AgentName = IoAgentModulePxi.GetAgentId();
            this.ElementType = "Chassis";

            this.ControllerAddress = string.Empty;
            this.ShelfManagerAddress = string.Empty;

            this.ChassisNumber = -1;
            this.NumberOfSlots = -1;
            this.SfpPath = string.Empty;
            this.ChassisType = 0;
            this.ParentNum = -1;
            this.SlotList = string.Empty;
            this.TriggerBusList = string.Empty;
            this.TriggerSlotList = string.Empty;
            this.RawControllerAddress = string.Empty;
            this.PciBusNumberList = string.Empty;
            this.PciBusSegmentList = string.Empty;
            this.MACAddress = string.Empty;
            this.IsKeysightChassis = 0; //Default to false
            this.Deletable = 0; //Default to false
            this.InterfaceNumber = 0; //Default to 0
            this.IsPxi = true;
            this.StaticallyDefined = false;
            this.Connected = 1;
            this.ChassisID = string.Empty; //Default to empty
        }

        public bool IsPxi
        {
            get { return GetProperty<bool>("IsPxi"); }
            set { SetProperty("IsPxi", value); }
        }

        /// <summary>
        /// Rebuilt on each read from the parent interface and the current ChassisNumber; see
        /// BuildVisaAddress.
        /// </summary>
        public override string VisaName
        {
            get { return BuildVisaAddress(); }
        }

        public override bool HasCustomUIProgram
        {
            get { return true; }
        }

        /// <summary>
        /// Two chassis count as the same hardware when the base check passes, type, maker, model,
        /// interface and slot count match, and they share either a non-empty serial number or a
        /// non-empty PCI bus number list. When this chassis has an empty serial number and an empty
        /// PCI bus list, the result is false.
        /// </summary>
        public override bool IsEquivalent(Framework.ModelElement element)
        {
            bool identical = base.IsEquivalent(element);
            bool sameDevice = false;
            ModelChassis source = element as ModelChassis;

            if (source != null)
            {
                sameDevice = (this.ChassisType == source.ChassisType &&
                    this.Manufacturer == source.Manufacturer &&
                    this.ModelNumber == source.ModelNumber &&
                    this.InterfaceNumber == source.InterfaceNumber &&
                    this.NumberOfSlots == source.NumberOfSlots &&
                    (
                        (this.SerialNumber != string.Empty &&
                        this.SerialNumber == source.SerialNumber) ||
                        (this.PciBusNumberList.Length > 0 &&
                        this.PciBusNumberList == source.PciBusNumberList)
                    )
                );
            }
            return identical && sameDevice;
        }

        /// <summary>
        /// Builds on IsEquivalent and then also requires equal chassis number, parent number,
        /// SfpPath, derived technology string and Connected value, so a chassis that was renumbered
        /// or disconnected can be the same hardware but not the same state.
        /// </summary>
        public override bool IsSameState(Framework.ModelElement element)
        {
            bool isSameState = base.IsSameState(element);
            bool equivalentState = false;
            ModelChassis source = element as ModelChassis;

            if (source != null)
            {
                equivalentState = IsEquivalent(element) &&
                    this.ChassisNumber == source.ChassisNumber &&
                    this.ParentNum == source.ParentNum &&
                    this.SfpPath == source.SfpPath &&
                    this.ChassisTechnology == source.ChassisTechnology &&
                    this.Connected == source.Connected;
            }
            
            return isSameState && equivalentState;
        }

        /// <summary>
        /// Creates a blank chassis and fills it through CopyDataTo; any new field must be added
        /// there or clones will lose it.
        /// </summary>
        public override Framework.ModelElement Clone()
        {
            ModelChassis newElement = new ModelChassis();
            this.CopyDataTo(newElement);
            return newElement;
        }

        /// <summary>
        /// Runs the base copy first, then copies the chassis fields; when the target is not a
        /// ModelChassis only the base copy happens.
        /// </summary>
        protected override void CopyDataTo(Framework.ModelElement element)
        {
            base.CopyDataTo(element);

            ModelChassis newChassis = element as ModelChassis;
            if (newChassis == null)
                return;

            // Copy all the properties specific to this subclass
            newChassis.ControllerAddress = this.ControllerAddress; // old concept just local controller.
            newChassis.ShelfManagerAddress = this.ShelfManagerAddress; // shelf manager address
            // Assigned after the two addresses above; its setter splits the raw value again, so a
            // non-empty raw address overwrites ControllerAddress, and ShelfManagerAddress too when
            // it contains '+'.
            newChassis.RawControllerAddress = this.RawControllerAddress; //Compound address

            newChassis.ChassisNumber = this.ChassisNumber;
            newChassis.NumberOfSlots = this.NumberOfSlots;
            newChassis.SfpPath = this.SfpPath;
            newChassis.ChassisType = this.ChassisType;
            newChassis.ParentNum = this.ParentNum;
            newChassis.SlotList = this.SlotList;
            newChassis.TriggerBusList = this.TriggerBusList;
            newChassis.TriggerSlotList = this.TriggerSlotList;
            newChassis.PciBusNumberList = this.PciBusNumberList;
            newChassis.PciBusSegmentList = this.PciBusSegmentList;
            newChassis.MACAddress = this.MACAddress;
            newChassis.IsKeysightChassis = this.IsKeysightChassis;
            newChassis.Deletable = this.Deletable;
            newChassis.InterfaceNumber = this.InterfaceNumber;
            newChassis.Connected = this.Connected;
            newChassis.ChassisID = this.ChassisID;
            // These two setters only touch Properties when the value changes, so copying false
            // onto a new chassis leaves their Properties entries unset.
            newChassis.IsFpgaChassis = this.IsFpgaChassis;
            newChassis.FpgaChassisState = this.FpgaChassisState;
        }

        #region Properties
        /// <summary>
        /// Unlike most properties here, ChassisNumber is stored in the base property bag rather
        /// than in a field.
        /// </summary>
        public int ChassisNumber
        {
            get { return GetProperty<int>("ChassisNumber"); }
            set { SetProperty("ChassisNumber", value); }
        }

        public int NumberOfSlots
        {
            get { return _numSlots; }
            set { _numSlots = value; }
        }

        public string SfpPath
        {
            get { return _chassisSftPath; }
            set { _chassisSftPath = value; }
        }

        /// <summary>
        /// Derived only from ChassisType: 1, 2 and 3 map to fixed constants, the Native Ingot and
        /// IngotNet values map to the USB PXI and Thunderbolt constants, and anything else gives an
        /// empty string. IsSameState compares this derived value, not the stored one.
        /// </summary>
        public string ChassisTechnology
        {
            get
            {
                if (ChassisType == 1)
                {
                    return KnownConstants.ChassisType_OldPxi;
                }
                else if (ChassisType == 2)
                {
                    return KnownConstants.ChassisType_Pxi;
                }
                else if (ChassisType == 3)
                {
                    return KnownConstants.ChassisType_Axi;
                }
                else if (ChassisType == (int)Native.ChassisType.Ingot)
                {
                    return KnownConstants.ChassisType_UsbPxi;
                }
                else if (ChassisType == (int)Native.ChassisType.IngotNet)
                {
                    return KnownConstants.ChassisType_Thunderbolt;
                }
                else
                {
                    return string.Empty;
                }
            }

            // Kept for setter compatibility only
            set { _chassisTechnology = value; }
        }

        public int ChassisType
        {
            get { return _chassisType; }
            set { _chassisType = value; }
        }

        public int ParentNum
        {
            get { return _parentNum; }
            set { _parentNum = value; }
        }

        public string SlotList
        {
            get { return _slotList; }
            set { _slotList = value; }
        }

        public string TriggerBusList
        {
            get { return _triggerBusList; }
            set { _triggerBusList = value; }
        }

        public string TriggerSlotList
        {
            get { return _triggerSlotList; }
            set { _triggerSlotList = value; }
        }

        /// <summary>
        /// Splits the compound address at '+': "a+b" gives ControllerAddress "a" and
        /// ShelfManagerAddress "b", while "a" alone sets ControllerAddress "a" and leaves
        /// ShelfManagerAddress as it was. Parts after the second are ignored. Null or empty clears
        /// both derived addresses but does not update Properties["RawControllerAddress"].
        /// </summary>
        public string RawControllerAddress
        {
            get { return _controllerAddress; }
            set
            {
                _controllerAddress = value;

                if (string.IsNullOrEmpty(_controllerAddress))
                {
                    ControllerAddress = String.Empty;
                    ShelfManagerAddress = String.Empty;
                }
                else
                {
                    string[] parts = _controllerAddress.Split(CompoundAddressInfoDelimiter);
                    if (parts.Length >= 2)
                    {
                        ShelfManagerAddress = parts[1];
                    }

                    if (parts.Length >= 1)
                    {
                        ControllerAddress = parts[0];
                    }

                    Properties["RawControllerAddress"] = _controllerAddress;
                }
            }
        }

        /// <summary>
        /// Properties["PxiIsFpgaChassis"] is written only when the value actually changes.
        /// </summary>
        public bool IsFpgaChassis
        {
            get { return _isFpgaChassis; }
            set
            {
                if (_isFpgaChassis != value)
                {
                    _isFpgaChassis = value;
                    Properties["PxiIsFpgaChassis"] = _isFpgaChassis;
                }
            }
        }

        public bool FpgaChassisState
        {
            get { return _fpgaChassisState; }
            set
            {
                if (_fpgaChassisState != value)
                {
                    _fpgaChassisState = value;
                    Properties["PxiFpgaChassisState"] = _fpgaChassisState;
                }
            }
        }

        /// <summary>
        /// Reading this also records the result in Properties["IsIdentifyChassisSupported"]; it is
        /// true only for the two remote chassis types.
        /// </summary>
        public bool IsIdentifyChassisSupported
        {
            get
            {
                bool support = this.IsRemoteChassisType();
                Properties["IsIdentifyChassisSupported"] = support;
                return support;
            }
        }

        public bool IsRemoteChassis
        {
            get { return this.IsRemoteChassisType(); }
        }

        public string ControllerAddress
        {
            get;
            set;
        }

        public string ShelfManagerAddress
        {
            get;
            set;
        }

        public String MACAddress
        {
            get { return _mACAddress; }
            set { _mACAddress = value; }
        }

        public String PciBusNumberList
        {
            get { return _pciBusNumberList; }
            set { _pciBusNumberList = value; }
        }

        public String PciBusSegmentList
        {
            get { return _pciBusSegmentList; }
            set { _pciBusSegmentList = value; }
        }

        public int IsKeysightChassis
        {
            get { return _isKeysightChassis; }
            set { _isKeysightChassis = value; }
        }

        public int Deletable
        {
            get { return _deletable; }
            set { _deletable = value; }
        }

        public int InterfaceNumber
        {
            get { return _interfaceNumber; }
            // Every assignment, including the constructor's 0, is mirrored into
            // Properties["InterfaceNumber"].
            set
            {
                _interfaceNumber = value;
                Properties["InterfaceNumber"] = _interfaceNumber;
            }
        }

        /// <summary>
        /// In order to facilitate GBL_ANSI_SCPI Interface , the Connected indicates if the chassis is Connected or Not, 
        /// Always Connected for USBPXI and Thunderbolt chassis types. 
        /// USBPXI or Thunderbolt chassises  can get Connection Status from the Keysight bus plugin driver.
        /// </summary>
        public int Connected
        {
            get { return _connected; }
            set { _connected = value; }
        }

        public string ChassisID
        {
            get { return _chassisID; }
            // A null or empty id updates the field but leaves any earlier
            // Properties["PxiChassisID"] entry in place.
            set 
            { 
                _chassisID = value;
                if (!string.IsNullOrEmpty(_chassisID))
                {
                    Properties["PxiChassisID"] = _chassisID;
                }
            }
        }


        /// <summary>
        /// Indicates if an element is applicable to the statically defined policy i.e. open by name only
        /// </summary>
        public bool ApplicableToStaticallyDefinedPolicy
        {
            get
            {
                return IsRemoteChassisType();
            }
        }

        /// <summary>
        /// Returns an empty string unless Parent is a ModelInterfacePxi; for an interface whose
        /// VisaInterfaceId is PXI0 and a chassis number of 2, the result is PXI0::2::BACKPLANE.
        /// </summary>
        private string BuildVisaAddress()
        {
            string visaAddress = string.Empty;
            ModelInterfacePxi pxiInterface = Parent as ModelInterfacePxi;
            if (pxiInterface != null)
            {
                visaAddress = string.Format("{0}::{1}::BACKPLANE",pxiInterface.VisaInterfaceId, ChassisNumber.ToString());
            }

            return visaAddress;
        }

        /// <summary>
        /// True only for the Native Ingot and IngotNet chassis types; IsRemoteChassis,
        /// IsIdentifyChassisSupported and ApplicableToStaticallyDefinedPolicy all delegate here.
        /// </summary>
        private bool IsRemoteChassisType()
        {
            // Controller address is only valid for USBPXI and Thunderbolt chassis
            if(ChassisType == (int)Native.ChassisType.Ingot || ChassisType == (int)Native.ChassisType.IngotNet)
            {
                return true;
            }

            return false;
        }

#endregion
    }
}
