using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.ASRL
{
    /// <summary>

    /// Holds the information of the Interface element

    /// </summary>
    public class ModelInterfaceAsrl : ModelInterface
    {
        private const int deviceCapacity_Default = 1;
        private bool m_isCriticalSettingChanged;
        private string m_PortNumberValue = "1";
        private string m_AsrlBaudRate = "9600";
        private string m_AsrlDataSize = "8";
        private string m_AsrlHWFlowControlValue = "NONE";
        private string m_AsrlStopBits = "1";
        private string m_AsrlParity = "NONE";
        private string m_AsrlSRQValue = "RI";

        public ModelInterfaceAsrl()
            : base()
        {
            AgentName = "IoAgentAsrl";
            TulipDriverName = "io232i";
            Exported = false;
            DeviceCapacity = deviceCapacity_Default;
            AutoDiscoverDevices = false;
            AutoPollForDevices = false;
            DeviceAutoIdentify = false;
            DeviceStaticallyDefined = false;
            IsCriticalSettingChanged = false;
        }

        public bool DeviceAutoIdentify
        {
            get;
            set;
        }

        public bool DeviceStaticallyDefined
        {
            get;
            set;
        }

        /// <summary>

        /// Gets and sets the asrl Srq line property

        /// Possible values are DSR, DCD, and RI

        /// </summary>
        public string AsrlSRQ
        {
            get
            {
                return m_AsrlSRQValue;
            }
            set
            {
                m_AsrlSRQValue = value;
            }
        }

        /// <summary>

        /// Gets and sets the hardware flow control property

        /// Possible values are XON_XOFF, RTS_CTS, DTR_DSR and NONE

        /// </summary>
        public string AsrlHWFlowControl
        {
            get
            {
                return m_AsrlHWFlowControlValue;
            }
            set
            {
                m_AsrlHWFlowControlValue = value;
            }
        }

        /// <summary>

        /// Gets and sets the asrl port number property for asrl interface.

        /// </summary>
        public string AsrlPortNumber
        {
            get
            {
                return m_PortNumberValue;
            }
            set
            {
                m_PortNumberValue = value;
            }
        }

        /// <summary>

        /// Gets and sets the baud rate property for asrl interface.

        /// Sample values are "9600, 57600, 115200 etc..."

        /// </summary>
        public string AsrlBaudRate
        {
            get
            {
                return m_AsrlBaudRate;
            }
            set
            {
                m_AsrlBaudRate = value;
            }
        }

        /// <summary>

        /// Gets and sets the asrl data size property for asrl interface

        /// Possible values are 5, 6, 7, 8

        /// </summary>
        public string AsrlDataSize
        {
            get
            {
                return m_AsrlDataSize;
            }
            set
            {
                m_AsrlDataSize = value;
            }
        }

        /// <summary>

        /// Gets and sets the parity setting for asrl interface

        /// Possible values are EVEN, ODD and NONE

        /// </summary>
        public string AsrlParity
        {
            get
            {
                return m_AsrlParity;
            }
            set
            {
                m_AsrlParity = value;
            }
        }

        /// <summary>

        /// Gets and sets the Stop bit setting for asrl interface

        /// Possible values are 0, 1, 1.5, and 2

        /// </summary>
        public string AsrlStopBits
        {
            get
            {
                return m_AsrlStopBits;
            }
            set
            {
                m_AsrlStopBits = value;
            }
        }

        /// <summary>
        /// Flag to indicate if critical setting is changed
        /// </summary>
        public bool IsCriticalSettingChanged
        {
            get
            {
                return m_isCriticalSettingChanged;
            }
            set
            {
                m_isCriticalSettingChanged = value;
            }
        }

        public override VisaInterfaceType VisaInterfaceType
        {
            get
            {
                return VisaInterfaceType.ASRL;
            }
        }

        /// <summary>

        /// compares the specified element with the current element.

        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelInterfaceAsrl iface = element as ModelInterfaceAsrl;
            bool equivalent = false;
            if (iface != null)
            {
                equivalent = (m_PortNumberValue == iface.m_PortNumberValue);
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
            bool baseEql = base.IsSameState(element);
            if (!baseEql)
            {
                return baseEql;
            }
            bool myEql = false;
            ModelInterfaceAsrl iface = element as ModelInterfaceAsrl;
            myEql = (iface != null) &&
                (DeviceAutoIdentify == iface.DeviceAutoIdentify) &&
                (DeviceStaticallyDefined == iface.DeviceStaticallyDefined) &&
                (AsrlPortNumber == iface.AsrlPortNumber) &&
                (!(IsHardwareParameterChanged(iface))) &&
                (IsCriticalSettingChanged == iface.IsCriticalSettingChanged);
            return (baseEql && myEql);
        }

        /// <summary>
        /// compares the critical settings
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public bool IsSameCriticalSettings(ModelElement element)
        {
            ModelInterfaceAsrl iface = element as ModelInterfaceAsrl;
            return ( (iface != null) && 
                (DeviceAutoIdentify == iface.DeviceAutoIdentify) &&
                (DeviceStaticallyDefined == iface.DeviceStaticallyDefined) &&
                (AsrlPortNumber == iface.AsrlPortNumber) &&
                (!IsHardwareParameterChanged(iface)) );
        }

        /// <summary>
        /// Checks if device setting that cannot be soft changed during runtime are changed
        /// </summary>
        /// <param name="elementInterface"></param>
        /// <returns></returns>
        public bool IsHardwareParameterChanged(ModelInterfaceAsrl elementInterface)
        {
            return !(AsrlBaudRate == elementInterface.AsrlBaudRate
                && AsrlDataSize == elementInterface.AsrlDataSize
                && AsrlHWFlowControl == elementInterface.AsrlHWFlowControl
                && AsrlStopBits == elementInterface.AsrlStopBits
                && AsrlParity == elementInterface.AsrlParity
                && AsrlSRQ == elementInterface.AsrlSRQ);
        }
        /// <summary>
        /// Override the Clone method to create a new interface.

        /// </summary>
        /// <returns></returns>
        public override ModelElement Clone()
        {
            ModelInterfaceAsrl element = new ModelInterfaceAsrl();
            // copy data to the a new object
            CopyDataTo(element);
            return element;
        }

        /// <summary>

        /// Copies data that is necessary to create a new interface.

        /// </summary>
        /// <param name="element"></param>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            ModelInterfaceAsrl toCpy = element as ModelInterfaceAsrl;
            if (toCpy == null)
            {
                return;
            }
            toCpy.DeviceAutoIdentify = DeviceAutoIdentify;
            toCpy.DeviceStaticallyDefined = DeviceStaticallyDefined;
            toCpy.AsrlPortNumber = AsrlPortNumber;
            toCpy.AsrlBaudRate = AsrlBaudRate;
            toCpy.AsrlDataSize = AsrlDataSize;
            toCpy.AsrlHWFlowControl = AsrlHWFlowControl;
            toCpy.AsrlStopBits = AsrlStopBits;
            toCpy.AsrlParity = AsrlParity;
            toCpy.AsrlSRQ = AsrlSRQ;
            toCpy.IsCriticalSettingChanged = IsCriticalSettingChanged;
        }
    }
}
