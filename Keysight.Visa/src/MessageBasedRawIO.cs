/*
 * Provides raw byte-level message I/O for a VISA session. The synchronous calls go straight to
 * native VISA through the pointer-based Read and Write. The asynchronous calls pin the caller's
 * buffer and return an AsynchronousIOResult that OnVisaIOEvent completes when the native
 * I/O-completion event fires. Every async overload funnels into the five-argument BeginRead or
 * BeginWrite, which installs the event handler on first use, registers the result and then starts
 * the native job. EndRead and EndWrite wait for completion, free the pin and raise on an error
 * status. _pendingResult, _pendingJobs and the handler state are shared with the event callback
 * and guarded by _lockObject.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using Ivi.Visa;

namespace Keysight.Visa
{
	internal class MessageBasedRawIO : IMessageBasedRawIO, IDisposable
	{
		private VisaSession _session;
		
		/// <summary>
		/// Holds the result whose native async call is still in progress and has no recorded job id
		/// yet. The event callback falls back to it for any job id not found in _pendingJobs.
		/// </summary>
		private AsynchronousIOResult _pendingResult;
		/// <summary>
		/// Results keyed by native job id, added once the async call returns its id and removed
		/// when the matching event completes them.
		/// </summary>
		private Dictionary<int, AsynchronousIOResult> _pendingJobs;
		private NativeWrapper.VisaIOEventAdapter _eventAdapter;
		private bool _enabled;
		/// <summary>
		/// BeginRead and BeginWrite hold this lock across the native call. An event callback on
		/// another thread therefore waits until the job id has been registered.
		/// </summary>
		private object _lockObject = new object();
		
		internal MessageBasedRawIO(VisaSession session)
		{
			_session = session;
			
			_pendingJobs = new Dictionary<int, AsynchronousIOResult>();
			_pendingResult = null;
			
			_enabled = false;
			// The adapter is created here but only installed by InstallHandler on the first
			// asynchronous operation.
			_eventAdapter = new NativeWrapper.VisaIOEventAdapter
				(session.InternalHandle, OnVisaIOEvent);
		}
		
		void IDisposable.Dispose()
		{
			Close();
		}
		
		/// <summary>
		/// Removes the I/O handler and discards the job table under the lock, so a concurrent event
		/// callback cannot see a half-cleared state.
		/// </summary>
		internal void Close()
		{
			lock (_lockObject)
			{
				UninstallHandler();
				_pendingJobs.Clear();
			}
		}
		
		/// <summary>
		/// _enabled keeps installation to a single call no matter how many async operations start.
		/// Both Begin methods call this under the lock.
		/// </summary>
		private void InstallHandler()
		{
			if (!_enabled)
			{
				_eventAdapter.InstallIOHandler();
				_enabled = true;
			}
		}
		
		private void UninstallHandler()
		{
			if (_enabled)
			{
				_eventAdapter.UninstallIOHandler();
				_enabled = false;
			}
		}
		
		/// <summary>
		/// Completes the result for the finished job whose id is read from the native event
		/// context. The id is read before the lock is taken.
		/// </summary>
		private void OnVisaIOEvent(uint context)
		{			
			// lock event firing while we change the list.
			int jobId = NativeWrapper.GetAttributeInt32(context, 
			                                            NativeVisa32.AttributeIoAsyncJobId);
			
			lock (_lockObject)
			{			
				// check that we're still awaiting that result
				AsynchronousIOResult ioResult = null;
				bool inServer = false;

				// Removing the entry ensures a later event with the same id cannot complete the
				// result a second time.
				if (_pendingJobs.ContainsKey(jobId))
				{
					ioResult = _pendingJobs[jobId];
					_pendingJobs.Remove(jobId);
				}
				else
				{
					// must have been informed by a server session
					inServer = true;
					// Takes the in-flight result and clears the field. If nothing is in flight,
					// ioResult stays null and the event is ignored.
					ioResult = _pendingResult;
					_pendingResult = null;
				}
				
				if (ioResult != null)
				{
					int status = NativeWrapper.GetAttributeInt32(context, 
					                                             NativeVisa32.AttributeStatus);
					
					// the NI-VISA server sessions will fill in this status incorrectly,
					// so we need to set the status to complete manually.
					if (inServer && (status == NativeVisa32.StatusSuccess))
					{
						status = NativeVisa32.StatusSuccessSync;
					}
					
					long bytesTransferred;
					// Uses the 64-bit return-count attribute in a 64-bit process and the 32-bit
					// one otherwise.
					if (VisaUtility.Is64BitProcess)
						bytesTransferred = NativeWrapper.GetAttributeInt64
							(context, NativeVisa32.AttributeReturnCount64);
					else
						bytesTransferred = NativeWrapper.GetAttributeInt32
							(context, NativeVisa32.AttributeReturnCount);
					
					ioResult.Complete(status, bytesTransferred);
				}
			}
		}
		
		internal IMessageBasedRawIO RawIO
		{
			get { return this; }
		}
		
		#region IMessageBasedRawIO Members
		
		/// <summary>
		/// Terminates the native job by its id only while the result is incomplete. A finished job
		/// is left alone.
		/// </summary>
		void IMessageBasedRawIO.AbortAsyncOperation(IVisaAsyncResult result)
		{
			_session.CheckDisposed();
			if (result == null) throw new ArgumentNullException("result");
			
			AsynchronousIOResult ioResult = AsynchronousIOResult.CastToType(result);
			if (!ioResult.IsCompleted)
				NativeWrapper.Terminate(_session.InternalHandle, 0, ioResult.JobId);
		}
		
		/// <summary>
		/// The count-only overloads allocate a fresh buffer of that size. EndReadString can later
		/// decode it through ioResult.Buffer.
		/// </summary>
		IVisaAsyncResult IMessageBasedRawIO.BeginRead(int count)
		{
			byte[] buffer = new byte[count];
			return RawIO.BeginRead(buffer, 0, count, null, null);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginRead(int count, object state)
		{
			byte[] buffer = new byte[count];
			return RawIO.BeginRead(buffer, 0, count, null, state);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginRead(int count, VisaAsyncCallback callback, object state)
		{
			byte[] buffer = new byte[count];
			return RawIO.BeginRead(buffer, 0, count, callback, state);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer)
		{
			return RawIO.BeginRead(buffer, 0, buffer.Length, null, null);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, object state)
		{
			return RawIO.BeginRead(buffer, 0, buffer.Length, null, state);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, long index, long count)
		{
			return RawIO.BeginRead(buffer, index, count, null, null);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, long index, long count, object state)
		{
			return RawIO.BeginRead(buffer, index, count, null, state);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, VisaAsyncCallback callback, object state)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");
			return RawIO.BeginRead(buffer, 0, buffer.Length, callback, state);
		}
		
		/// <summary>
		/// The buffer stays pinned after this returns so the native layer can fill it later. The
		/// handle travels inside the result, and EndRead frees it. The native pointer is the pinned
		/// address plus index: with index 16, data lands 16 bytes past the array start.
		/// </summary>
		IVisaAsyncResult IMessageBasedRawIO.BeginRead
			(byte[] buffer, long index, long count, VisaAsyncCallback callback, object state)
		{
			VisaUtility.CheckArrayParameters(buffer, index, count);
			_session.CheckDisposed();
			_session._hasEnabledAnyEvent = true;
			
			GCHandle pinnedHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			IntPtr bufferPointer = new IntPtr(pinnedHandle.AddrOfPinnedObject().ToInt64() + index);
			
			lock (_lockObject)
			{
				InstallHandler();
				
				AsynchronousIOResult ioResult = new AsynchronousIOResult
					(buffer, pinnedHandle, index, callback, state, _session.SynchronizeCallbacks);
				// Published before the native call, so an event arriving before the job id is
				// known still finds this result.
				_pendingResult = ioResult;
				
				uint jobId;
				// When ReadAsync returns false, the job id is recorded in the dictionary and the
				// fallback slot is cleared. Otherwise the result stays in _pendingResult for the
				// callback's fallback path. count is narrowed to int here.
				if (!NativeWrapper.ReadAsync(_session.InternalHandle, bufferPointer, (int)count, out jobId))
				{
					ioResult.JobId = (int)jobId;
					_pendingJobs.Add(ioResult.JobId, ioResult);
					_pendingResult = null;
				}
				return ioResult;
			}
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(string buffer)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");
			// Encoding.ASCII replaces any non-ASCII character with '?'.
			byte[] bytes = Encoding.ASCII.GetBytes(buffer);
			return RawIO.BeginWrite(bytes, 0, bytes.Length, null, null);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(string buffer, object state)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");
			byte[] bytes = Encoding.ASCII.GetBytes(buffer);
			return RawIO.BeginWrite(bytes, 0, bytes.Length, null, state);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(string buffer, VisaAsyncCallback callback, object state)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");
			byte[] bytes = Encoding.ASCII.GetBytes(buffer);
			return RawIO.BeginWrite(bytes, 0, bytes.Length, callback, state);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer)
		{
			return RawIO.BeginWrite(buffer, 0, buffer.Length, null, null);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, object state)
		{
			return RawIO.BeginWrite(buffer, 0, buffer.Length, null, state);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, long index, long count)
		{
			return RawIO.BeginWrite(buffer, index, count, null, null);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, long index, long count, object state)
		{
			return RawIO.BeginWrite(buffer, index, count, null, state);
		}
		
		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, VisaAsyncCallback callback, object state)
		{
			return RawIO.BeginWrite(buffer, 0, buffer.Length, callback, state);
		}
		
		/// <summary>
		/// Mirrors BeginRead, with WriteAsync as the native call.
		/// </summary>
		IVisaAsyncResult IMessageBasedRawIO.BeginWrite
			(byte[] buffer, long index, long count, VisaAsyncCallback callback, object state)
		{
			VisaUtility.CheckArrayParameters(buffer, index, count);
			_session.CheckDisposed();
			_session._hasEnabledAnyEvent = true;
			
			GCHandle pinnedHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			IntPtr bufferPointer = new IntPtr(pinnedHandle.AddrOfPinnedObject().ToInt64() + index);
			
			lock (_lockObject)
			{
				InstallHandler();
				
				AsynchronousIOResult ioResult = new AsynchronousIOResult
					(buffer, pinnedHandle, index, callback, state, _session.SynchronizeCallbacks);
				_pendingResult = ioResult;
				
				uint jobId;
				if (!NativeWrapper.WriteAsync(_session.InternalHandle, bufferPointer, (int)count, out jobId))
				{
					ioResult.JobId = (int)jobId;
					_pendingJobs.Add(ioResult.JobId, ioResult);
					_pendingResult = null;
				}
				return ioResult;
			}
		}
		
		/// <summary>
		/// Blocks on the wait handle until the event callback completes the result. The IsAllocated
		/// check prevents a second End call on the same result from freeing the pin twice. The
		/// status is raised as an error only for results that were not aborted. The returned value
		/// is the byte count reported by the event.
		/// </summary>
		long IMessageBasedRawIO.EndRead(IVisaAsyncResult result)
		{
			_session.CheckDisposed();
			if (result == null) throw new ArgumentNullException("result");
			
			AsynchronousIOResult ioResult = AsynchronousIOResult.CastToType(result);
			if (!((IAsyncResult)result).IsCompleted)
			{
				ioResult.AsyncWaitHandle.WaitOne();
			}
			
			if (ioResult.PinnedBufferHandle.IsAllocated)
			{
				ioResult.PinnedBufferHandle.Free();
			}
			
			if (!ioResult.IsAborted)
			{
				NativeWrapper.CheckNativeVisaStatus(_session.InternalHandle, ioResult.Status);
			}
			return ioResult.Count;
		}
		
		/// <summary>
		/// Decodes Count bytes starting at Index from the result's buffer. A zero count returns an
		/// empty string without touching Buffer.
		/// </summary>
		string IMessageBasedRawIO.EndReadString(IVisaAsyncResult result)
		{
			long count = RawIO.EndRead(result);
			if (count > 0)
			{
				AsynchronousIOResult ioResult = (AsynchronousIOResult)result;
				if (ioResult.Buffer == null)
				{
					throw new InvalidOperationException(Resources.EndStringNotSupportedForPointerBasedReads);
				}
				return Encoding.ASCII.GetString(ioResult.Buffer, (int)ioResult.Index, (int)ioResult.Count);
			}
			return String.Empty;
		}
		
		long IMessageBasedRawIO.EndWrite(IVisaAsyncResult result)
		{
			_session.CheckDisposed();
			if (result == null) throw new ArgumentNullException("result");
			
			AsynchronousIOResult ioResult = AsynchronousIOResult.CastToType(result);
			if (!((IAsyncResult)result).IsCompleted)
			{
				ioResult.AsyncWaitHandle.WaitOne();
			}
			
			if (ioResult.PinnedBufferHandle.IsAllocated)
			{
				ioResult.PinnedBufferHandle.Free();
			}
			
			if (!ioResult.IsAborted)
			{
				NativeWrapper.CheckNativeVisaStatus(_session.InternalHandle, ioResult.Status);
			}
			return ioResult.Count;
		}
		
		byte[] IMessageBasedRawIO.Read()
		{
			// Int32.MaxValue as the limit means the loop in Read(count, out status) stops on end
			// or termination character rather than on count.
			return RawIO.Read(Int32.MaxValue);
		}
		
		byte[] IMessageBasedRawIO.Read(long count)
		{
			ReadStatus readStatus;
			return RawIO.Read(count, out readStatus);
		}
		
		/// <summary>
		/// Reads in chunks and grows one buffer as data arrives. For count 3000: a 1024-byte buffer
		/// is read first. If it fills with MaximumCountReached, remaining is 1976 and the buffer
		/// grows to 2048 for the next read at offset 1024. The next read grows it by 952 to 3000
		/// and then stops because remaining hits 0. If the device signals END or the termination
		/// character earlier, the loop stops and the buffer is trimmed to totalRead.
		/// </summary>
		byte[] IMessageBasedRawIO.Read(long count, out ReadStatus readStatus)
		{
			long remaining = count;
			_session.CheckDisposed();
			readStatus = ReadStatus.MaximumCountReached;
			VisaUtility.CheckArrayCount(count);
			
			int chunkSize = 1024;
			// Caps the first chunk at count, with a minimum of 1 so the buffer is never empty.
			if (count < chunkSize)
				chunkSize = (count > 0) ? Convert.ToInt32(count) : 1;
			
			byte[] buffer = new byte[chunkSize];
			bool done = false;
			long totalRead = 0;
			
			while (!done)
			{
				long readCount = Math.Min(remaining, (long)chunkSize);
				if (totalRead > 0)
				{
					// Skipped on the first pass because the initial allocation already has room.
					// Later passes grow by readCount so the read at offset totalRead fits.
					VisaUtility.ResizeArray<byte>(ref buffer, buffer.Length + readCount);
				}
				
				long actualCount = 0;
				RawIO.Read(buffer, totalRead, readCount, out actualCount, out readStatus);
				totalRead += actualCount;
				remaining -= actualCount;
				
				done = (readStatus == ReadStatus.EndReceived) 
					|| (readStatus == ReadStatus.TerminationCharacterEncountered)
					|| (remaining < 1 && readStatus == ReadStatus.MaximumCountReached);
			}
			
			if (totalRead < buffer.Length)
			{
				VisaUtility.ResizeArray<byte>(ref buffer, totalRead);
			}
			return buffer;
		}
		
		unsafe void IMessageBasedRawIO.Read
			(byte[] buffer, long index, long count, out long actualCount, out ReadStatus readStatus)
		{
			_session.CheckDisposed();
			VisaUtility.CheckArrayParameters(buffer, index, count);
			
			// The array is pinned only for the duration of this synchronous call.
			fixed (byte* pBuffer = buffer)
			{
				actualCount = 0;
				RawIO.Read(pBuffer, index, count, out actualCount, out readStatus);
			}
		}
		
		unsafe void IMessageBasedRawIO.Read
			(byte* buffer, long index, long count, out long actualCount, out ReadStatus readStatus)
		{
			_session.CheckDisposed();
			VisaUtility.CheckArrayParameters(buffer, index, count);
			
			actualCount = 0;
			readStatus = ReadStatus.MaximumCountReached;
			// Offsets the pointer by index and returns the number of bytes the native read
			// actually transferred.
			actualCount = NativeWrapper.Read(_session.InternalHandle, buffer + index, (int)count, out readStatus);
		}
		
		string IMessageBasedRawIO.ReadString()
		{
			return Encoding.ASCII.GetString(RawIO.Read());
		}
		
		string IMessageBasedRawIO.ReadString(long count)
		{
			return Encoding.ASCII.GetString(RawIO.Read(count));
		}
		
		string IMessageBasedRawIO.ReadString(long count, out ReadStatus readStatus)
		{
			return Encoding.ASCII.GetString(RawIO.Read(count, out readStatus));
		}
		
		void IMessageBasedRawIO.Write(byte[] buffer)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");
			RawIO.Write(buffer, 0, buffer.Length);
		}
		
		unsafe void IMessageBasedRawIO.Write(byte[] buffer, long index, long count)
		{
			_session.CheckDisposed();
			VisaUtility.CheckArrayParameters(buffer, index, count);
			
			// A zero-length write returns before pinning or calling native code.
			if (count == 0) return;
			
			fixed (byte* pBuffer = buffer)
			{
				RawIO.Write(pBuffer, index, count);
			}
		}
		
		unsafe void IMessageBasedRawIO.Write(byte* pBuffer, long index, long count)
		{
			_session.CheckDisposed();
			VisaUtility.CheckArrayParameters(pBuffer, index, count);
			NativeWrapper.Write(_session.InternalHandle, pBuffer + index, (int)count);
		}
		
		void IMessageBasedRawIO.Write(string buffer)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");
			// Passes the string's character count as the byte count. ASCII encoding yields one
			// byte per character, so the two lengths match.
			RawIO.Write(buffer, 0, buffer.Length);
		}
		
		void IMessageBasedRawIO.Write(string buffer, long index, long count)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");
			// index and count are applied to the encoded byte array, not to the string.
			RawIO.Write(Encoding.ASCII.GetBytes(buffer), index, count);
		}
		
		#endregion
	}
}
