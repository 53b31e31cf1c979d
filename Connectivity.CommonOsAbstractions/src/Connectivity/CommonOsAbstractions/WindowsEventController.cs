/*
 * Wraps a named Windows event behind a raw handle obtained through native calls. OpenEvent must
 * succeed before ResetEvent, SetEvent or CloseEvent do anything. Each of those returns false when
 * the handle is invalid or an exception occurs. Dispose, or the finalizer, closes the handle once.
 */
using System;
using ConnectionExpert.Native;

namespace Connectivity.CommonOsAbstractions
{
    internal class WindowsEventController : IEventController, IDisposable
    {
        /// <summary>
        /// Minus one marks that no handle is held. HandleValid rejects both this value and zero.
        /// </summary>
        private IntPtr _handle = new IntPtr(-1);
        private string _eventName = string.Empty;

        public WindowsEventController(string eventName)
        {
            _eventName = eventName;
        }

        /// <summary>
        /// Creating an event is not supported; only existing events can be opened.
        /// </summary>
        public bool CreateEvent(EventResetAction action, bool bInitialState)
        {
            throw new NotSupportedException();
        }

        public bool OpenEvent(EventAccessPriviledge accessPriviledge, bool bInheritHandle)
        {
            bool retVal = false;

            try
            {
                IntPtr newHandle = new IntPtr(-1);

                // ALL_ACCESS requests the full access mask; any other choice requests the narrower
                // mask below.
                int desiredAccess = 0;

                if (accessPriviledge.Equals(EventAccessPriviledge.ALL_ACCESS))
                {
                    desiredAccess = 2031619;
                }
                else
                {
                    desiredAccess = 2;
                }

                newHandle = GlobalObjectsNative.OpenEvent((uint)desiredAccess, bInheritHandle, _eventName);

                // The stored handle changes only on success, so a failed open keeps any handle
                // already held.
                if (HandleValid(newHandle))
                {
                    if (HandleValid(_handle))
                    {
                        GlobalObjectsNative.CloseHandle(_handle);
                    }
                    _handle = newHandle;

                    retVal = true;
                };
            }
            catch (Exception)
            {
            }

            return retVal;
        }

        public bool ResetEvent()
        {
            bool retVal = false;

            try
            {
                if (HandleValid(_handle))
                {
                    retVal = GlobalObjectsNative.ResetEvent(_handle);
                }
            }
            catch (Exception)
            {
            }

            return retVal;
        }

        public bool SetEvent()
        {
            bool retVal = false;

            try
            {
                if (HandleValid(_handle))
                {
                    retVal = GlobalObjectsNative.SetEvent(_handle);
                }
            }
            catch (Exception)
            {
            }

            return retVal;
        }

        public bool CloseEvent()
        {
            bool retVal = false;

            try
            {
                if (HandleValid(_handle))
                {
                    retVal = GlobalObjectsNative.CloseHandle(_handle);
                    _handle = new IntPtr(-1);
                }
            }
            catch (Exception)
            {
            }

            return retVal;
        }

        #region IDisposable implementation
        bool disposedValue = false;

        ~WindowsEventController()
        {
            Dispose(false);
        }

        /// <summary>
        /// Runs from Dispose or from the finalizer. Both paths close the unmanaged handle and mark
        /// the object disposed, so a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (HandleValid(_handle))
                {
                    GlobalObjectsNative.CloseHandle(_handle);
                    _handle = new IntPtr(-1);
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }
        #endregion

        private bool HandleValid(IntPtr handle)
        {
            return handle != IntPtr.Zero && handle != new IntPtr(-1);
        }
    }
}
