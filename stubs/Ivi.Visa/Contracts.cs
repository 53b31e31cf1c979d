// Stand-in for the IVI VISA.NET session, raw I/O, event and exception contracts (Ivi.Visa.dll):
// only the members this repo's VISA implementation provides or calls.
using System;

namespace Ivi.Visa
{
    public delegate void VisaAsyncCallback(IVisaAsyncResult result);

    public interface IVisaAsyncResult : IAsyncResult
    {
        byte[] Buffer { get; }
        long Count { get; }
        long Index { get; }
        bool IsAborted { get; }
    }

    public interface IVisaSession : IDisposable
    {
        void DisableEvent(EventType eventType);
        void DiscardEvents(EventType eventType);
        void EnableEvent(EventType eventType);
        int EventQueueCapacity { get; set; }
        string HardwareInterfaceName { get; }
        short HardwareInterfaceNumber { get; }
        HardwareInterfaceType HardwareInterfaceType { get; }
        void LockResource();
        void LockResource(int timeoutMilliseconds);
        void LockResource(TimeSpan timeout);
        string LockResource(int timeoutMilliseconds, string sharedKey);
        string LockResource(TimeSpan timeout, string sharedKey);
        string ResourceClass { get; }
        Version ResourceImplementationVersion { get; }
        ResourceLockState ResourceLockState { get; }
        short ResourceManufacturerId { get; }
        string ResourceManufacturerName { get; }
        string ResourceName { get; }
        Version ResourceSpecificationVersion { get; }
        bool SynchronizeCallbacks { get; set; }
        int TimeoutMilliseconds { get; set; }
        void UnlockResource();
        VisaEventArgs WaitOnEvent(EventType eventType);
        VisaEventArgs WaitOnEvent(EventType eventType, out EventQueueStatus status);
        VisaEventArgs WaitOnEvent(EventType eventType, int timeoutMilliseconds);
        VisaEventArgs WaitOnEvent(EventType eventType, TimeSpan timeout);
        VisaEventArgs WaitOnEvent(EventType eventType, int timeoutMilliseconds, out EventQueueStatus status);
        VisaEventArgs WaitOnEvent(EventType eventType, TimeSpan timeout, out EventQueueStatus status);
    }

    public interface INativeVisaSession : IVisaSession
    {
        int Handle { get; }
        void DisableEvent(int eventType);
        void DiscardEvents(int eventType);
        void EnableEvent(int eventType);
        byte GetAttributeByte(int attribute);
        byte GetAttributeByte(NativeVisaAttribute attribute);
        short GetAttributeInt16(int attribute);
        short GetAttributeInt16(NativeVisaAttribute attribute);
        int GetAttributeInt32(int attribute);
        int GetAttributeInt32(NativeVisaAttribute attribute);
        long GetAttributeInt64(int attribute);
        long GetAttributeInt64(NativeVisaAttribute attribute);
        bool GetAttributeBoolean(int attribute);
        bool GetAttributeBoolean(NativeVisaAttribute attribute);
        string GetAttributeString(int attribute);
        string GetAttributeString(NativeVisaAttribute attribute);
        void SetAttributeByte(int attribute, byte value);
        void SetAttributeByte(NativeVisaAttribute attribute, byte value);
        void SetAttributeInt16(int attribute, short value);
        void SetAttributeInt16(NativeVisaAttribute attribute, short value);
        void SetAttributeInt32(int attribute, int value);
        void SetAttributeInt32(NativeVisaAttribute attribute, int value);
        void SetAttributeInt64(int attribute, long value);
        void SetAttributeInt64(NativeVisaAttribute attribute, long value);
        void SetAttributeBoolean(int attribute, bool value);
        void SetAttributeBoolean(NativeVisaAttribute attribute, bool value);
        void SetAttributeString(int attribute, string value);
        void SetAttributeString(NativeVisaAttribute attribute, string value);
        INativeVisaEventArgs WaitOnEvent(int eventType);
        INativeVisaEventArgs WaitOnEvent(int eventType, out EventQueueStatus status);
        INativeVisaEventArgs WaitOnEvent(int eventType, int timeoutMilliseconds);
        INativeVisaEventArgs WaitOnEvent(int eventType, TimeSpan timeout);
        INativeVisaEventArgs WaitOnEvent(int eventType, int timeoutMilliseconds, out EventQueueStatus status);
        INativeVisaEventArgs WaitOnEvent(int eventType, TimeSpan timeout, out EventQueueStatus status);
    }

    public interface INativeVisaEventArgs : IDisposable
    {
        VisaEventArgs EventArgs { get; }
        byte GetAttributeByte(int attribute);
        byte GetAttributeByte(NativeVisaAttribute attribute);
        short GetAttributeInt16(int attribute);
        short GetAttributeInt16(NativeVisaAttribute attribute);
        int GetAttributeInt32(int attribute);
        int GetAttributeInt32(NativeVisaAttribute attribute);
        long GetAttributeInt64(int attribute);
        long GetAttributeInt64(NativeVisaAttribute attribute);
        bool GetAttributeBoolean(int attribute);
        bool GetAttributeBoolean(NativeVisaAttribute attribute);
        string GetAttributeString(int attribute);
        string GetAttributeString(NativeVisaAttribute attribute);
    }

    public interface IMessageBasedRawIO
    {
        void AbortAsyncOperation(IVisaAsyncResult result);
        IVisaAsyncResult BeginRead(int count);
        IVisaAsyncResult BeginRead(int count, object state);
        IVisaAsyncResult BeginRead(int count, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginRead(byte[] buffer);
        IVisaAsyncResult BeginRead(byte[] buffer, object state);
        IVisaAsyncResult BeginRead(byte[] buffer, long index, long count);
        IVisaAsyncResult BeginRead(byte[] buffer, long index, long count, object state);
        IVisaAsyncResult BeginRead(byte[] buffer, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginRead(byte[] buffer, long index, long count, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginWrite(string buffer);
        IVisaAsyncResult BeginWrite(string buffer, object state);
        IVisaAsyncResult BeginWrite(string buffer, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginWrite(byte[] buffer);
        IVisaAsyncResult BeginWrite(byte[] buffer, object state);
        IVisaAsyncResult BeginWrite(byte[] buffer, long index, long count);
        IVisaAsyncResult BeginWrite(byte[] buffer, long index, long count, object state);
        IVisaAsyncResult BeginWrite(byte[] buffer, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginWrite(byte[] buffer, long index, long count, VisaAsyncCallback callback, object state);
        long EndRead(IVisaAsyncResult result);
        string EndReadString(IVisaAsyncResult result);
        long EndWrite(IVisaAsyncResult result);
        byte[] Read();
        byte[] Read(long count);
        byte[] Read(long count, out ReadStatus readStatus);
        void Read(byte[] buffer, long index, long count, out long actualCount, out ReadStatus readStatus);
        unsafe void Read(byte* buffer, long index, long count, out long actualCount, out ReadStatus readStatus);
        string ReadString();
        string ReadString(long count);
        string ReadString(long count, out ReadStatus readStatus);
        void Write(byte[] buffer);
        void Write(byte[] buffer, long index, long count);
        unsafe void Write(byte* buffer, long index, long count);
        void Write(string buffer);
        void Write(string buffer, long index, long count);
    }

    public interface IMessageBasedSession : IVisaSession, IMessageBasedRawIO
    {
        event EventHandler<VisaEventArgs> ServiceRequest;
        IOProtocol IOProtocol { get; set; }
        bool SendEndEnabled { get; set; }
        byte TerminationCharacter { get; set; }
        bool TerminationCharacterEnabled { get; set; }
        void AssertTrigger();
        void Clear();
        StatusByteFlags ReadStatusByte();
        FormattedIO.IMessageBasedFormattedIO FormattedIO { get; }
        IMessageBasedRawIO RawIO { get; }
    }

    public class VisaEventArgs : EventArgs
    {
        public VisaEventArgs(EventType eventType) { EventType = eventType; }
        public EventType EventType { get; private set; }
    }

    public class GpibControllerInChargeEventArgs : VisaEventArgs
    {
        public GpibControllerInChargeEventArgs(bool isControllerInCharge) : base(EventType.GpibControllerInCharge) { IsControllerInCharge = isControllerInCharge; }
        public bool IsControllerInCharge { get; private set; }
    }

    public class PxiInterruptEventArgs : VisaEventArgs
    {
        public PxiInterruptEventArgs(int sequence, int data) : base(EventType.PxiInterrupt) { Sequence = sequence; Data = data; }
        public int Sequence { get; private set; }
        public int Data { get; private set; }
    }

    public class UsbInterruptEventArgs : VisaEventArgs
    {
        public UsbInterruptEventArgs(int status, byte[] data) : base(EventType.UsbInterrupt) { Status = status; Data = data; }
        public int Status { get; private set; }
        public byte[] Data { get; private set; }
    }

    public class VxiInterruptEventArgs : VisaEventArgs
    {
        public VxiInterruptEventArgs(int statusId) : base(EventType.VxiVmeInterrupt) { StatusId = statusId; }
        public int StatusId { get; private set; }
    }

    public class VxiSignalProcessorEventArgs : VisaEventArgs
    {
        public VxiSignalProcessorEventArgs(int statusId) : base(EventType.VxiSignalProcessor) { StatusId = statusId; }
        public int StatusId { get; private set; }
    }

    public class VxiTriggerEventArgs : VisaEventArgs
    {
        public VxiTriggerEventArgs(TriggerLine triggerLine) : base(EventType.Trigger) { TriggerLine = triggerLine; }
        public TriggerLine TriggerLine { get; private set; }
    }

    // A failure status returned by native VISA; ErrorCode is the VISA status code (e.g. VI_ERROR_RSRC_NFOUND).
    public class NativeVisaException : Exception
    {
        /// <summary>
        /// This stub derives straight from Exception; in Ivi.Visa it derives from VisaException, so
        /// a handler that catches VisaException does not catch this stub's error.
        /// </summary>
        public NativeVisaException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public int ErrorCode { get; private set; }
    }

    // The parts of a resource name as native VISA's viParseRsrcEx returns them.
    public class ParseResult
    {
        public ParseResult(HardwareInterfaceType interfaceType, short interfaceNumber, string resourceClass, string expandedUnaliasedName)
        {
            InterfaceType = interfaceType; InterfaceNumber = interfaceNumber; ResourceClass = resourceClass; ExpandedUnaliasedName = expandedUnaliasedName;
        }
        public HardwareInterfaceType InterfaceType { get; private set; }
        public short InterfaceNumber { get; private set; }
        public string ResourceClass { get; private set; }
        public string ExpandedUnaliasedName { get; private set; }
    }
}
