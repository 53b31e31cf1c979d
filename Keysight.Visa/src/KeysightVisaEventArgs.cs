/*
 * Carries one native VISA event to callers by pairing the Ivi.Visa event data with the uint
 * context handle the native layer gave that event, and lets callers read typed attributes of that
 * context through NativeWrapper. Each typed getter has an enum overload that casts
 * NativeVisaAttribute to int and forwards to the int overload. Only the int overload checks
 * disposal and touches the handle. Dispose closes the context handle once, under a lock. After
 * that every attribute read throws ObjectDisposedException, while EventArgs and EventContextHandle
 * can still be read.
 */
using System;
using System.Runtime.InteropServices;

using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// Describes the Keysight specific VISA event.
    /// </summary>
    public class KeysightVisaEventArgs : INativeVisaEventArgs
    {
        #region Internal Methods

        /// <summary>
        /// Event data supplied by the creator. It is returned unchanged through EventArgs, and
        /// Dispose leaves it alone.
        /// </summary>
        private VisaEventArgs _eventArgs;

        /// <summary>
        /// Takes ownership of eventContextHandle, because Dispose passes it to NativeWrapper.Close.
        /// Whoever builds this object should therefore not close that handle separately. The sync
        /// object is created here so it exists before any Dispose call locks on it.
        /// </summary>
        public KeysightVisaEventArgs(VisaEventArgs eventArgs, uint eventContextHandle)
        {
            _eventArgs = eventArgs;
            EventContextHandle = eventContextHandle;
            IsDisposed = false;
            IsDisposedSyncRoot = new object();
        }

        #endregion Internal Methods


        #region IDisposable

        /// <summary>
        /// Releases the unmanaged resources allocated by the System.Runtime.InteropServices.HandleRef 
        /// used by the System.Runtime.InteropServices.SafeHandle class and optionally releases 
        /// the managed resources.
        /// </summary>
        public void Dispose()
        {
            // Both public disposal and any derived override share Dispose(bool). Suppressing
            // finalization afterwards matters only to a derived type that adds a finalizer, since
            // this class declares none.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources allocated by the System.Runtime.InteropServices.HandleRef 
        /// used by the System.Runtime.InteropServices.SafeHandle class and optionally releases 
        /// the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// If disposing equals true, the method was invoked directly or indirectly and managed resources 
        /// can be disposed. If disposing equals false, the method was invoked by the runtime from inside 
        /// the finalizer, do not reference other objects, as these objects might have been finalized already.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // The lock makes the check-then-close sequence atomic. If two threads dispose at once,
            // the handle is closed once, and the second thread sees IsDisposed true and returns.
            lock (IsDisposedSyncRoot)
            {
                if (IsDisposed)
                {
                    // already disposed
                    return;
                }

                if (disposing)
                {
                    // managed objects
                    // nothing to do
                }

                // unmanaged resources
                NativeWrapper.Close(EventContextHandle);

                // The flag is set only after Close returns. If Close throws, the flag stays false,
                // the exception leaves the lock, and a later Dispose tries the close again.
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Ensures the session is not disposed when invoked by methods and properties.
        /// </summary>
        internal void CheckDisposed()
        {
            // Called at the start of every int-keyed attribute getter. A disposed instance fails
            // with ObjectDisposedException carrying the runtime type name, so a derived class
            // reports its own name.
            if (IsDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the object was already disposed.
        /// </summary>
        private bool IsDisposed { get; set; }

        /// <summary>
        /// Gets a synchronization object for thread safety in the Dispose(bool) method.
        /// </summary>
        private object IsDisposedSyncRoot { get; set; }

        #endregion IDisposable

        /// <summary>
        /// Gets the unique identifier foreach event type that you handle.
        /// </summary>
        public uint EventContextHandle
        {
            // Assigned once in the constructor and never cleared. After Dispose it still returns
            // the same number, even though that context has been closed.
            get; private set;
        }

        /// <summary>
        /// Gets the Ivi.Visa.VisaEventArgs object containing the event data.
        /// </summary>
        public VisaEventArgs EventArgs
        {
            get
            {
                // Returned exactly as the constructor received it, so it is null if null was
                // passed in.
                return _eventArgs;
            }
        }

        /// <summary>
        /// Returns the value of the attribute for the event callback context.
        /// </summary>
        /// <param name="attribute">Specifies the attribute for which the state is requested.</param>
        /// <returns>Returns the state of the attribute for the event callback context.</returns>
        public byte GetAttributeByte(NativeVisaAttribute attribute)
        {
            // The enum overloads do no checking of their own. The cast value goes to the int
            // overload, which does the disposal check, and the same pairing repeats for Int16,
            // Int32, Int64, Boolean and string.
            return GetAttributeByte((int)attribute);
        }

        /// <summary>
        /// Returns the value of the attribute for the event callback context.
        /// </summary>
        /// <param name="attribute">Specifies the attribute for which the state is requested.</param>
        /// <returns>Returns the state of the attribute for the event callback context.</returns>
        public byte GetAttributeByte(int attribute)
        {
            CheckDisposed();
            // Reads from the event's context handle, not from a session handle, so the value
            // belongs to this event's callback context. Raw int keys let callers read attributes
            // that NativeVisaAttribute does not name.
            return NativeWrapper.GetAttributeByte(EventContextHandle, attribute);
        }

        /// <summary>
        /// Returns the value of the attribute for the event callback context.
        /// </summary>
        /// <param name="attribute">Specifies the attribute for which the state is requested.</param>
        /// <returns>Returns the state of the attribute for the event callback context.</returns>
        public Int16 GetAttributeInt16(NativeVisaAttribute attribute)
        {
            return GetAttributeInt16((int)attribute);
        }

        /// <summary>
        /// Returns the value of the attribute for the event callback context.
        /// </summary>
        /// <param name="attribute">Specifies the attribute for which the state is requested.</param>
        /// <returns>Returns the state of the attribute for the event callback context.</returns>
        public Int16 GetAttributeInt16(int attribute)
        {
            CheckDisposed();
            // Same path as the byte getter. The disposal check runs first, so a disposed object
            // never reaches the native call.
            return NativeWrapper.GetAttributeInt16(EventContextHandle, attribute);
        }

        /// <summary>
        /// Returns the value of the attribute for the event callback context.
        /// </summary>
        /// <param name="attribute">Specifies the attribute for which the state is requested.</param>
        /// <returns>Returns the state of the attribute for the event callback context.</returns>
        public Int32 GetAttributeInt32(NativeVisaAttribute attribute)
        {
            return GetAttributeInt32((int)attribute);
        }

        /// <summary>
        /// Returns the value of the attribute for the event callback context.
        /// </summary>
        /// <param name="attribute">Specifies the attribute for which the state is requested.</param>
        /// <returns>Returns the state of the attribute for the event callback context.</returns>
        public Int32 GetAttributeInt32(int attribute)
        {
            CheckDisposed();
            return NativeWrapper.GetAttributeInt32(EventContextHandle, attribute);
        }
      
        /// <summary>
        /// Returns the value of the attribute for the event callback context.
        /// </summary>
        /// <param name="attribute">Specifies the attribute for which the state is requested.</param>
        /// <returns>Returns the state of the attribute for the event callback context.</returns>
        public Int64 GetAttributeInt64(NativeVisaAttribute attribute)
        {
            return GetAttributeInt64((Int32)attribute);
        }

        /// <summary>
        /// Returns the value of the attribute for the event callback context.
        /// </summary>
        /// <param name="attribute">Specifies the attribute for which the state is requested.</param>
        /// <returns>Returns the state of the attribute for the event callback context.</returns>
        public Int64 GetAttributeInt64(int attribute)
        {
            CheckDisposed();
            // The int64 value is read in one native call on the context handle. Nothing is
            // converted or cached in this class.
            return NativeWrapper.GetAttributeInt64(EventContextHandle, attribute);
        }
      
        /// <summary>
        /// Returns the value of the attribute for the event callback context.
        /// </summary>
        /// <param name="attribute">Specifies the attribute for which the state is requested.</param>
        /// <returns>Returns the state of the attribute for the event callback context.</returns>
        public Boolean GetAttributeBoolean(NativeVisaAttribute attribute)
        {
            return GetAttributeBoolean((int)attribute);
        }

        /// <summary>
        /// Returns the value of the attribute for the event callback context.
        /// </summary>
        /// <param name="attribute">Specifies the attribute for which the state is requested.</param>
        /// <returns>Returns the state of the attribute for the event callback context.</returns>
        public Boolean GetAttributeBoolean(int attribute)
        {
            CheckDisposed();
            return NativeWrapper.GetAttributeBoolean(EventContextHandle, attribute);
        }
      
        /// <summary>
        /// Returns the value of the attribute for the event callback context.
        /// </summary>
        /// <param name="attribute">Specifies the attribute for which the state is requested.</param>
        /// <returns>Returns the state of the attribute for the event callback context.</returns>
        public string GetAttributeString(NativeVisaAttribute attribute)
        {
            return GetAttributeString((int)attribute);
        }

        /// <summary>
        /// Returns the value of the attribute for the event callback context.
        /// </summary>
        /// <param name="attribute">Specifies the attribute for which the state is requested.</param>
        /// <returns>Returns the state of the attribute for the event callback context.</returns>
        public string GetAttributeString(int attribute)
        {
            CheckDisposed();
            // Strings come back from NativeWrapper as managed strings. Like the other getters,
            // nothing is stored, so each call queries the context again.
            return NativeWrapper.GetAttributeString(EventContextHandle, attribute);
        }
    }
}
