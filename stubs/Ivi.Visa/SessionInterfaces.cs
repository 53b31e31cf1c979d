// Stand-in for the IVI VISA.NET per-interface session contracts (Ivi.Visa.dll): only the members this repo's VISA implementation provides.
using System;

namespace Ivi.Visa
{
    public interface IGpibSession : IMessageBasedSession
    {
        bool AllowDma { get; set; }
        short PrimaryAddress { get; }
        bool ReaddressingEnabled { get; set; }
        LineState RenState { get; }
        short SecondaryAddress { get; }
        void SendRemoteLocalCommand(GpibInstrumentRemoteLocalMode mode);
        void SendRemoteLocalCommand(RemoteLocalMode mode);
        bool UnaddressingEnabled { get; set; }
    }

    public interface IGpibInterfaceSession : IVisaSession
    {
        event EventHandler<VisaEventArgs> Cleared;
        event EventHandler<GpibControllerInChargeEventArgs> ControllerInCharge;
        event EventHandler<VisaEventArgs> Listen;
        event EventHandler<VisaEventArgs> ServiceRequest;
        event EventHandler<VisaEventArgs> Talk;
        event EventHandler<VisaEventArgs> Trigger;
        GpibAddressedState AddressState { get; }
        bool AllowDma { get; set; }
        LineState AtnState { get; }
        Int16 HS488CableLength { get; set; }
        byte DeviceStatusByte { get; set; }
        IOProtocol IOProtocol { get; set; }
        bool IsControllerInCharge { get; }
        bool IsSystemController { get; set; }
        LineState NdacState { get; }
        Int16 PrimaryAddress { get; set; }
        LineState RenState { get; }
        Int16 SecondaryAddress { get; set; }
        bool SendEndEnabled { get; set; }
        LineState SrqState { get; }
        byte TerminationCharacter { get; set; }
        bool TerminationCharacterEnabled { get; set; }
        void AssertTrigger();
        void PassControl(Int16 primaryAddress);
        void PassControl(Int16 primaryAddress, Int16 secondaryAddress);
        void ControlAtn(AtnMode command);
        Int32 SendCommand(byte[] data);
        void SendRemoteLocalCommand(GpibInterfaceRemoteLocalMode mode);
        void SendInterfaceClear();
        IMessageBasedRawIO RawIO { get; }
    }

    public interface ISerialSession : IMessageBasedSession
    {
        int BytesAvailable { get; }
        int BaudRate { get; set; }
        LineState ClearToSendState { get; }
        short DataBits { get; set; }
        LineState DataCarrierDetectState { get; }
        LineState DataSetReadyState { get; }
        LineState DataTerminalReadyState { get; set; }
        SerialFlowControlModes FlowControl { get; set; }
        SerialParity Parity { get; set; }
        SerialTerminationMethod ReadTermination { get; set; }
        byte ReplacementCharacter { get; set; }
        LineState RequestToSendState { get; set; }
        LineState RingIndicatorState { get; }
        SerialStopBitsMode StopBits { get; set; }
        SerialTerminationMethod WriteTermination { get; set; }
        byte XOffCharacter { get; set; }
        byte XOnCharacter { get; set; }
        void Flush(IOBuffers buffers, bool discard);
        bool SetBufferSize(IOBuffers buffers, int size);
    }

    public interface ITcpipSession : IMessageBasedSession
    {
        string Address { get; }
        string DeviceName { get; }
        string HostName { get; }
        short Port { get; }
        bool IsHiSLIP { get; }
        bool HiSLIPOverlapEnabled { get; set; }
        Version HiSLIPProtocolVersion { get; }
        int HiSLIPMaximumMessageKBytes { get; set; }
        bool SetBufferSize(IOBuffers buffers, int size);
        void SendRemoteLocalCommand(RemoteLocalMode mode);
    }

    public interface ITcpipSocketSession : IMessageBasedSession
    {
        string Address { get; }
        string HostName { get; }
        bool KeepAlive { get; set; }
        bool NoDelay { get; set; }
        short Port { get; }
        void Flush(IOBuffers buffers, bool discard);
        bool SetBufferSize(IOBuffers buffers, int size);
    }

    public interface IUsbSession : IMessageBasedSession
    {
        event EventHandler<UsbInterruptEventArgs> Interrupt;
        bool Is4882Compliant { get; }
        short MaximumInterruptSize { get; set; }
        short ManufacturerId { get; }
        string ManufacturerName { get; }
        short ModelCode { get; }
        string ModelName { get; }
        short UsbInterfaceNumber { get; }
        short UsbProtocol { get; }
        string UsbSerialNumber { get; }
        byte[] ControlIn(short requestType, short request, short value, short index, short length);
        void ControlOut(short requestType, short request, short value, short index);
        void ControlOut(short requestType, short request, short value, short index, byte[] data);
        void SendRemoteLocalCommand(RemoteLocalMode mode);
    }

    public interface IPxiSession : IRegisterBasedSession
    {
        event EventHandler<PxiInterruptEventArgs> Interrupt;
        short ActualLinkWidth { get; }
        bool AllowWriteCombining { get; set; }
        short BusNumber { get; }
        short ChassisNumber { get; }
        short DeviceNumber { get; }
        short DstarBusNumber { get; }
        short DstarLineSet { get; }
        short FunctionNumber { get; }
        bool IsExpress { get; }
        short ManufacturerId { get; }
        string ManufacturerName { get; }
        short MaxLinkWidth { get; }
        PxiMemoryType MemTypeBar0 { get; }
        PxiMemoryType MemTypeBar1 { get; }
        PxiMemoryType MemTypeBar2 { get; }
        PxiMemoryType MemTypeBar3 { get; }
        PxiMemoryType MemTypeBar4 { get; }
        PxiMemoryType MemTypeBar5 { get; }
        long MemBaseBar0 { get; }
        long MemBaseBar1 { get; }
        long MemBaseBar2 { get; }
        long MemBaseBar3 { get; }
        long MemBaseBar4 { get; }
        long MemBaseBar5 { get; }
        long MemSizeBar0 { get; }
        long MemSizeBar1 { get; }
        long MemSizeBar2 { get; }
        long MemSizeBar3 { get; }
        long MemSizeBar4 { get; }
        long MemSizeBar5 { get; }
        short ModelCode { get; }
        string ModelName { get; }
        short Slot { get; }
        short SlotLinkWidth { get; }
        short SlotLocalBusLeft { get; }
        short SlotLocalBusRight { get; }
        string SlotPath { get; }
        short StarTriggerBus { get; }
        short StarTriggerLine { get; }
        short TriggerBus { get; }
        void ReserveTrigger(TriggerLine line);
        void UnreserveTrigger(TriggerLine line);
    }

    public interface IPxiMemorySession : IRegisterBasedSession
    {
        long MemoryAllocate(long size);
        long MemoryAllocate(long size, bool require32BitRegion);
        void MemoryFree(long offset);
    }

    public interface IPxiBackplaneSession : IVisaSession
    {
        short ChassisNumber { get; }
        string ManufacturerName { get; }
        string ModelName { get; }
        void ReserveTrigger(short bus, TriggerLine line);
        void ReserveTriggers(short[] buses, TriggerLine[] lines);
        void UnreserveTrigger(short bus, TriggerLine line);
        void MapTrigger(short sourceBus, TriggerLine sourceLine, short destinationBus, TriggerLine destinationLine);
        void MapTrigger(short sourceBus, TriggerLine sourceLine, short destinationBus, TriggerLine destinationLine, out bool alreadyMapped);
        void UnmapTrigger(short sourceBus, TriggerLine sourceLine);
        void UnmapTrigger(short sourceBus, TriggerLine sourceLine, short destinationBus, TriggerLine destinationLine);
    }

    public interface IRegisterBasedSession : IVisaSession
    {
        bool AllowDma { get; set; }
        int DestinationIncrement { get; set; }
        int SourceIncrement { get; set; }
        IMemoryMap MapAddress(AddressSpace space, long offset, long size);
        byte In8(AddressSpace space, long sourceOffset);
        short In16(AddressSpace space, long sourceOffset);
        int In32(AddressSpace space, long sourceOffset);
        long In64(AddressSpace space, long sourceOffset);
        void Out8(AddressSpace space, long destinationOffset, byte value);
        void Out16(AddressSpace space, long destinationOffset, short value);
        void Out32(AddressSpace space, long destinationOffset, int value);
        void Out64(AddressSpace space, long destinationOffset, long value);
        byte[] MoveIn8(AddressSpace space, long sourceOffset, long count);
        void MoveIn8(AddressSpace space, long sourceOffset, long count, byte[] destinationBuffer, long destinationIndex);
        short[] MoveIn16(AddressSpace space, long sourceOffset, long count);
        void MoveIn16(AddressSpace space, long sourceOffset, long count, short[] destinationBuffer, long destinationIndex);
        int[] MoveIn32(AddressSpace space, long sourceOffset, long count);
        void MoveIn32(AddressSpace space, long sourceOffset, long count, int[] destinationBuffer, long destinationIndex);
        long[] MoveIn64(AddressSpace space, long sourceOffset, long count);
        void MoveIn64(AddressSpace space, long sourceOffset, long count, long[] destinationBuffer, long destinationIndex);
        void MoveOut8(AddressSpace space, long destinationOffset, byte[] sourceBuffer);
        void MoveOut8(AddressSpace space, long destinationOffset, byte[] sourceBuffer, long sourceIndex, long count);
        void MoveOut16(AddressSpace space, long destinationOffset, short[] sourceBuffer);
        void MoveOut16(AddressSpace space, long destinationOffset, short[] sourceBuffer, long sourceIndex, long count);
        void MoveOut32(AddressSpace space, long destinationOffset, int[] sourceBuffer);
        void MoveOut32(AddressSpace space, long destinationOffset, int[] sourceBuffer, long sourceIndex, long count);
        void MoveOut64(AddressSpace space, long destinationOffset, long[] sourceBuffer);
        void MoveOut64(AddressSpace space, long destinationOffset, long[] sourceBuffer, long sourceIndex, long count);
    }

    public interface IVxiBackplaneSession : IVisaSession
    {
        event EventHandler<VxiTriggerEventArgs> Trigger;
        event EventHandler<VisaEventArgs> SystemFailure;
        event EventHandler<VisaEventArgs> SystemReset;
        short ChassisLogicalAddress { get; }
        TriggerLines TriggerStatus { get; }
        TriggerLines TriggerSupport { get; }
        short InterruptStatus { get; }
        LineState SystemFailureStatus { get; }
        void AssertInterrupt(short irqLevel, int statusId);
        void AssertTrigger(TriggerLine line, VxiTriggerProtocol protocol);
        void AssertUtilitySignal(VxiUtilitySignal signal);
        void MapTrigger(TriggerLine sourceLine, TriggerLine destinationLine);
        void MapTrigger(TriggerLine sourceLine, TriggerLine destinationLine, out bool alreadyMapped);
        void UnmapTrigger(TriggerLine sourceLine);
        void UnmapTrigger(TriggerLine sourceLine, TriggerLine destinationLine);
    }

    public interface IVxiMemorySession : IRegisterBasedSession
    {
        short LogicalAddress { get; }
        void Move(AddressSpace sourceSpace, long sourceOffset, DataWidth sourceWidth, AddressSpace destinationSpace, long destinationOffset, DataWidth destinationWidth, long sourceCount);
    }

    public interface IVxiSession : IMessageBasedSession
    {
        bool AllowDma { get; set; }
        int DestinationIncrement { get; set; }
        int SourceIncrement { get; set; }
        IMemoryMap MapAddress(AddressSpace space, long offset, long size);
        byte In8(AddressSpace space, long sourceOffset);
        short In16(AddressSpace space, long sourceOffset);
        int In32(AddressSpace space, long sourceOffset);
        long In64(AddressSpace space, long sourceOffset);
        void Out8(AddressSpace space, long destinationOffset, byte value);
        void Out16(AddressSpace space, long destinationOffset, short value);
        void Out32(AddressSpace space, long destinationOffset, int value);
        void Out64(AddressSpace space, long destinationOffset, long value);
        byte[] MoveIn8(AddressSpace space, long sourceOffset, long count);
        void MoveIn8(AddressSpace space, long sourceOffset, long count, byte[] destinationBuffer, long destinationIndex);
        short[] MoveIn16(AddressSpace space, long sourceOffset, long count);
        void MoveIn16(AddressSpace space, long sourceOffset, long count, short[] destinationBuffer, long destinationIndex);
        int[] MoveIn32(AddressSpace space, long sourceOffset, long count);
        void MoveIn32(AddressSpace space, long sourceOffset, long count, int[] destinationBuffer, long destinationIndex);
        long[] MoveIn64(AddressSpace space, long sourceOffset, long count);
        void MoveIn64(AddressSpace space, long sourceOffset, long count, long[] destinationBuffer, long destinationIndex);
        void MoveOut8(AddressSpace space, long destinationOffset, byte[] sourceBuffer);
        void MoveOut8(AddressSpace space, long destinationOffset, byte[] sourceBuffer, long sourceIndex, long count);
        void MoveOut16(AddressSpace space, long destinationOffset, short[] sourceBuffer);
        void MoveOut16(AddressSpace space, long destinationOffset, short[] sourceBuffer, long sourceIndex, long count);
        void MoveOut32(AddressSpace space, long destinationOffset, int[] sourceBuffer);
        void MoveOut32(AddressSpace space, long destinationOffset, int[] sourceBuffer, long sourceIndex, long count);
        void MoveOut64(AddressSpace space, long destinationOffset, long[] sourceBuffer);
        void MoveOut64(AddressSpace space, long destinationOffset, long[] sourceBuffer, long sourceIndex, long count);
        event EventHandler<VxiInterruptEventArgs> Interrupt;
        event EventHandler<VxiSignalProcessorEventArgs> SignalProcessor;
        event EventHandler<VxiTriggerEventArgs> Trigger;
        void AssertTrigger(VxiTriggerProtocol protocol);
        int CommandQuery(VxiCommandMode mode, int command);
        long MemoryAllocate(long size);
        void MemoryFree(long offset);
        bool Is4882Compliant { get; }
        bool IsImmediateServant { get; }
        short CommanderLogicalAddress { get; }
        VxiAccessPrivilege DestinationAccessPrivilege { get; set; }
        ByteOrder DestinationByteOrder { get; set; }
        VxiDeviceClass DeviceClass { get; }
        short FastDataChannelNumber { get; set; }
        bool FastDataChannelUseStreaming { get; set; }
        bool FastDataChannelUsePair { get; set; }
        short LogicalAddress { get; }
        short ChassisLogicalAddress { get; }
        short ManufacturerId { get; }
        string ManufacturerName { get; }
        VxiAccessPrivilege MemoryMapAccessPrivilege { get; set; }
        ByteOrder MemoryMapByteOrder { get; set; }
        long MemoryBase { get; }
        long MemorySize { get; }
        AddressSpace MemorySpace { get; }
        short ModelCode { get; }
        string ModelName { get; }
        short Slot { get; }
        VxiAccessPrivilege SourceAccessPrivilege { get; set; }
        ByteOrder SourceByteOrder { get; set; }
        TriggerLine TriggerLine { get; set; }
        TriggerLines TriggerSupport { get; }
    }

    public interface IMemoryMap : IDisposable
    {
        AddressSpace AddressSpace { get; }
        Int64 BaseAddress { get; }
        Int64 Size { get; }
        IntPtr VirtualAddress { get; }
        Byte Peek8(Int64 offset);
        Int16 Peek16(Int64 offset);
        Int32 Peek32(Int64 offset);
        Int64 Peek64(Int64 offset);
        void Poke8(Int64 offset, Byte value);
        void Poke16(Int64 offset, Int16 value);
        void Poke32(Int64 offset, Int32 value);
        void Poke64(Int64 offset, Int64 value);
    }
}
