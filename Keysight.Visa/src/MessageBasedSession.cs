using System;

using Ivi.Visa;

using Ivi.Visa.FormattedIO;

namespace Keysight.Visa
{
    /// <summary>
    /// VisaMessageBasedSession is the base class from which all Message based interfaces will derive.
    /// </summary>
    public abstract class MessageBasedSession :
        VisaSession,
        IMessageBasedSession
    {

        private MessageBasedFormattedIO _messageBasedFormattedIO;

        private MessageBasedRawIO _messageBasedRawIO;
        /// <summary> Constructor for a opened Message Based Session Handle </summary>
        /// <remarks> This function would normally be called from a derived class that has opened a vi session handle.</remarks>
        /// <param name="sessionType">The KeysightVisaSessionType of the instrument.</param>
        /// <param name="resourceName">The resource string for the instrument.</param>
        /// <param name="accessModes">This indicates how the instrument will be access.</param>
        /// <param name="timeoutMilliseconds">The timeout for opening the instrument session.</param>
        protected MessageBasedSession(SessionType sessionType, String resourceName, AccessModes accessModes, int timeoutMilliseconds)
            :
            base(sessionType, resourceName, accessModes, timeoutMilliseconds)
        {

            // Need to create the base classes for the IMessageBasedFormattedIO

            _messageBasedFormattedIO = new MessageBasedFormattedIO(this);

            _messageBasedRawIO = new MessageBasedRawIO(this);

        }

        /// <summary> Constructor for a opened Message Based Session Handle </summary>
        /// <remarks> This function would normally be called from a derived class that has opened a vi session handle.</remarks>
        /// <param name="sessionType">The KeysightVisaSessionType of the instrument.</param>
        /// <param name="resourceName">The resource string for the instrument.</param>
        /// <param name="accessModes">This indicates how the instrument will be access.</param>
        /// <param name="timeout">The timeout for opening the instrument session.</param>
        protected MessageBasedSession(SessionType sessionType, String resourceName, AccessModes accessModes, TimeSpan timeout)
            :
            this(sessionType, resourceName, accessModes, VisaUtility.ConvertTimeSpanTimeoutToInt32(timeout))
        {


        }

        /// <summary>
        /// Clears the event lists after doing the event housekeeping to be ready for a dispose.
        /// </summary>
        internal override void ClearEventsForDispose()
        {
            if (_messageBasedRawIO != null)
            {
                _messageBasedRawIO.Close();
            }

            base.ClearEventsForDispose();
        }

        /// <summary> This event occurs when a VISA resource generates a Service Request event</summary>
        public event EventHandler<VisaEventArgs> ServiceRequest
        {
            add
            {
                AddEventListener(
                    Ivi.Visa.EventType.ServiceRequest,

                    new VisaEventListener(value));

            }
            remove
            {
                RemoveEventListener(
                    Ivi.Visa.EventType.ServiceRequest,

                    new VisaEventListener(value));

            }
        }

        #region attributes

        #region MessageBased Attributes
        /// <summary> Gets and sets the IO protocol used by this resource </summary>
        /// <remarks> The range is defined by <see cref="IOProtocol" /> enumerator.
        /// This attribute is used to specify the IO protocol used in VXI TL1/IVI-VISA Servant Classes.
        /// Set this attribute to Normal to use the optimal HP-IB protocol for devices using a
        /// Hewlett-Packard command set (such as the SCPI commands) that support Word Serial Read and
        /// Write operations.  Set this attribute to either 488.2 or Normal488 to use 488.2 protocol for devices
        /// that support the IEEE-488.2 standard for Word Serial Read and Write operations.</remarks>
        public IOProtocol IOProtocol
        {
            get
            {
                CheckDisposed();
                return NativeWrapper.GetIOProtocol(InternalHandle);
            }
            set
            {
                CheckDisposed();
                NativeWrapper.SetIOProtocol(InternalHandle, value);
            }
        }

        public Boolean SendEndEnabled
        {
            get
            {
                return _native.GetAttributeBoolean(KeysightAttributeBoolean.SendEndEnabled);
            }
            set
            {
                _native.SetAttributeBoolean(KeysightAttributeBoolean.SendEndEnabled, value);
            }
        }

        public Byte TerminationCharacter
        {
            get
            {
                return _native.GetAttributeByte(KeysightAttributeByte.TerminationCharacter);
            }
            set
            {
                _native.SetAttributeByte(KeysightAttributeByte.TerminationCharacter, value);
            }
        }



        public Boolean TerminationCharacterEnabled
        {
            get
            {
                return _native.GetAttributeBoolean(KeysightAttributeBoolean.TerminationCharacterEnabled);
            }
            set
            {
                _native.SetAttributeBoolean(KeysightAttributeBoolean.TerminationCharacterEnabled, value);
            }
        }
        #endregion

        #endregion

        #region MessageBased Common commands

        public void AssertTrigger()
        {
            CheckDisposed();
            NativeWrapper.AssertTrigger(InternalHandle, (ushort)0);
        }

        public void Clear()
        {
            CheckDisposed();
            NativeWrapper.Clear(InternalHandle);

            // Note: According to the VISA 7.1.7 specs this should clear the local buffers
            // of the sesison.

            FormattedIO.DiscardBuffers();
        }


        public StatusByteFlags ReadStatusByte()
        {
            CheckDisposed();
            return NativeWrapper.ReadSTB(InternalHandle);
        }

        #endregion

        #region IO
        /// <summary> Gets an object that can provide formatted I/O of this IMessageBasedSession </summary>
        public IMessageBasedFormattedIO FormattedIO
        {
            get
            {
                CheckDisposed();
                return _messageBasedFormattedIO;

            }
        }

        /// <summary> Gets an object that can provide raw I/O of this IMessageBasedSession </summary>
        public IMessageBasedRawIO RawIO
        {
            get
            {
                CheckDisposed();
                return _messageBasedRawIO;
            }
        }
        #endregion

        #region IMessageBasedSession explicit interface implementations

        void IMessageBasedRawIO.AbortAsyncOperation(IVisaAsyncResult result)
        {
            RawIO.AbortAsyncOperation(result);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(int count)
        {
            return RawIO.BeginRead(count);
        }
        IVisaAsyncResult IMessageBasedRawIO.BeginRead(int count, object state)
        {
            return RawIO.BeginRead(count, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(int count, VisaAsyncCallback callback, object state)
        {
            return RawIO.BeginRead(count, callback, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(Byte[] buffer)
        {
            return RawIO.BeginRead(buffer);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(Byte[] buffer, object state)
        {
            return RawIO.BeginRead(buffer, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(Byte[] buffer, Int64 index, Int64 count)
        {
            return RawIO.BeginRead(buffer, index, count);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(Byte[] buffer, Int64 index, Int64 count, object state)
        {
            return RawIO.BeginRead(buffer, index, count, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(Byte[] buffer, VisaAsyncCallback callback, object state)
        {
            return RawIO.BeginRead(buffer, callback, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(Byte[] buffer, Int64 index, Int64 count, VisaAsyncCallback callback, object state)
        {
            return RawIO.BeginRead(buffer, index, count, callback, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(String buffer)
        {
            return RawIO.BeginWrite(buffer);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(String buffer, object state)
        {
            return RawIO.BeginWrite(buffer, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(String buffer, VisaAsyncCallback callback, object state)
        {
            return RawIO.BeginWrite(buffer, callback, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(Byte[] buffer)
        {
            return RawIO.BeginWrite(buffer);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(Byte[] buffer, object state)
        {
            return RawIO.BeginWrite(buffer, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(Byte[] buffer, Int64 index, Int64 count)
        {
            return RawIO.BeginWrite(buffer, index, count);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(Byte[] buffer, Int64 index, Int64 count, object state)
        {
            return RawIO.BeginWrite(buffer, index, count, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(Byte[] buffer, VisaAsyncCallback callback, object state)
        {
            return RawIO.BeginWrite(buffer, callback, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(Byte[] buffer, Int64 index, Int64 count, VisaAsyncCallback callback, object state)
        {
            return RawIO.BeginWrite(buffer, index, count, callback, state);
        }

        Int64 IMessageBasedRawIO.EndRead(IVisaAsyncResult result)
        {
            return RawIO.EndRead(result);
        }

        String IMessageBasedRawIO.EndReadString(IVisaAsyncResult result)
        {
            return RawIO.EndReadString(result);
        }

        Int64 IMessageBasedRawIO.EndWrite(IVisaAsyncResult result)
        {
            return RawIO.EndWrite(result);
        }

        Byte[] IMessageBasedRawIO.Read()
        {
            return RawIO.Read();
        }

        Byte[] IMessageBasedRawIO.Read(Int64 count)
        {
            return RawIO.Read(count);
        }

        Byte[] IMessageBasedRawIO.Read(Int64 count, out ReadStatus readStatus)
        {
            return RawIO.Read(count, out readStatus);
        }

        void IMessageBasedRawIO.Read(Byte[] buffer, Int64 index, Int64 count, out Int64 actualCount, out ReadStatus readStatus)
        {
            RawIO.Read(buffer, index, count, out actualCount, out readStatus);
        }

        unsafe void IMessageBasedRawIO.Read(Byte* buffer, Int64 index, Int64 count, out Int64 actualCount, out ReadStatus readStatus)
        {
            RawIO.Read(buffer, index, count, out actualCount, out readStatus);
        }

        String IMessageBasedRawIO.ReadString()
        {
            return RawIO.ReadString();
        }

        String IMessageBasedRawIO.ReadString(Int64 count)
        {
            return RawIO.ReadString(count);
        }

        String IMessageBasedRawIO.ReadString(Int64 count, out ReadStatus readStatus)
        {
            return RawIO.ReadString(count, out readStatus);
        }

        void IMessageBasedRawIO.Write(Byte[] buffer)
        {
            RawIO.Write(buffer);
        }

        void IMessageBasedRawIO.Write(Byte[] buffer, Int64 index, Int64 count)
        {
            RawIO.Write(buffer, index, count);
        }

        unsafe void IMessageBasedRawIO.Write(Byte* pBuffer, Int64 index, Int64 count)
        {
            RawIO.Write(pBuffer, index, count);
        }

        void IMessageBasedRawIO.Write(String buffer)
        {
            RawIO.Write(buffer);
        }

        void IMessageBasedRawIO.Write(String buffer, Int64 index, Int64 count)
        {
            RawIO.Write(buffer, index, count);
        }
        #endregion
    }
}
