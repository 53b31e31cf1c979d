/*
 * Models a single PXI instrument module as a device element, keeping its PCI bus, device and
 * function numbers, chassis and slot position and address format in the base property bag. Its
 * VISA name and address-info string are recomputed from those values on every read, choosing one
 * of three resource-string layouts by AddressFormat. AddressList holds raw per-endpoint address
 * strings that BuildAddressInfo parses into one VISA string per endpoint. IsEquivalent and
 * IsSameState treat two modules as the same only when this module has known bus, device and
 * function numbers and the location fields agree.
 */
using System;
using System.Collections.Generic;


namespace ConnectionExpert.Server.Components.PXI
{
    public class ModelDevicePxi : Framework.ModelDevice
    {
        /// <summary>
        /// Defaults to 1 and is kept outside the property bag.
        /// </summary>
        internal int Connected { get; set; } = 1;
        /// <summary>
        /// A device whose bus, device or function number equals this value is never equivalent to
        /// another device.
        /// </summary>
        private const int NoNumber = -1;
        /// <summary>
        /// Fallback VISA name returned when BuildVisaAddress cannot form one from the numbers.
        /// </summary>
        private string _visaName;
        private List<string> _addressList;

        public ModelDevicePxi()
        {
            this.AgentName = IoAgent.IoAgentModulePxi.GetAgentId();
            _visaName = string.Empty;
            this.FavoriteConnection = true;
            this.IsPxi = true;
            this.StaticallyDefined = false;
            this.EndpointIndex = 0;
            this.AddressInfo = string.Empty;
            this.AddressList = new List<string>();
        }

        public int Bus
        {
            get { return GetProperty<int>("BusNumber"); }
            set { SetProperty("BusNumber", value); }
        }

        public int Device
        {
            get { return GetProperty<int>("DeviceNumber"); }
            set { SetProperty("DeviceNumber", value); }
        }

        public int Function
        {
            get { return GetProperty<int>("FunctionNumber"); }
            set { SetProperty("FunctionNumber", value); }
        }

        public int ChassisNumber
        {
            get { return GetProperty<int>("ChassisNumber"); }
            set { SetProperty("ChassisNumber", value); }
        }

        public int SlotNumber
        {
            get { return GetProperty<int>("SlotNumber"); }
            set { SetProperty("SlotNumber", value); }
        }

        public int InterfaceNumber
        {
            get { return GetProperty<int>("InterfaceNumber"); }
            set { SetProperty("InterfaceNumber", value); }
        }

        public int AddressFormat
        {
            get { return GetProperty<int>("AddressFormat"); }
            set { SetProperty("AddressFormat", value); }
        }
        public bool IsPxi
        {
            get { return GetProperty<bool>("IsPxi"); }
            set { SetProperty("IsPxi", value); }
        }
        /// <summary>
        /// The setter only stores the fallback; the getter ignores it whenever bus, device and
        /// function are all non-negative and AddressFormat is 1, 2 or 3, with format 3 also needing
        /// a non-negative slot.
        /// </summary>
        public override string VisaName
        {
            get { return BuildVisaAddress(); }
            set { _visaName = value; }
        }
        public string RawModelName
        {
            get { return GetString("RawModelName"); }
            set { SetProperty("RawModelName", value); }
        }

        public int MergeToChassis
        {
            get { return GetProperty<int>("PxiMergeToChassis"); }
            set { SetProperty("PxiMergeToChassis", value); }
        }

        public int Visible
        {
            get { return GetProperty<int>("Visible"); }
            set { SetProperty("Visible", value); }
        }

        public int EndpointIndex
        {
            get { return GetProperty<int>("EndpointIndex"); }
            set { SetProperty("EndpointIndex", value); }
        }

        /// <summary>
        /// The getter rebuilds the string from AddressList and stores it, so a value set through
        /// the setter lasts only until the next read.
        /// </summary>
        public string AddressInfo
        {
            get 
            {
                string strAddressInfo = BuildAddressInfo(); // support scenario: hardware spec changed, then it needs to refresh address info 
                this.SetProperty("AddressInfo", strAddressInfo);
                return strAddressInfo;
            }
            set { this.SetProperty("AddressInfo", value); }
        }

        /// <summary>
        /// A list of three or more characters, e.g. "2,3", marks the device as occupying several
        /// slots; a single-digit entry such as "2" does not.
        /// </summary>
        public string OccupiedSlotList
        {
            get { return GetString("OccupiedSlotList"); }
            set
            {
                SetProperty("OccupiedSlotList", value);
                IsMultiSlotsOccupied = value.Length >= 3;
            }
        }

        public int SlotOffset
        {
            get { return GetProperty<int>("SlotOffset"); }
            set { SetProperty("SlotOffset", value); }
        }

        public bool IsMultiSlotsOccupied
        {
            get { return GetProperty<bool>("IsMultiSlotsOccupied"); }
            set { SetProperty("IsMultiSlotsOccupied", value); }
        }

        /// <summary>
        /// Recomputed and stored on every read: true when there is more than one address or
        /// EndpointIndex is above 0, so a set value is replaced at the next read.
        /// </summary>
        public bool IsMultiEndpoints
        {
            get
            {
                bool isMultiEndpoints = AddressList.Count > 1 || EndpointIndex > 0;

                // support scenario: hardware spec changed, then it needs to refresh address info
                SetProperty("IsMultiEndpoints", isMultiEndpoints);
                return isMultiEndpoints;
            }
            set { SetProperty("IsMultiEndpoints", value); }
        }

        public string Endpoints
        {
            get { return GetProperty<string>("Endpoints"); }
            set { SetProperty("Endpoints", value); }
        }

        public string MaxLinkWidth
        {
            get { return GetString("MaxLinkWidth"); }
            set { SetProperty("MaxLinkWidth", value); }
        }

        public string ActualLinkWidth
        {
            get { return GetString("ActualLinkWidth"); }
            set { SetProperty("ActualLinkWidth", value); }
        }
        /// <summary>
        /// Only this device's numbers are checked against NoNumber, but since they must also equal
        /// the other device's, a match implies both are known.
        /// </summary>
        public override bool IsEquivalent(Framework.ModelElement element)
        {
            bool isEquivalent = base.IsEquivalent(element);
            ModelDevicePxi pxiDevice = element as ModelDevicePxi;

            bool pxiEquivalent = ((pxiDevice != null)
                        && (Bus != NoNumber)
                        && (Device != NoNumber)
                        && (Function != NoNumber)
                        && (this.SlotNumber == pxiDevice.SlotNumber)
                        && (this.Bus == pxiDevice.Bus)
                        && (this.Device == pxiDevice.Device)
                        && (this.Function == pxiDevice.Function)
                        && (this.InterfaceNumber == pxiDevice.InterfaceNumber)
                        && (this.AddressFormat == pxiDevice.AddressFormat)
                        );
            return isEquivalent && pxiEquivalent;
        }
        /// <summary>
        /// Same checks as IsEquivalent plus an equal ChassisNumber.
        /// </summary>
        public override bool IsSameState(Framework.ModelElement element)
        {
            bool isSameState = base.IsSameState(element);
            ModelDevicePxi pxiDevice = element as ModelDevicePxi;

            bool pxiSameState = ((pxiDevice != null)
                        && (Bus != NoNumber)
                        && (Device != NoNumber)
                        && (Function != NoNumber)
                        && (this.SlotNumber == pxiDevice.SlotNumber)
                        && (this.Bus == pxiDevice.Bus)
                        && (this.Device == pxiDevice.Device)
                        && (this.Function == pxiDevice.Function)
                        && (this.InterfaceNumber == pxiDevice.InterfaceNumber)
                        && (this.AddressFormat == pxiDevice.AddressFormat)
                        && (ChassisNumber == pxiDevice.ChassisNumber)
                        );
            return isSameState && pxiSameState;
        }
        /// <summary>
        /// Raw endpoint addresses parsed by BuildAddressInfo; the setter keeps the caller's list
        /// instance.
        /// </summary>
        public List<string> AddressList
        {
            get { return _addressList; }
            set { _addressList = value; }
        }
        #region Clone
        /// <summary>
        /// The clone receives this device's AddressList instance itself, so later changes to that
        /// list show in both devices; OccupiedSlotList is reassigned so that IsMultiSlotsOccupied
        /// is recomputed on the clone.
        /// </summary>
        public override Framework.ModelElement Clone()
        {
            ModelDevicePxi newElement = new ModelDevicePxi();
            this.CopyDataTo(newElement);
            newElement.AddressList = AddressList;
            newElement.OccupiedSlotList = this.OccupiedSlotList;
            newElement.SlotOffset = this.SlotOffset;
            newElement.EndpointIndex = this.EndpointIndex;

            return newElement;
        }
        protected override void CopyDataTo(Framework.ModelElement element)
        {
            base.CopyDataTo(element);
        }

        #endregion

        /// <summary>
        /// try to build PXI address info if AddressList is updated
        /// </summary>
        /// <returns></returns>
        private string BuildAddressInfo()
        {
            string ret = string.Empty;

            // Each address is split on runs of non-digits, and the first four numbers become bus,
            // device, function and endpoint; later numbers are ignored, and an entry with fewer
            // than four usable numbers is skipped. For example, with AddressFormat 3,
            // ChassisNumber 1, SlotNumber 2 and addresses "a5b0c0d0" and "a5b0c0d1", the result is
            // PXI5::CHASSIS1::SLOT2::INDEX0::INSTR;PXI5::CHASSIS1::SLOT2::INDEX1::INSTR.
            try
            {
                if (AddressList.Count > 0)
                {
                    // Counts only accepted entries, so skipped addresses leave no gaps in the
                    // format 3 INDEX numbers.
                    int deviceIndex = -1;
                    foreach (string addr in AddressList)
                    {
                        int bus = -1;
                        int device = -1;
                        int func = -1;
                        int ep = -1;
                        int number = -1;
                        if (!string.IsNullOrEmpty(addr))
                        {
                            int paramIndex = -1;
                            string[] arr = System.Text.RegularExpressions.Regex.Split(addr, @"\D+");
                            for (int i = 0; i < arr.Length; i++)
                            {
                                if (!string.IsNullOrEmpty(arr[i]))
                                {
                                    paramIndex++;
                                    // A digit run too large for int fails to parse but still uses
                                    // up its position, leaving that field at -1 so the entry is
                                    // skipped.
                                    if (int.TryParse(arr[i], out number))
                                    {
                                        if (paramIndex == 0)
                                        {
                                            bus = number;
                                        }
                                        if (paramIndex == 1)
                                        {
                                            device = number;
                                        }
                                        if (paramIndex == 2)
                                        {
                                            func = number;
                                        }
                                        if (paramIndex == 3)
                                        {
                                            ep = number;
                                        }
                                    }
                                }
                            }
                        }

                        if ((bus >= 0) && (device >= 0) && (func >= 0) && (ep >= 0))
                        {
                            deviceIndex++;

                            // Format 2 drops the bus number; an unknown format, or format 3 with a
                            // negative SlotNumber, adds nothing for this entry.
                            if (AddressFormat == 1)
                            {
                                ret += string.Format("PXI{0}::{1}-{2}.{3}::INSTR", bus, device, func, ep) + ";";
                            }
                            else if (AddressFormat == 2)
                            {
                                ret += string.Format("PXI{0}::{1}::{2}::INSTR", device, func, ep) + ";";
                            }
                            else if ((AddressFormat == 3) && (SlotNumber >= 0))
                            {
                                ret += string.Format("PXI{0}::CHASSIS{1}::SLOT{2}::INDEX{3}::INSTR", bus, ChassisNumber, SlotNumber, deviceIndex) + ";";
                            }
                        }
                    }

                    // Drops the separator left after the last entry.
                    if (!string.IsNullOrEmpty(ret))
                        ret = ret.TrimEnd(new char[] { ';' });
                }
            }
            catch
            { }
            // Any exception is swallowed and what was built so far is returned; a null AddressList
            // gives an empty string.
            return ret;
        }

        /// <summary>
        ///Format: https://www.ni.com/docs/en-US/bundle/pxi-pxie-chassis-specs/page/interoperable-visa-address-strings.html
        /// </summary>
        /// <returns></returns>
        private string BuildVisaAddress()
        {
            // Starts from the stored fallback. Format 1 puts InterfaceNumber after PXI, so
            // interface 0, bus 5, device 0 and function 0 give PXI0::5-0.0::INSTR, while format 2
            // puts the bus there and gives PXI5::0::0::INSTR.
            string visaAddress = _visaName;
            if ((Bus >= 0) && (Device >= 0) && (Function >= 0))
            {
                if (AddressFormat == 1)
                {
                    visaAddress = string.Format("PXI{0}::{1}-{2}.{3}::INSTR", InterfaceNumber, Bus, Device, Function);
                }
                else if (AddressFormat == 2)
                {
                    visaAddress = string.Format("PXI{0}::{1}::{2}::INSTR", Bus, Device, Function);
                }
                else if ((AddressFormat == 3) && (SlotNumber >= 0))
                {
                    // Uses the device's single EndpointIndex, whereas BuildAddressInfo numbers
                    // endpoints by their position in AddressList.
                    visaAddress = string.Format("PXI{0}::CHASSIS{1}::SLOT{2}::INDEX{3}::INSTR", InterfaceNumber, ChassisNumber, SlotNumber, EndpointIndex);
                }
            }

            return visaAddress;
        }
    }
}
