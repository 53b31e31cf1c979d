/*
 * Models a GPIB-over-USB interface as a configuration element whose settings all live in the
 * inherited property store, each read and written by a typed property keyed through
 * KnowGpibUsbPropertyNames. The constructor fills that store with agent identity and defaults.
 * Clone builds a fresh default instance and lets CopyDataTo overwrite it. IsEquivalent decides
 * identity from the three USB PNP values only, while IsSameState compares nearly every setting.
 * GetInterfaceModelNumber derives a display string from PNPmodel without reading or changing the
 * stored ModelNumber.
 */
using System;
using System.Text;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Framework;
using ConnectionExpert.DataContracts;

namespace ConnectionExpert.Server.Components.GPIB
{
    public class ModelInterfaceGpibUsb : ModelInterface
    {
        /// <summary>
        /// Defaults written by the constructor. With zero vendor and model ids and an empty serial,
        /// a freshly built element has no USB identity, so any two fresh elements are IsEquivalent
        /// to each other.
        /// </summary>
        const Int32 vendorId_Default = 0;
        const Int32 modelId_Default = 0;
        const Int32 busAddress_Default = 21;
        const Int32 timeoutFloorMsec_Default = 2000;
        const Int32 timeoutUsbFlushMsec_Default = 2000;
        const Int32 timeoutWrCompleteFlushMsec_Default = 15000;
        const Int32 ioBufferSizeKb_Default = 64;
        const Int32 deviceCapacity_Default = 930;
        const string serialNumber_Default = "";

        /// <summary>
        /// USB PNP identity properties
        /// </summary>
        public Int32 PNPvid
        {
            // PNPvid, PNPmodel and PNPsn together are the whole identity IsEquivalent checks.
            // Changing any one of them makes IsEquivalent return false against a copy taken before
            // the change.
            get { return GetProperty<Int32>(KnowGpibUsbPropertyNames.PNPvid); }
            set { this.SetProperty(KnowGpibUsbPropertyNames.PNPvid, value); }
        } 
        public Int32 PNPmodel
        {
            get {return GetProperty<Int32>(KnowGpibUsbPropertyNames.PNPmodel);}
            set { this.SetProperty(KnowGpibUsbPropertyNames.PNPmodel, value); }
        } 
        public string PNPsn 
        {
            get  { return GetProperty<string>(KnowGpibUsbPropertyNames.PNPsn); }
            set { this.SetProperty(KnowGpibUsbPropertyNames.PNPsn, value); }
        }

        /// <summary>
        /// GPIB-USB properties
        /// </summary>
        public Int32 BusAddress
        {
            // Set to 21 by the constructor. It is compared by IsSameState but not by IsEquivalent,
            // so changing it alters state, not identity.
            get { return GetProperty<Int32>(KnowGpibUsbPropertyNames.BusAddress); }
            set { this.SetProperty(KnowGpibUsbPropertyNames.BusAddress, value); }
        }
        public Int32 TimeoutFloorMsec
        {
            get { return GetProperty<Int32>(KnowGpibUsbPropertyNames.TimeoutFloorMsec); }
            set { this.SetProperty(KnowGpibUsbPropertyNames.TimeoutFloorMsec, value); }
        }
        public Int32 TimeoutUsbFlushMsec
        {
            get { return GetProperty<Int32>(KnowGpibUsbPropertyNames.TimeoutUsbFlushMsec); }
            set { this.SetProperty(KnowGpibUsbPropertyNames.TimeoutUsbFlushMsec, value); }
        }
        public Int32 TimeoutWrCompleteFlushMsec
        {
            get { return GetProperty<Int32>(KnowGpibUsbPropertyNames.TimeoutWrCompleteFlushMsec); }
            set { this.SetProperty(KnowGpibUsbPropertyNames.TimeoutWrCompleteFlushMsec, value); }
        } 
        public Int32 IoBufferSizeKb
        {
            get { return GetProperty<Int32>(KnowGpibUsbPropertyNames.IoBufferSizeKb); }
            set { this.SetProperty(KnowGpibUsbPropertyNames.IoBufferSizeKb, value); }
        }
        public bool SystemController
        {
            get { return GetProperty<bool>(KnowGpibUsbPropertyNames.SystemController); }
            set { this.SetProperty(KnowGpibUsbPropertyNames.SystemController, value); }
        }
        public bool NewlyConfigured
        {
            // Set to false by the constructor and included in IsSameState, so flipping this flag
            // alone makes two otherwise identical elements differ in state.
            get { return GetProperty<bool>(KnowGpibUsbPropertyNames.NewlyConfigured); }
            set { this.SetProperty(KnowGpibUsbPropertyNames.NewlyConfigured, value); }
        }

        public string SerialNumber
        {
            // Read with GetString under the InterfaceSerialNumber key rather than
            // GetProperty<string> under PNPsn. This value and PNPsn are therefore stored and
            // compared independently.
            get {return this.GetString(KnowGpibUsbPropertyNames.InterfaceSerialNumber); }
            set { this.SetProperty(KnowGpibUsbPropertyNames.InterfaceSerialNumber, value); }
        }
        public string ModelNumber
        {
            // Set empty by the constructor. Nothing in this class fills it from PNPmodel;
            // GetInterfaceModelNumber computes its own string instead.
            get {return this.GetString(KnowGpibUsbPropertyNames.InterfaceModelNumber); }
            set { this.SetProperty(KnowGpibUsbPropertyNames.InterfaceModelNumber, value); }
        }

        // Agent reserved settings
        public bool Keysight488AUTOPOLL
        {
            get { return GetProperty<bool>(KnowGpibUsbPropertyNames.Keysight488AUTOPOLL); }
            set { SetProperty(KnowGpibUsbPropertyNames.Keysight488AUTOPOLL, value); }
        }
        public Int32 Keysight488BoardNumber
        {
            // Read-only, returning the inherited MainBoardNumber. It has no stored value under its
            // key, is not set by the constructor and is not compared in IsSameState.
            get { return this.MainBoardNumber; }
        }
        public Int32 Keysight488EOSChar
        {
            get { return GetProperty<Int32>(KnowGpibUsbPropertyNames.Keysight488EOSChar); }
            set { SetProperty(KnowGpibUsbPropertyNames.Keysight488EOSChar, value); }
        }
        public bool Keysight488EOSrd
        {
            get { return GetProperty<bool>(KnowGpibUsbPropertyNames.Keysight488EOSrd); }
            set { SetProperty(KnowGpibUsbPropertyNames.Keysight488EOSrd, value); }
        }
        public bool Keysight488EOSwrt
        {
            get { return GetProperty<bool>(KnowGpibUsbPropertyNames.Keysight488EOSwrt); }
            set { SetProperty(KnowGpibUsbPropertyNames.Keysight488EOSwrt, value); }
        }
        public bool Keysight488EOT
        {
            get { return GetProperty<bool>(KnowGpibUsbPropertyNames.Keysight488EOT); }
            set { SetProperty(KnowGpibUsbPropertyNames.Keysight488EOT, value); }
        }
        public string Keysight488PPollTime
        {
            // PPollTime, Timing and TMO are strings whose defaults come from AgentKeys. The other
            // agent-reserved settings default to literal values in the constructor.
            get { return GetProperty<string>(KnowGpibUsbPropertyNames.Keysight488PPollTime); }
            set { SetProperty(KnowGpibUsbPropertyNames.Keysight488PPollTime, value); }
        }
        public bool Keysight488SRE
        {
            get { return GetProperty<bool>(KnowGpibUsbPropertyNames.Keysight488SRE); }
            set { SetProperty(KnowGpibUsbPropertyNames.Keysight488SRE, value); }
        }
        public string Keysight488Timing
        {
            get { return GetProperty<string>(KnowGpibUsbPropertyNames.Keysight488Timing); }
            set { SetProperty(KnowGpibUsbPropertyNames.Keysight488Timing, value); }
        }
        public string Keysight488TMO
        {
            get { return GetProperty<string>(KnowGpibUsbPropertyNames.Keysight488TMO); }
            set { SetProperty(KnowGpibUsbPropertyNames.Keysight488TMO, value); }
        }

        public ModelInterfaceGpibUsb()
        {
            // Agent name, driver name and export flag come from IoAgentModuleGpibUsb, so every
            // instance takes that module's values. Automatic discovery and polling start enabled.
            AgentName = IoAgentModuleGpibUsb.GetAgentId();
            TulipDriverName = IoAgentModuleGpibUsb.GetTulipDriverName();
            Exported = IoAgentModuleGpibUsb.GetEnableExportDefault();
            AutoDiscoverDevices = true;
            AutoPollForDevices = true;

            // Each assignment goes through SetProperty. After construction, every key used by a
            // settable property of this class therefore holds a value.
            PNPvid = vendorId_Default;
            PNPmodel = modelId_Default;
            PNPsn = serialNumber_Default;
            BusAddress = busAddress_Default;
            TimeoutFloorMsec = timeoutFloorMsec_Default;
            TimeoutUsbFlushMsec = timeoutUsbFlushMsec_Default;
            TimeoutWrCompleteFlushMsec = timeoutWrCompleteFlushMsec_Default;
            IoBufferSizeKb = ioBufferSizeKb_Default;

            NewlyConfigured = false;  
            SerialNumber = string.Empty;
            ModelNumber = string.Empty;

            //Reserved Agent settings
            Keysight488AUTOPOLL = true;
            Keysight488EOSChar = 0;
            Keysight488EOSrd = false;
            Keysight488EOSwrt = false;
            Keysight488EOT = true;
            Keysight488PPollTime = AgentKeys.Keysight488PPollTime_default;
            Keysight488SRE = false;
            Keysight488Timing = AgentKeys.Keysight488Timing_default;
            Keysight488TMO = AgentKeys.Keysight488TMO_default;
            // DeviceCapacity is inherited; the default 930 is written here and later compared in
            // IsSameState.
            DeviceCapacity = deviceCapacity_Default;
            SystemController = true; // GPIB interface should always be System Controller. Only 1 System Controller allowed in a GPIB bus.
        }
        
        public override VisaInterfaceType VisaInterfaceType
        {
            // Fixed for this class rather than stored, so it plays no part in the state
            // comparisons below.
            get { return VisaInterfaceType.GPIB; }
        }
        public override bool IsEquivalent(ModelElement element)
        {

            // The as cast yields null both for a null element and for any other element type.
            // Either case makes the result false without throwing.
            ModelInterfaceGpibUsb derived = element as ModelInterfaceGpibUsb;
            return
                derived != null &&
                this.PNPvid == derived.PNPvid &&
                this.PNPmodel == derived.PNPmodel &&
                this.PNPsn == derived.PNPsn;
        }
        public override bool IsSameState(ModelElement element)
        {
            // The base comparison runs on every call, even when element is not a GpibUsb
            // interface. Its result is ANDed with the local checks.
            bool baseSame = base.IsSameState(element);

            ModelInterfaceGpibUsb derived = element as ModelInterfaceGpibUsb;
            // Covers every stored setting of this class, including NewlyConfigured, but not
            // Keysight488BoardNumber, which comes from MainBoardNumber. A new stored property must
            // be added here, or a change to it will not count as a state change.
            bool newSame =
                derived != null && 
                this.PNPvid == derived.PNPvid &&
                this.PNPmodel == derived.PNPmodel &&
                this.PNPsn == derived.PNPsn &&
                this.SerialNumber == derived.SerialNumber &&
                this.ModelNumber == derived.ModelNumber &&
                this.DeviceCapacity == derived.DeviceCapacity &&
                this.BusAddress == derived.BusAddress &&
                this.TimeoutFloorMsec == derived.TimeoutFloorMsec &&
                this.TimeoutUsbFlushMsec == derived.TimeoutUsbFlushMsec &&
                this.TimeoutWrCompleteFlushMsec == derived.TimeoutWrCompleteFlushMsec &&
                this.IoBufferSizeKb == derived.IoBufferSizeKb &&
                this.Keysight488AUTOPOLL == derived.Keysight488AUTOPOLL &&
                this.Keysight488EOSChar == derived.Keysight488EOSChar &&
                this.Keysight488EOSrd == derived.Keysight488EOSrd &&
                this.Keysight488EOSwrt == derived.Keysight488EOSwrt &&
                this.Keysight488EOT == derived.Keysight488EOT &&
                this.Keysight488PPollTime == derived.Keysight488PPollTime &&
                this.Keysight488SRE == derived.Keysight488SRE &&
                this.Keysight488Timing == derived.Keysight488Timing &&
                this.Keysight488TMO == derived.Keysight488TMO &&
                this.SystemController == derived.SystemController &&
                this.NewlyConfigured == derived.NewlyConfigured;                                                            
            return baseSame && newSame;
        }

        public override ModelElement Clone()
        {
            // The new instance starts with constructor defaults, then CopyDataTo copies this
            // element's data onto it. Any value that CopyDataTo does not copy keeps its default.
            ModelInterfaceGpibUsb newElement = new ModelInterfaceGpibUsb();
            this.CopyDataTo(newElement);
            return newElement;
        }
        /// <summary>
        /// Builds the interface model number string from the PNP model id.
        /// </summary>
        public string GetInterfaceModelNumber()
        {
            string manufacturer = @"Keysight Technologies";
            string partNumber = string.Empty;
            string note = @"USB/GPIB Converter";


            // Only two PNPmodel values map to a part number. For 0x0718 the result is the
            // manufacturer text, a space, the second part-number string, a space and the note. Any
            // other value, including the default 0, leaves partNumber empty.
            switch (this.PNPmodel)
                 {
                     case 0x0107:
                         partNumber = @"82357A";
                         break; case 0x0718:
                         partNumber = @"82357B";
                         break;
                 }
            // The format always puts one space between each of the three parts. An empty part
            // number therefore shows up as a double space between the manufacturer text and the
            // note.
            return string.Format("{0} {1} {2}", manufacturer, partNumber, note);
        }
     }
}
