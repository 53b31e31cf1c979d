// Stand-in for the IVI VISA.NET enumerations (Ivi.Visa.dll). Values are the numeric codes of the VISA C API (VPP-4.3.2),
// so a value read from or passed to native VISA converts by a plain cast.
using System;

namespace Ivi.Visa
{
    [Flags]
    public enum AccessModes { None = 0, NoLock = 0, ExclusiveLock = 1, SharedLock = 2, LoadConfig = 4 }

    public enum AddressSpace
    {
        Local = 0, A16 = 1, A24 = 2, A32 = 3, A64 = 4, PxiAllocated = 9, PxiConfig = 10,
        PxiBar0 = 11, PxiBar1 = 12, PxiBar2 = 13, PxiBar3 = 14, PxiBar4 = 15, PxiBar5 = 16, Opaque = 0xFFFF
    }

    public enum AtnMode { Deassert = 0, Assert = 1, DeassertHandshake = 2, AssertImmediate = 3 }

    public enum ByteOrder { BigEndian = 0, LittleEndian = 1 }

    public enum DataWidth { Width8 = 1, Width16 = 2, Width32 = 4, Width64 = 8 }

    // viWaitOnEvent: VI_SUCCESS_QUEUE_EMPTY / VI_SUCCESS_QUEUE_NEMPTY.
    public enum EventQueueStatus { Empty = 0x3FFF0004, NotEmpty = 0x3FFF0080 }

    public enum EventType
    {
        Custom = 0,
        IOCompletion = 0x3FFF2009,
        Trigger = unchecked((int)0xBFFF200A),
        ServiceRequest = 0x3FFF200B,
        Clear = 0x3FFF200D,
        Exception = unchecked((int)0xBFFF200E),
        GpibControllerInCharge = 0x3FFF2012,
        GpibTalk = 0x3FFF2013,
        GpibListen = 0x3FFF2014,
        VxiSignalProcessor = 0x3FFF2016,
        VxiVmeSysfail = 0x3FFF201D,
        VxiVmeSystemFailure = VxiVmeSysfail,
        VxiVmeSysreset = 0x3FFF201E,
        VxiVmeSystemReset = VxiVmeSysreset,
        VxiVmeInterrupt = unchecked((int)0xBFFF2021),
        PxiInterrupt = 0x3FFF2022,
        TcpipConnect = 0x3FFF2036,
        UsbInterrupt = 0x3FFF2037,
        AllEnabled = 0x3FFF7FFF
    }

    public enum GpibAddressedState { Unaddressed = 0, Talker = 1, Listener = 2 }

    // viGpibControlREN modes (VI_GPIB_REN_*).
    public enum GpibInstrumentRemoteLocalMode { AssertRenAddress = 3, AssertLocalLockout = 4, AssertRenAddressLocalLockout = 5, GoToLocal = 6 }

    public enum GpibInterfaceRemoteLocalMode { DeassertRen = 0, AssertRen = 1, DeassertRenGoToLocal = 2 }

    public enum RemoteLocalMode { Remote = 3, LocalWithLockout = 4, RemoteWithLocalLockout = 5, Local = 6 }

    public enum HardwareInterfaceType { Custom = 0, Gpib = 1, Vxi = 2, GpibVxi = 3, Serial = 4, Pxi = 5, Tcp = 6, Usb = 7 }

    // viFlush / viSetBuf masks (VI_READ_BUF, VI_WRITE_BUF, VI_IO_IN_BUF, VI_IO_OUT_BUF).
    [Flags]
    public enum IOBuffers { Read = 1, Write = 2, IOIn = 16, IOOut = 32 }

    public enum IOProtocol { Normal = 1, Fdc = 2, HS488 = 3, Strict4882 = 4, UsbtmcVendor = 5 }

    public enum LineState { Unknown = -1, Unasserted = 0, Asserted = 1 }

    public enum NativeVisaAttribute
    {
        ResourceClass = unchecked((int)0xBFFF0001),
        ResourceName = unchecked((int)0xBFFF0002),
        TimeoutValue = 0x3FFF001A,
        TerminationCharacter = 0x3FFF0018,
        TerminationCharacterEnabled = 0x3FFF0038,
        SendEndEnabled = 0x3FFF0016,
        InterfaceType = 0x3FFF0171,
        InterfaceNumber = 0x3FFF0176,
        TcpAddress = unchecked((int)0xBFFF0195),
        TcpPort = 0x3FFF0197,
        EventType = 0x3FFF4010,
        JobId = 0x3FFF4006,
        Status = 0x3FFF4025,
        ReturnCount = 0x3FFF4026
    }

    public enum PxiMemoryType { None = 0, Memory = 1, IO = 2 }

    // The completion codes of viRead: VI_SUCCESS, VI_SUCCESS_TERM_CHAR, VI_SUCCESS_MAX_CNT.
    public enum ReadStatus { Unknown = -1, EndReceived = 0, TerminationCharacterEncountered = 0x3FFF0005, MaximumCountReached = 0x3FFF0006 }

    public enum ResourceLockState { NoLock = 0, ExclusiveLock = 1, SharedLock = 2 }

    [Flags]
    public enum SerialFlowControlModes { None = 0, XOnXOff = 1, RtsCts = 2, DtrDsr = 4 }

    public enum SerialParity { None = 0, Odd = 1, Even = 2, Mark = 3, Space = 4 }

    public enum SerialStopBitsMode { One = 10, OneAndOneHalf = 15, Two = 20 }

    public enum SerialTerminationMethod { None = 0, LastBit = 1, TerminationCharacter = 2, Break = 3 }

    [Flags]
    public enum StatusByteFlags
    {
        User0 = 1, User1 = 2, User2 = 4, User3 = 8, MessageAvailable = 16, EventStatusRegister = 32, RequestingService = 64, User7 = 128
    }

    public enum TriggerLine
    {
        All = -2, Software = -1, Ttl0 = 0, Ttl1 = 1, Ttl2 = 2, Ttl3 = 3, Ttl4 = 4, Ttl5 = 5, Ttl6 = 6, Ttl7 = 7,
        Ecl0 = 8, Ecl1 = 9, PanelIn = 27, PanelOut = 28
    }

    [Flags]
    public enum TriggerLines
    {
        None = 0, Ttl0 = 1, Ttl1 = 2, Ttl2 = 4, Ttl3 = 8, Ttl4 = 16, Ttl5 = 32, Ttl6 = 64, Ttl7 = 128, Ecl0 = 256, Ecl1 = 512
    }

    public enum VxiAccessPrivilege
    {
        DataPrivileged = 0, DataNonPrivileged = 1, ProgramPrivileged = 2, ProgramNonPrivileged = 3,
        BlockPrivileged = 4, BlockNonPrivileged = 5, D64Privileged = 6, D64NonPrivileged = 7
    }

    public enum VxiCommandMode
    {
        Response16 = 0x0002, Response32 = 0x0004, Command16 = 0x0200, Command16Response16 = 0x0202,
        Command32 = 0x0400, Command32Response16 = 0x0402, Command32Response32 = 0x0404
    }

    public enum VxiDeviceClass { Memory = 0, Extended = 1, MessageBased = 2, RegisterBased = 3, Other = 4 }

    public enum VxiTriggerProtocol { Default = 0, On = 1, Off = 2, Sync = 5 }

    public enum VxiUtilitySignal { SystemReset = 1, AssertSystemFailure = 2, DeassertSystemFailure = 3 }
}
