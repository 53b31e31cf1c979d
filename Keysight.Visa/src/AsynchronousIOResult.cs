/*
 * Tracks one asynchronous VISA read or write. It holds the caller's buffer, the buffer's pinned
 * GCHandle, the start index, the callback and the state object, and it records the status and
 * transferred count when Complete is called. A completion flag guarded by a lock, together with a
 * ManualResetEvent created on demand, lets a waiter block on AsyncWaitHandle whether it asks for
 * the handle before or after completion. If a SynchronizationContext was captured at construction,
 * the callback runs through that context; otherwise it runs on the thread that calls Complete.
 * CastToType turns an IVisaAsyncResult handed back by a caller into this type.
 */
namespace Keysight.Visa
{
    using Ivi.Visa;
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.ComponentModel;

    internal sealed class AsynchronousIOResult : IVisaAsyncResult, IAsyncResult, IDisposable
    {
        /// <summary>
        /// Only AsyncWaitHandle creates this event, and only when it is first asked for. Complete
        /// reads the field under the lock and signals the event only if one exists by then.
        /// </summary>
        private ManualResetEvent _waitHandle;

        /// <summary>
        /// Throws ArgumentNullException for null. Any other IVisaAsyncResult implementation fails
        /// the cast and causes an ArgumentException that wraps the cast exception.
        /// </summary>
        internal static AsynchronousIOResult CastToType(IVisaAsyncResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }
            try
            {
                return (AsynchronousIOResult) result;
            }
            catch (InvalidCastException exception)
            {
                throw new ArgumentException("The result passed in was not created by a Keysight VISA.NET asynchronous IO operation.", "result", exception);
            }
        }

        internal AsynchronousIOResult(byte[] buffer, GCHandle pinnedBufferHandle, long index, VisaAsyncCallback callback, object state, bool synchronizeCallback)
        {
            this.Buffer = buffer;
            this.PinnedBufferHandle = pinnedBufferHandle;
            this.Callback = callback;
            this.AsyncState = state;
            this.IsCompleted = false;
            this.IsAborted = false;
            this.Index = index;
            this.CompletionSyncLock = new object();
            // When synchronizeCallback is true, AsyncOperationManager captures the current
            // SynchronizationContext so that Complete can marshal the callback back to it. A null
            // value means the callback is invoked directly.
            this.CallbackContext = synchronizeCallback ? AsyncOperationManager.CreateOperation(this) : null;
        }

        internal void Complete(int status, long count)
        {
            ManualResetEvent event2 = null;
            // The event reference is read under the same lock that AsyncWaitHandle uses. A handle
            // created concurrently therefore either starts signalled because IsCompleted is
            // already true, or is seen here and set.
            lock (this.CompletionSyncLock)
            {
                this.Status = status;
                this.Count = count;
                this.IsCompleted = true;
                // IsAborted is true only for this one status code; any other status, success or
                // error, leaves it false.
                this.IsAborted = status == -1073807312;
                event2 = this._waitHandle;
            }
            // The event is set after the lock is released. The captured reference is enough
            // because the field is assigned only once, while it is still null.
            if (event2 != null)
            {
                event2.Set();
            }
            if (this.Callback != null)
            {
                // Any exception from the callback is caught and discarded, so Complete returns
                // normally with Status, Count and IsCompleted already recorded.
                try
                {
                    if (this.CallbackContext != null)
                    {
                        try
                        {
                            // Send blocks until the callback has run on the captured context.
                            // OperationCompleted in the finally block ends the AsyncOperation even
                            // if the callback throws.
                            this.CallbackContext.SynchronizationContext.Send(delegate (object state) {
                                this.Callback(this);
                            }, null);
                        }
                        finally
                        {
                            this.CallbackContext.OperationCompleted();
                        }
                    }
                    else
                    {
                        this.Callback(this);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Closes the wait handle only if AsyncWaitHandle created one.
        /// </summary>
        public void Dispose()
        {
            if (this._waitHandle != null)
            {
                this._waitHandle.Close();
            }
        }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                // The event starts signalled when IsCompleted is already true, so a waiter that
                // arrives after Complete does not block.
                lock (this.CompletionSyncLock)
                {
                    if (this._waitHandle == null)
                    {
                        this._waitHandle = new ManualResetEvent(this.IsCompleted);
                    }
                }
                return this._waitHandle;
            }
        }

        /// <summary>
        /// True only when Status equals this specific status code. Before Complete runs, Status is
        /// 0, so this property is false.
        /// </summary>
        public bool CompletedSynchronously =>
            (this.Status == 0x3fff009bL);

        internal VisaAsyncCallback Callback { get; private set; }

        private object CompletionSyncLock { get; set; }

        public bool IsCompleted { get; private set; }

        internal int JobId { get; set; }

        internal int Status { get; private set; }

        internal GCHandle PinnedBufferHandle { get; private set; }

        public byte[] Buffer { get; private set; }

        public long Count { get; private set; }

        public long Index { get; private set; }

        public bool IsAborted { get; private set; }

        private AsyncOperation CallbackContext { get; set; }
    }
}
