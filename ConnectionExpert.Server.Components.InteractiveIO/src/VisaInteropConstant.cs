using System;

namespace ConnectionExpert.Server.Components.InteractiveIO
{
    public sealed class VisaInteropConstant
    {
        //
        // Constants for applicable to more than one visa implementation
        //
        /// <summary>
        /// VI_HNDLR  1.0  Event Type Code passed to the handler denoting an interrupt.
        /// </summary>
        public const short VI_HNDLR = 2;
         
        //
        // Addressing modes
        //
        /// <summary>
        ///  VI_A16_SPACE  5.6 Logical address that refers to the VXI-defined 16-bit address space. Only valid for VXI.
        /// </summary>
        public const short VI_A16_SPACE = 1;
        /// <summary>
        /// VI_A24_SPACE  5.6 Logical address that refers to the VXI-defined 24-bit address space. Only valid for VXI.
        /// </summary>
        public const short VI_A24_SPACE = 2;
        /// <summary>
        /// VI_A32_SPACE  5.6 Logical address that refers to the VXI-defined 32-bit address space. Only valid for VXI.
        /// </summary>
        public const short VI_A32_SPACE = 3;

        /// <summary>
        /// VI_ALL_MECH  3.1  Used with viSetAttribute to restore the state of an attribute to a widely acceptable value or VI_NATIVE if no widely acceptable value exists.
        /// </summary>
        public const short VI_ALL_MECH = -1;
        /// <summary>
        /// VI_ANY_HNDLR  3.3 Used with viDisableEvent and viDiscardEvents.
        /// </summary>
        public const int VI_ANY_HNDLR = 0;

        /// <summary>
        /// VI_ASRL_END_BREAK  3.1 Used to specify the operation of the END bit when the serial line is marking during a read operation.
        /// </summary>
        public const short VI_ASRL_END_BREAK = 3;
        /// <summary>
        /// VI_ASRL_END_LAST_BIT  3.1 Used to specify the operation of the END bit from the previous write during a read.
        /// </summary>
        public const short VI_ASRL_END_LAST_BIT = 1;
        /// <summary>
        /// VI_ASRL_END_NONE  3.1
        /// </summary>
        public const short VI_ASRL_END_NONE = 0;
        /// <summary>
        ///  Used to specify the operation of the END bit when the termination character is received during a read operation.
        /// </summary>
        public const short VI_ASRL_END_TERMCHAR = 2;
       /// <summary>
       /// VI_ASRL_FLOW_DTR_DSR  3.1 Used to specify the DTR/DSR flow control protocol.
       /// </summary>
        public const short VI_ASRL_FLOW_DTR_DSR = 4;
        /// <summary>
        ///  VI_ASRL_FLOW_NONE  3.1 Used to specify no flow control protocol.
        /// </summary>
        public const short VI_ASRL_FLOW_NONE = 0;
        /// <summary>
        ///  VI_ASRL_FLOW_RTS_CTS  3.1 Used to specify the RTS/CTS flow control protocol.
        /// </summary>
        public const short VI_ASRL_FLOW_RTS_CTS = 2;
        /// <summary>
        /// VI_ASRL_FLOW_... = 1
        /// </summary>
        public const short VI_ASRL_FLOW_XON_XOFF = 1;
        /// <summary>
        /// VI_ASRL_PAR_EVEN  3.1 Used to specify the even parity scheme during initialization.
        /// </summary>
        public const short VI_ASRL_PAR_EVEN = 2;
        /// <summary>
        /// VI_ASRL_PAR_MARK  3.1 Used to specify the mark parity scheme during initialization.
        /// </summary>
        public const short VI_ASRL_PAR_MARK = 3;
        /// <summary>
        /// VI_ASRL_PAR_NONE  3.1  Used to specify no parity scheme during initialization.
        /// </summary>
        public const short VI_ASRL_PAR_NONE = 0;
        /// <summary>
        /// VI_ASRL_PAR_ODD  3.1 Used to specify the odd parity scheme during initialization.
        /// </summary>
        public const short VI_ASRL_PAR_ODD = 1;
        /// <summary>
        /// VI_ASRL_PAR_SPACE  3.1 Used to specify the space parity scheme during initialization.
        /// </summary>
        public const short VI_ASRL_PAR_SPACE = 4;
        /// <summary>
        /// VI_ASRL_STOP_ONE  3.1 Used to specify the use of one stop bit during initialization.
        /// </summary>
        public const short VI_ASRL_STOP_ONE = 10;
        /// <summary>
        /// VI_ASRL_STOP_ONE5 = 15 Used to specify the use of one-and-one-half stop bits during initialization.
        /// </summary>
        public const short VI_ASRL_STOP_ONE5 = 15;
        /// <summary>
        /// VI_ASRL_STOP_TWO = 20 Used to specify the use of two stop bits during initialization.
        /// </summary>
        public const short VI_ASRL_STOP_TWO = 20;

        /// <summary>
        /// VI_ASSERT_IRQ1 = 1  Used with viAssertIntrSignal and viStatusID specifies the VXI interrupt line number to use in asserting the interrupt.
        /// </summary>
        public const short VI_ASSERT_IRQ1 = 1;
        /// <summary>
        /// VI_ASSERT_IRQ2 = 2  Used with viAssertIntrSignal and viStatusID specifies the VXI interrupt line number to use in asserting the interrupt.
        /// </summary>
        public const short VI_ASSERT_IRQ2 = 2;
        /// <summary>
        /// VI_ASSERT_IRQ3 = 3  Used with viAssertIntrSignal and viStatusID specifies the VXI interrupt line number to use in asserting the interrupt.
        /// </summary>
        public const short VI_ASSERT_IRQ3 = 3;
        /// <summary>
        /// VI_ASSERT_IRQ4 = 4  Used with viAssertIntrSignal and viStatusID specifies the VXI interrupt line number to use in asserting the interrupt.
        /// </summary>
        public const short VI_ASSERT_IRQ4 = 4;
        /// <summary>
        /// VI_ASSERT_IRQ5 = 5  Used with viAssertIntrSignal and viStatusID specifies the VXI interrupt line number to use in asserting the interrupt.
        /// </summary>
        public const short VI_ASSERT_IRQ5 = 5;
        /// <summary>
        /// VI_ASSERT_IRQ6 = 6  Used with viAssertIntrSignal and viStatusID specifies the VXI interrupt line number to use in asserting the interrupt.
        /// </summary>
        public const short VI_ASSERT_IRQ6 = 6;
        /// <summary>
        /// VI_ASSERT_IRQ7 = 7  Used with viAssertIntrSignal and viStatusID specifies the VXI interrupt line number to use in asserting the interrupt.
        /// </summary>
        public const short VI_ASSERT_IRQ7 = 7;
        /// <summary>
        /// VI_ASSERT_... = -1 Used with viAssertIntrSignal and specifies the mode in which the interrupt line(s) specified at the TPC operation is to be asserted.
        /// </summary>
        public const short VI_ASSERT_SIGNAL = -1;
        /// <summary>
        /// VI_ASSERT_... = 0 Used with viAssertIntrSignal and specifies the mode in which the interrupt line(s) specified at the TPC operation is to be asserted.
        /// </summary>
        public const short VI_ASSERT_USE_ASSIGNED = 0;

        /// <summary>
        /// VI_BIG_ENDIAN = 0 Used with viMoveIn and viMoveOut to specify the byte ordering in memory.
        /// </summary>
        public const short VI_BIG_ENDIAN = 0;
        /// <summary>
        /// VI_BLCK_NPRIV 5.6 Logical address that refers to the normal data access variant of the VXI-defined 24-bit and 32-bit address spaces. Only valid for VXI.
        /// </summary>
        public const short VI_BLCK_NPRIV = 5;
        /// <summary>
        /// VI_BLCK_PRIV 5.6 Logical address that refers to the privileged data access variant of the VXI-defined 24-bit and 32-bit address spaces. Only valid for VXI.
        /// </summary>
        public const short VI_BLCK_PRIV = 4;
        /// <summary>
        /// VI_D64_NPRIV 5.6 Logical address that refers to the normal data access variant of the VXI-defined 24-bit and 32-bit address spaces, which utilizes Double-Cycle mechanisms and provides transfers of 8 bytes per DS cycle, if the VXI device supports it. Only valid for VXI.
        /// </summary>
        public const short VI_D64_NPRIV = 7;
        /// <summary>
        /// VI_D64_PRIV 5.6 Logical address that refers to the privileged data access variant of the VXI-defined 24-bit and 32-bit address spaces, which utilizes Double-Cycle mechanisms and provides transfers of 8 bytes per DS cycle, if the VXI device supports it. Only valid for VXI.
        /// </summary>
        public const short VI_D64_PRIV = 6;
        /// <summary>
        /// VI_DATA_NPRIV 5.6 Logical address that refers to the normal data access variant of the VXI-defined 16-bit, 24-bit, and 32-bit address spaces. Only valid for VXI.
        /// </summary>
        public const short VI_DATA_NPRIV = 1;
        /// <summary>
        /// VI_DATA_PRIV 5.6 Logical address that refers to the privileged data access variant of the VXI-defined 16-bit, 24-bit, and 32-bit address spaces. Only valid for VXI.
        /// </summary>
        public const short VI_DATA_PRIV = 0;
        /// <summary>
        /// VI_DEREF_ADDR = 3 Operation indentifier. Used with viVxIPeek or VxIPoke to dereference a pointer.
        /// </summary>
        public const short VI_DEREF_ADDR = 3;

        /// <summary>
        /// VI_ERROR = (-2147483647L-1) 3.2 Generic error return value. Used whenever a specific error code does not exist to return to the caller.
        /// </summary>
        public const int VI_ERROR = (-2147483647 - 1);
        /// <summary>
        ///  VI_EXCLUSIVE_LOCK = 1 Used in viLock() to specify an exclusive lock.
        /// </summary>
        public const int VI_EXCLUSIVE_LOCK = 1;

        /// <summary>
        /// VI_FALSE = 0 Boolean False value.
        /// </summary>
        public const short VI_FALSE = 0;
        /// <summary>
        ///  VI_FDC = 2 Used with viSetAttribute to set the desired protocol to be used by the viOut and viIn routines during FDC data transfer.
        /// </summary>
        public const short VI_FDC = 2;
        /// <summary>
        /// VI_FDC_... = 1 Used with viSetAttribute to set the desired protocol to be used by the viOut and viIn routines during FDC data transfer.
        /// </summary>
        public const short VI_FDC_NORMAL = 1;
        /// <summary>
        /// VI_FDC_... = 2 Used with viSetAttribute to set the desired protocol to be used by the viOut and viIn routines during FDC data transfer.
        /// </summary>
        public const short VI_FDC_STREAM = 2;

        /// <summary>
        /// VI_FIND_BUFLEN  3.3 Used with viFindRsrc to specify the maximum length of instrument descriptor string.
        /// </summary>
        public const short VI_FIND_BUFLEN = 256;

        /// <summary>
        /// VI_FLUSH_DISABLE = 3 Specifies that the specified buffer(s) must be flushed manually with viFlush.
        /// </summary>
        public const short VI_FLUSH_DISABLE = 3;
        /// <summary>
        /// VI_FLUSH_ON_ACCESS = 1  Specifies that the specified buffer(s) must be flushed when accessed.
        /// </summary>
        public const short VI_FLUSH_ON_ACCESS = 1;
        /// <summary>
        /// VI_FLUSH_WHEN_FULL = 2 Specifies that the specified buffer should be flushed when it is full. This is not a valid mode for any of the built-in Interrupt Endpoints types with the exception of the VI_EVENT_VXI_VME_INTR_STATUS, which only has a read or input buffer.
        /// </summary>
        public const short VI_FLUSH_WHEN_FULL = 2;

        /// <summary>
        /// VI_GPIB_ATN_ASSERT = 1 Used with viGpibControlATN to assert the GPIB ATN line.
        /// </summary>
        public const short VI_GPIB_ATN_ASSERT = 1;
        /// <summary>
        /// VI_GPIB_ATN_ASSERT_IMMEDIATE = 3 Used with viGpibControlATN to immediately assert the GPIB ATN line.
        /// </summary>
        public const short VI_GPIB_ATN_ASSERT_IMMEDIATE = 3;
        /// <summary>
        /// VI_GPIB_ATN_DEASSERT = 0  Used with viGpibControlATN to deassert the GPIB ATN line.
        /// </summary>
        public const short VI_GPIB_ATN_DEASSERT = 0;
        /// <summary>
        /// VI_GPIB_ATN_DEASSERT_HANDSHAKE = 2 Used with viGpibControlATN to deassert the GPIB ATN line and end the handshake cycle of the current byte.
        /// </summary>
        public const short VI_GPIB_ATN_DEASSERT_HANDSHAKE = 2;

        /// <summary>
        ///  VI_GPIB_HS488_DISABLED = 0 Used with viSetAttribute to set/get the high-speed (HS488) protocol.
        /// </summary>
        public const short VI_GPIB_HS488_DISABLED = 0;
        /// <summary>
        /// VI_GPIB_HS488_NIMPL = -1 Used with viSetAttribute to set the high-speed (HS488) protocol.
        /// </summary>
        public const short VI_GPIB_HS488_NIMPL = (-1);

        /// <summary>
        ///  VI_GPIB_LISTENER = 2 GPIB Listener Mode for use with viGetAttribute.
        /// </summary>
        public const short VI_GPIB_LISTENER = 2;

        /// <summary>
        /// VI_GPIB_REN_ADDRESS_GTL = 6 Used with viGpibControlREN to return a GPIB device to local.
        /// </summary>
        public const short VI_GPIB_REN_ADDRESS_GTL = 6;
        /// <summary>
        /// VI_GPIB_REN_ASSERT = 1 Used with viGpibControlREN to assert GPIB REN line.
        /// </summary>
        public const short VI_GPIB_REN_ASSERT = 1;
        /// <summary>
        /// VI_GPIB_REN_ASSERT_ADDRESS = 3  Used with viGpibControlREN to assert GPIB REN line and addresses the GPIB device.
        /// </summary>
        public const short VI_GPIB_REN_ASSERT_ADDRESS = 3;
        /// <summary>
        /// VI_GPIB_REN_ASSERT_ADDRESS_LLO = 5 Used with viGpibControlREN to assert REN line and address device, and send the LLO message.
        /// </summary>
        public const short VI_GPIB_REN_ASSERT_ADDRESS_LLO = 5;
        /// <summary>
        /// VI_GPIB_REN_ASSERT_LLO = 4 Used with viGpibControlREN to assert REN and send LLO.
        /// </summary>
        public const short VI_GPIB_REN_ASSERT_LLO = 4;
        /// <summary>
        /// VI_GPIB_REN_DEASSERT = 0 Used with viGpibControlREN to deassert GPIB REN line.
        /// </summary>
        public const short VI_GPIB_REN_DEASSERT = 0;
        /// <summary>
        /// VI_GPIB_REN_DEASSERT_GTL = 2 Used with viGpibControlREN to send GTL and DEASSERT REN.
        /// </summary>
        public const short VI_GPIB_REN_DEASSERT_GTL = 2;

        /// <summary>
        /// VI_GPIB_TALKER = 1 GPIB Talker Mode for use with viGetAttribute.
        /// </summary>
        public const short VI_GPIB_TALKER = 1;
        /// <summary>
        /// VI_GPIB_UNADDRESSED = 0 GPIB Unaddressed Mode for use with viGetAttribute.
        /// </summary>
        public const short VI_GPIB_UNADDRESSED = 0;
        /// <summary>
        /// VI_HS488 = 3 Used with viSetAttribute to set the desired protocol to use the High-Level Handshake Protocol.
        /// </summary>
        public const short VI_HS488 = 3;

        /// <summary>
        /// VI_INTF_ASRL = 4 Interface type code for Serial ASRL API instruments.
        /// </summary>
        public const short VI_INTF_ASRL = 4;
        /// <summary>
        ///  VI_INTF_GPIB = 1 Interface type code for GPIB instruments.
        /// </summary>
        public const short VI_INTF_GPIB = 1;
        /// <summary>
        ///  VI_INTF_GPIB_VXI = 3 Interface type code for a VXI device that can be accessed through its GPIB-VXI interface.
        /// </summary>
        public const short VI_INTF_GPIB_VXI = 3;
        /// <summary>
        ///  VI_INTF_TCPIP = 6 // Interface type code for TCPIP instruments.
        /// </summary>
        public const short VI_INTF_TCPIP = 6;
        /// <summary>
        ///  VI_INTF_USB = 7 Interface type code for USB instruments.
        /// </summary>
        public const short VI_INTF_USB = 7;
        /// <summary>
        /// VI_INTF_VXI = 2 Interface type code for a VXI device.
        /// </summary>
        public const short VI_INTF_VXI = 2;

        /// <summary>
        /// VI_IO_IN_BUF = 16  Specifies the I/O input buffer type for viUnmapAddress.
        /// </summary>
        public const short VI_IO_IN_BUF = 16;
        /// <summary>
        /// VI_IO_IN_BUF_DISCARD = 64 Specifies a I/O output input for the viBufWrite() operation.
        /// </summary>
        public const short VI_IO_IN_BUF_DISCARD = 64;
        /// <summary>
        /// VI_IO_OUT_BUF = 32  Specifies the I/O input buffer type for viUnmapAddress.
        /// </summary>
        public const short VI_IO_OUT_BUF = 32;
        /// <summary>
        /// VI_IO_OUT_BUF_DISCARD = 128 Specifies a I/O output discard mask for the viBufWrite() operation.
        /// </summary>
        public const short VI_IO_OUT_BUF_DISCARD = 128;

        /// <summary>
        /// VI_LITTLE_ENDIAN = 1 Used with viMoveIn and viMoveOut to specify the byte ordering in memory.
        /// </summary>
        public const short VI_LITTLE_ENDIAN = 1;
        /// <summary>
        /// VI_LOAD_CONFIG = 4 Load Configuration ID. Used with viVxIInQueryDevice to identify a VXI device.
        /// </summary>
        public const int VI_LOAD_CONFIG = 4;
        /// <summary>
        ///  5.6 VI_LOCAL_SPACE represents the logical address that refers to the visa library default 64-bit address space. This space defines the address space for serial and TCP/IP resource types.
        /// </summary>
        public const short VI_LOCAL_SPACE = 0;

        /// <summary>
        /// VI_NMAPPED = 1 Operation Identifier. Used with viMapTrigger to unmap a trigger line.
        /// </summary>
        public const short VI_NMAPPED = 1;
        /// <summary>
        /// VI_NORMAL = 1 Used in viDisableEvent and viEnableEvent for queuing/callbacks mechanism.
        /// </summary>
        public const short VI_NORMAL = 1;
        /// <summary>
        /// VI_NO_LOCK = 0 Used in viLock() to indicate no lock has been obtained on the viLock() object.
        /// </summary>
        public const int VI_NO_LOCK = 0;
        /// <summary>
        /// VI_NO_SEC_ADDR = (-1) 5.2.3 Used with viOpen to indicate that a secondary address has not been supplied.
        /// </summary>
        public const short VI_NO_SEC_ADDR = (-1);
        /// <summary>
        /// VI_NULL = 0 A value that represents NULL in ANSI C. This is most commonly used to indicate that no value is being given for a particular parameter in an operation.
        /// </summary>
        public const int VI_NULL = 0;

        /// <summary>
        ///  5.6 VI_OPAQUE_SPACE represents the logical address that refers to the -1 visa library default address space. This space defines the address space for interface resource types that have not been remapped.
        /// </summary>
        public const short VI_OPAQUE_SPACE = (-1);

        /// <summary>
        /// VI_PROG_NPRIV = 3 Logical address that refers to the normal program access variant of the VXI-defined 16-bit, 24-bit, and 32-bit address spaces. Only valid for VXI.
        /// </summary>
        public const short VI_PROG_NPRIV = 3;
        /// <summary>
        /// VI_PROG_PRIV = 2 Logical address that refers to the privileged program access variant of the VXI-defined 16-bit, 24-bit, and 32-bit address spaces. Only valid for VXI.
        /// </summary>
        public const short VI_PROG_PRIV = 2;
        /// <summary>
        /// VI_PROT_4882_STRS = 4 The IEEE 4882.1 Standard Description Mechanism Protocol.
        /// </summary>
        public const short VI_PROT_4882_STRS = 4;
        /// <summary>
        /// VI_PROT_FDC = 2 The MESA Flexible Data Communication (FDC) Protocol.
        /// </summary>
        public const short VI_PROT_FDC = 2;
        /// <summary>
        /// VI_PROT_HS488 = 3 The High-Level Handshake Protocol.
        /// </summary>
        public const short VI_PROT_HS488 = 3;
        /// <summary>
        /// VI_PROT_NORMAL = 1 Normal mode.
        /// </summary>
        public const short VI_PROT_NORMAL = 1;
        /// <summary>
        /// VI_PROT_USBTMC_VENDOR = 5 The USB Device Class specification for test and measurement devices defined vendor specific protocol.
        /// </summary>
        public const short VI_PROT_USBTMC_VENDOR = 5;
        /// <summary>
        /// VI_QUEUE = 1 Used in viInstallHandler and viUninstallHandler to install and uninstall a queuing mechanism for a specific event.
        /// </summary>
        public const short VI_QUEUE = 1;

        /// <summary>
        /// VI_READ_BUF = 1 Used to discard the read buffer
        /// </summary>
        public const short VI_READ_BUF = 1;
        /// <summary>
        /// VI_READ_BUF_DISCARD = 4 Used with viBufRead to flush and discard the read buffer.
        /// </summary>
        public const short VI_READ_BUF_DISCARD = 4;

        /// <summary>
        /// VI_SHARED_LOCK = 2 Used in viLock() to specify a shared lock.
        /// </summary>
        public const int VI_SHARED_LOCK = 2;
        /// <summary>
        /// VI_STATE_ASSERTED = 1 Used with viStatusLine to return the asserted logic level.
        /// </summary>
        public const short VI_STATE_ASSERTED = 1;
        /// <summary>
        /// VI_STATE_UNASSERTED = 0 Used with viStatusLine to return the unasserted logic level.
        /// </summary>
        public const short VI_STATE_UNASSERTED = 0;
        /// <summary>
        /// VI_STATE_UNKNOWN = (-1) Used with viStatusLine to return the an unknown logic level.
        /// </summary>
        public const short VI_STATE_UNKNOWN = (-1);
        /// <summary>
        /// VI_SUCCESS = 0L 3.2 Denotes the status code denoting success on all visa operations. This is the general code defined in the visa specifications.
        /// </summary>
        public const int VI_SUCCESS = 0;
        /// <summary>
        /// VI_SUSPEND_HNDLR  1.0 Action to allow all but the current event context to remain suspended.
        /// </summary>
        public const short VI_SUSPEND_HNDLR = 4;

        /// <summary>
        /// VI_TMO_IMMEDIATE = (0)
        /// </summary>
        public const int VI_TMO_IMMEDIATE = (0);
        /// <summary>
        /// VI_TMO_INFINITE = 4294967295UL
        /// </summary>
        public const int VI_TMO_INFINITE = (-1);
        /// <summary>
        /// VI_TRIG_ALL = (-2)
        /// </summary>
        public const short VI_TRIG_ALL = (-2);
        /// <summary>
        /// VI_TRIG_ECL0 = (VI_TRIG_TTL0 + 8)
        /// </summary>
        public const short VI_TRIG_ECL0 = (VI_TRIG_TTL0 + 8);
        /// <summary>
        /// VI_TRIG_ECL1 = (VI_TRIG_ECL0 + 1)
        /// </summary>
        public const short VI_TRIG_ECL1 = (VI_TRIG_ECL0 + 1);
        /// <summary>
        /// VI_TRIG_PANEL_IN = 27
        /// </summary>
        public const short VI_TRIG_PANEL_IN = 27;
        /// <summary>
        /// VI_TRIG_PANEL_OUT = 28
        /// </summary>
        public const short VI_TRIG_PANEL_OUT = 28;
        /// <summary>
        /// VI_TRIG_PROT_DEFAULT = 0
        /// </summary>
        public const short VI_TRIG_PROT_DEFAULT = 0;
        /// <summary>
        /// VI_TRIG_PROT_OFF = 2
        /// </summary>
        public const short VI_TRIG_PROT_OFF = 2;
        /// <summary>
        /// VI_TRIG_PROT_ON = 1
        /// </summary>
        public const short VI_TRIG_PROT_ON = 1;
        /// <summary>
        /// VI_TRIG_PROT_SYNC = 5
        /// </summary>
        public const short VI_TRIG_PROT_SYNC = 5;
        /// <summary>
        /// VI_TRIG_SW = (-1)
        /// </summary>
        public const short VI_TRIG_SW = (-1);
        /// <summary>
        /// VI_TRIG_TTL0 = 0
        /// </summary>
        public const short VI_TRIG_TTL0 = 0;
        /// <summary>
        /// VI_TRIG_TTL1 = 1
        /// </summary>
        public const short VI_TRIG_TTL1 = 1;
        /// <summary>
        /// VI_TRIG_TTL2 = 2
        /// </summary>
        public const short VI_TRIG_TTL2 = 2;
        /// <summary>
        /// VI_TRIG_TTL3 = 3
        /// </summary>
        public const short VI_TRIG_TTL3 = 3;
        /// <summary>
        /// VI_TRIG_TTL4 = 4
        /// </summary>
        public const short VI_TRIG_TTL4 = 4;
        /// <summary>
        /// VI_TRIG_TTL5 = 5
        /// </summary>
        public const short VI_TRIG_TTL5 = 5;
        /// <summary>
        /// VI_TRIG_TTL6 = 6
        /// </summary>
        public const short VI_TRIG_TTL6 = 6;
        /// <summary>
        /// VI_TRIG_TTL7 = 7
        /// </summary>
        public const short VI_TRIG_TTL7 = 7;

        /// <summary>
        /// VI_TRUE = 1 Boolean True value.
        /// </summary>
        public const short VI_TRUE = 1;

        /// <summary>
        /// VI_UNKNOWN_LA = (-1) 5.6 Unknown Local Bus Number response for viVxIMemAlloc.
        /// </summary>
        public const short VI_UNKNOWN_LA = (-1);
        /// <summary>
        /// VI_UNKNOWN_LEVEL = -1 5.6 Unknown IRQ Level in viVxIMemAllocEx.
        /// </summary>
        public const short VI_UNKNOWN_LEVEL = (-1);
        /// <summary>
        /// VI_UNKNOWN_SLOT = -1 5.2.3 Unknown VXI Board in viOpen.
        /// </summary>
        public const short VI_UNKNOWN_SLOT = (-1);
        /// <summary>
        /// VI_USE_OPERS = 2 Used with viSetAttribute to set the desired protocol to be used by the viOut and viIn routines during FDC data transfer.
        /// </summary>
        public const short VI_USE_OPERS = 2;
        /// <summary>
        /// VI_UTIL_ASSERT_SYSFAIL = 2 Operation identifier for VXI util services. Used with viVxIUtilAssert.
        /// </summary>
        public const short VI_UTIL_ASSERT_SYSFAIL = 2;
        /// <summary>
        /// VI_UTIL_ASSERT_SYSRESET = 1 Operation identifier for VXI util services. Used with viVxIUtilAssert.
        /// </summary>
        public const short VI_UTIL_ASSERT_SYSRESET = 1;
        /// <summary>
        /// VI_UTIL_DEASSERT_SYSFAIL = 3 Operation identifier for VXI util services. Used with viVxIUtilAssert.
        /// </summary>
        public const short VI_UTIL_DEASSERT_SYSFAIL = 3;

        /// <summary>
        ///  VI_VXI_CLASS_EXTENDED = 1 Value for VXI_ATTR_DEV_CLASS to indicate that the device is of the Register-Based class and that it has implemented the optional Extended Device Identification using the VXI Word Serial Protocol.
        /// </summary>
        public const short VI_VXI_CLASS_EXTENDED = 1;
        /// <summary>
        /// VI_VXI_CLASS_MEMORY = 0 Value for VXI_ATTR_DEV_CLASS to indicate that the VXI device is of Memory class.
        /// </summary>
        public const short VI_VXI_CLASS_MEMORY = 0;
        /// <summary>
        /// VI_VXI_CLASS_MESSAGE = 2 Value for VXI_ATTR_DEV_CLASS to indicate that the VXI device is of Message-Based class.
        /// </summary>
        public const short VI_VXI_CLASS_MESSAGE = 2;
        /// <summary>
        /// VI_VXI_CLASS_OTHER = 4 Value for VXI_ATTR_DEV_CLASS to indicate that the VXI device is of type None of the above class.
        /// </summary>
        public const short VI_VXI_CLASS_OTHER = 4;
        /// <summary>
        /// VI_VXI_CLASS_REGISTER = 3 Value for VXI_ATTR_DEV_CLASS to indicate that the device is of the Register-Based class.
        /// </summary>
        public const short VI_VXI_CLASS_REGISTER = 3;
        /// <summary>
        /// VI_VXI_CMD16 = 512 Used with viVxIInWord and viVxIOutWord to specify a Text Configuration with a Command with no response.
        /// </summary>
        public const short VI_VXI_CMD16 = 512;
        /// <summary>
        /// VI_VXI_CMD16_RESP16 = 514 Used with viVxIInWord and viVxIOutWord to specify Text Configuration with Command register with and Response Numeric Mode with 16-bit response.
        /// </summary>
        public const short VI_VXI_CMD16_RESP16 = 514;
        /// <summary>
        /// VI_VXI_CMD32 = 1024 Used with viVxIInWord and viVxIOutWord to specifying the access width as 32-bit.
        /// </summary>
        public const short VI_VXI_CMD32 = 1024;
        /// <summary>
        /// VI_VXI_CMD32_RESP16 = 1026 Used with viVxIInWord and viVxIOutWord to specifying the access width as 32-bit.
        /// </summary>
        public const short VI_VXI_CMD32_RESP16 = 1026;
        /// <summary>
        /// VI_VXI_CMD32_RESP32 = 1028 Used with viVxIInWord and viVxIOutWord to specifying the access width as 32-bit.
        /// </summary>
        public const short VI_VXI_CMD32_RESP32 = 1028;
        /// <summary>
        /// VI_VXI_RESP16 = 2 Used with viVxIInWord and viVxIOutWord to specify a Text Configuration with a Response Numeric Mode with 16-bit response.
        /// </summary>
        public const short VI_VXI_RESP16 = 2;
        /// <summary>
        /// VI_VXI_RESP32 = 4 Used with viVxIInWord and viVxIOutWord to specify a Text Configuration with a Response Numeric mode with 32-bit response.
        /// </summary>
        public const short VI_VXI_RESP32 = 4;

        /// <summary>
        /// VI_WIDTH_16 = 2 Used with viMoveIn and viMoveOut to specify the Width of the elements. Also used with viGetAttribute and viSetAttribute to specify the Width of the specified register or window.
        /// </summary>
        public const short VI_WIDTH_16 = 2;
        /// <summary>
        /// VI_WIDTH_32 = 4 Used with viMoveIn and viMoveOut to specify the Width of the elements. Also used with viGetAttribute and viSetAttribute to specify the Width of the specified register or window.
        /// </summary>
        public const short VI_WIDTH_32 = 4;
        /// <summary>
        /// VI_WIDTH_8 = 1 Used with viMoveIn and viMoveOut to specify the Width of the elements. Also used with viGetAttribute and viSetAttribute to specify the Width of the specified register or window.
        /// </summary>
        public const short VI_WIDTH_8 = 1;

        /// <summary>
        /// VI_WRITE_BUF = 2 Used to discard the write buffer.
        /// </summary>
        public const short VI_WRITE_BUF = 2;
        /// <summary>
        ///  VI_WRITE_BUF_DISCARD  = 8 Used with viBufWrite to discard the write buffer.
        /// </summary>
        public const short VI_WRITE_BUF_DISCARD = 8;
    }
}
