/*
 * Models a device attached to a serial (ASRL) interface, with its identity and some settings bound
 * to the parent ModelInterfaceAsrl. AutoIdentify is read from and written to the parent, and two
 * devices count as equivalent when their parents share a port number. BuildSiclAddress and
 * BuildVisaAddress derive address strings from the parent interface's ids. Clone creates a fresh
 * instance and fills it through CopyDataTo, which first runs the base copy.
 */
using System;


using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.ASRL
{
    /// <summary>
    /// Holds the information of the Device element
    /// </summary>
    public class ModelDeviceAsrl : ModelDevice
    {
        private string _deviceSiclAddress = String.Empty;

        /// <summary>
        /// A new device starts with no open sessions, is marked as a favorite connection and names
        /// its handling agent.
        /// </summary>
        public ModelDeviceAsrl()
            : base()
        {
            AgentName = "IoAgentAsrl";
            OpenSessionCount = 0;
            FavoriteConnection = true;
        }

        public int OpenSessionCount
        {
            get;
            set;
        }

        public override bool AutoIdentify
        {
            get
            {
                bool autoId = base.AutoIdentify;
                ModelInterfaceAsrl iface = Parent as ModelInterfaceAsrl;
                if (iface != null)
                {
                    // When the parent is an ASRL interface, its DeviceAutoIdentify value replaces
                    // the base value.
                    autoId = iface.DeviceAutoIdentify;
                }
                return autoId;
            }
            // With no ASRL parent the assignment is dropped, so the getter keeps returning the
            // unchanged base value.
            set
            {
                ModelInterfaceAsrl iface = Parent as ModelInterfaceAsrl;
                if (iface != null)
                {
                    iface.DeviceAutoIdentify = value;
                    base.AutoIdentify = value;
                }
            }
        }

        public override bool StaticallyDefined
        {
            get
            {
                bool staticallyDefined = true;
                ModelInterfaceAsrl iface = Parent as ModelInterfaceAsrl;
                if (iface != null)
                {
                    iface.DeviceStaticallyDefined = staticallyDefined;
                }
                return staticallyDefined;
            }
            set
            {
                base.StaticallyDefined = value;
                ModelInterfaceAsrl iface = Parent as ModelInterfaceAsrl;
                if (iface != null)
                {
                    iface.DeviceStaticallyDefined = value;
                }
            }
        }

        /// <summary>
        /// compares the specified element with the current element.

        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelDeviceAsrl device = element as ModelDeviceAsrl;
            bool equivalent = false;
            if (device != null)
            {
                // Only the parents' port numbers are compared, so two devices under interfaces
                // both on port "1" are equivalent whatever their own names or addresses.
                if ((Parent as ModelInterfaceAsrl).AsrlPortNumber == (device.Parent as ModelInterfaceAsrl).AsrlPortNumber)
                {
                    equivalent = true;
                }
            }
            return equivalent;
        }

        /// <summary>
        /// compares the specified element with this element, returns true if they are the same, else returns false

        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public override bool IsSameState(ModelElement element)
        {
            // Both checks must pass, and the parent comparison includes the interface's serial
            // settings, so a baud rate change on one parent alone makes otherwise identical
            // devices differ.
            bool baseEql = base.IsSameState(element);
            bool myEql = false;
            ModelDeviceAsrl device = element as ModelDeviceAsrl;

            myEql = (device != null) && (VisaName == device.VisaName) &&
                (SiclAddress == device.SiclAddress) &&
                (AutoIdentify == device.AutoIdentify) &&
                (StaticallyDefined == device.StaticallyDefined) &&
                ((Parent as ModelInterfaceAsrl).IsSameState(device.Parent));

            return (baseEql && myEql);
        }

        /// <summary>
        /// Override the Clone method to create a new device

        /// </summary>
        /// <returns></returns>
        public override ModelElement Clone()
        {
            ModelDeviceAsrl element = new ModelDeviceAsrl();
            // copy data to the a new object
            CopyDataTo(element);
            return element;
        }

        /// <summary>
        /// Clears the stored sicl address.

        /// </summary>
        public void ClearSiclAddress()
        {
            _deviceSiclAddress = String.Empty;
        }

        public string BuildSiclAddress()
        {
            string sicladdress = String.Empty;
            var iface = Parent as ModelInterface;
            if (iface != null)
            {
                // For a parent whose SiclInterfaceId is "x" this yields "x,488"; without a
                // ModelInterface parent the result stays empty.
                sicladdress = String.Format("{0},488", iface.SiclInterfaceId);
            }
            return sicladdress;
        }

        public string BuildVisaAddress()
        {
            string visaAddress = String.Empty;

            var iface = Parent as ModelInterface;
            if (iface != null)
            {
                // For a parent whose VisaInterfaceId is "x" this yields "x::INSTR"; without a
                // parent the result is empty.
                visaAddress = String.Format("{0}::INSTR", iface.VisaInterfaceId);
            }
            return visaAddress;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);

            ModelDeviceAsrl toCpy = element as ModelDeviceAsrl;
            // Targets that are not ASRL devices get only the base fields.
            if (toCpy == null)
            {
                return;
            }

            toCpy.OpenSessionCount = OpenSessionCount;
            // This goes through the AutoIdentify setter, so the value lands on the target's parent
            // interface and is dropped if the target has no ModelInterfaceAsrl parent at this
            // point.
            toCpy.AutoIdentify = AutoIdentify;
        }
    }
}
