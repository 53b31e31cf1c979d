/*
 * Links one writer thread to one reader thread in memory with no buffer in between: Read publishes
 * the caller's array and blocks, and Write copies straight into that array. The two sides hand off
 * through two manual-reset events that are flipped under stateLock. readReady is set while a
 * posted array still has room, and readDone is set once that array is full or the pipe is closed.
 * Either side gives up after the timeout in milliseconds, closing the pipe and throwing; Length,
 * Position, Seek and SetLength are not supported.
 */
using System;
using System.IO;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;

internal class MemoryPipeStream : Stream
{
    private readonly int timeout;
    private byte[] readBuffer;
    private int readOffset;
    private int readRemaining;
    private int filled;
    private bool closed;
    private readonly object stateLock = new object();
    /// <summary>
    /// Serializes readers, so at most one posted buffer exists at a time.
    /// </summary>
    private readonly object readLock = new object();
    private readonly EventWaitHandle readDone = new EventWaitHandle(false, EventResetMode.ManualReset);
    private readonly EventWaitHandle readReady = new EventWaitHandle(false, EventResetMode.ManualReset);

    public MemoryPipeStream(int timeout = 30000)
    {
        this.Logger = DiagnosticsLogger.GetInstance();
        this.timeout = timeout;
    }

    internal DiagnosticsLogger Logger { get; set; }

    public override bool CanRead
    {
        get
        {
            return true;
        }
    }

    public override bool CanSeek
    {
        get
        {
            return false;
        }
    }

    public override bool CanWrite
    {
        get
        {
            return true;
        }
    }

    public override long Length
    {
        get
        {
            throw new NotSupportedException();
        }
    }

    public override long Position
    {
        get
        {
            throw new NotSupportedException();
        }

        set
        {
            throw new NotSupportedException();
        }
    }

    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int bytesRead = 0;
        if (this.closed)
        {
            return 0;
        }
        this.Logger.Log("MemoryPipeStream: Starting read", count);
        lock (this.readLock)
        {
            // The buffer is posted and the events are flipped under stateLock, so a writer never
            // sees a half-set read request.
            lock (stateLock)
            {
                this.readBuffer = buffer;
                this.readOffset = offset;
                this.readRemaining = count;
                this.filled = 0;
                this.readDone.Reset();
                this.readReady.Set();
            }
            // Returns only when the whole count has been copied or Close has run; for example,
            // Read(buf, 0, 10) followed by writes of 4 and 6 bytes wakes here after the second
            // write with 10 bytes filled.
            if (!this.readDone.WaitOne(this.timeout))
            {
                Close();
                throw new Exception("Timeout on read");
            }
            // Nothing copied means the pipe was closed, which reads as the end of the data.
            bytesRead = this.filled;
        }
        this.Logger.Log("MemoryPipeStream: Read finished", bytesRead);
        return bytesRead;
    }

    public override void Close()
    {
        lock (stateLock)
        {
            this.closed = true;
            // Resetting readReady stops writers from copying after close, and setting readDone
            // releases a blocked reader with whatever was copied so far.
            this.readReady.Reset();
            this.readDone.Set();
        }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (this.closed)
        {
            throw new Exception("Writing on closed Pipe");
        }
        while (count > 0)
        {
            this.Logger.Log("MemoryPipeStream: Starting loop", count);
            if (!this.readReady.WaitOne(this.timeout))
            {
                Close();
                throw new Exception("timeout on write");
            }
            int chunk;
            lock (stateLock)
            {
                // Copies as much as both sides allow: a 15-byte write into a 10-byte read copies
                // 10, wakes the reader, then waits for the next Read to take the other 5. A chunk
                // of 0 means another writer filled the buffer first, so the loop waits again.
                chunk = this.readRemaining > count ? count : this.readRemaining;
                if (chunk > 0)
                {
                    this.Logger.Log("MemoryPipeStream: Writing", chunk);
                    Buffer.BlockCopy(buffer, offset, this.readBuffer, this.readOffset, chunk);
                    offset += chunk;
                    count -= chunk;
                    this.readOffset += chunk;
                    this.readRemaining -= chunk;
                    this.filled += chunk;
                    if (this.readRemaining == 0)
                    {
                        this.readReady.Reset();
                        this.readDone.Set();
                    }
                }
            }
            this.Logger.Log("MemoryPipeStream: Write finished", chunk);
        }
    }
}
