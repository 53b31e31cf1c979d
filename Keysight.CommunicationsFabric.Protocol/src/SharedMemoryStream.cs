/*
 * Implements a two-way Stream over one named memory-mapped region holding two rings of packets,
 * one per direction. Each ring has a pair of named semaphores: a data semaphore counting filled
 * packets and a space semaphore counting free ones. A writer waits for space, copies bytes into
 * the next slot after the header, and when the slot fills or is flushed it stores the length and
 * releases the data semaphore. A reader waits for data, reads that length, hands the payload out
 * over as many Read calls as needed, then releases space. Server and client build identical
 * endpoints but swap them, so each side's sink is the other's source.
 */
using System;
using System.Threading;
using System.IO;
using System.IO.MemoryMappedFiles;
using Keysight.CommunicationsFabric.Protocol;

/// <summary>
/// A packet is a 16-byte header followed by bufferSize payload bytes; only the first four header
/// bytes, the payload length as a machine-order Int32, are written or read.
/// </summary>
class SharedMemoryStream : Stream
{
    /// <summary>
    /// Length of the packet header
    /// </summary>
    const int HEADER_LEN = 16;

    /// <summary>
    /// Default read and write timeout in milliseconds
    /// </summary>
    const int DEFAULT_TIMEOUT = 10000;

    /// <summary>
    /// Space semaphore name for the client-to-server buffers
    /// </summary>
    const string SEMAPHORE_CLOSE_WRITE = "-cw";

    /// <summary>
    /// Space semaphore name for the server-to-client buffers
    /// </summary>
    const string SEMAPHORE_CLOSE_READ = "-cr";

    /// <summary>
    /// Shared memory name suffix
    /// </summary>
    const string BUFFER_NAME = "-mem";

    /// <summary>
    /// Arg for specifying buffer size
    /// </summary>
    internal const string BUFFER_SIZE = "bufferSize";

    /// <summary>
    /// Arg for specifying number of buffers
    /// </summary>
    internal const string NUM_BUFFERS = "numBuffers";

    /// <summary>
    /// Data semaphore name for the client-to-server buffers
    /// </summary>
    const string SEM_AVAIL_TO_READ = "-sr";

    /// <summary>
    /// Data semaphore name for the server-to-client buffers
    /// </summary>
    const string SEM_AVAIL_TO_WRITE = "-sw";

    /// <summary>
    /// One direction of one ring as seen by this process; index is the current slot, ready says a
    /// slot is held, remaining counts unread bytes on the read side and filled counts written bytes
    /// on the write side.
    /// </summary>
    class ChannelEndpoint
    {
        private int index;
        private bool ready;
        private int remaining;
        private int filled;
        private Semaphore dataSemaphore;
        private Semaphore spaceSemaphore;
        private MemoryMappedViewStream viewStream;

        public int GetIndex() { return this.index; }
        public void SetIndex(int value) { this.index = value; }
        public bool GetReady() { return this.ready; }
        public void SetReady(bool value) { this.ready = value; }
        public int GetRemaining() { return this.remaining; }
        public void SetRemaining(int value) { this.remaining = value; }
        public int GetFilled() { return this.filled; }
        public void SetFilled(int value) { this.filled = value; }
        public Semaphore GetDataSemaphore() { return this.dataSemaphore; }
        public void SetDataSemaphore(Semaphore value) { this.dataSemaphore = value; }
        public Semaphore GetSpaceSemaphore() { return this.spaceSemaphore; }
        public void SetSpaceSemaphore(Semaphore value) { this.spaceSemaphore = value; }
        public MemoryMappedViewStream GetViewStream() { return this.viewStream; }
        public void SetViewStream(MemoryMappedViewStream value) { this.viewStream = value; }

        /// <summary>
        /// Locks on the endpoint itself, the same object Read and Write lock, so closing waits for
        /// a transfer already in progress on this endpoint.
        /// </summary>
        public void CloseAll()
        {
            lock(this)
            {
                this.GetViewStream()?.Close();
                this.SetViewStream(null);

                this.GetSpaceSemaphore()?.Close();
                this.SetSpaceSemaphore(null);

                var semaphoreAvailableToWrite = this.GetDataSemaphore();
                semaphoreAvailableToWrite?.Close();
            }
        }
    }

    readonly ChannelEndpoint source;
    readonly ChannelEndpoint sink;
    readonly int numBuffers;
    readonly int bufferSize;
    readonly int packetSize;
    readonly MemoryMappedFile mappedFile;
    int readTimeout = DEFAULT_TIMEOUT;
    int writeTimeout = DEFAULT_TIMEOUT;

    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanTimeout { get { return true; } }
    public override bool CanWrite { get { return true; } }
    public override long Length { get { throw new NotSupportedException(); } }
    public override long Position
    {
        get { throw new NotSupportedException(); }
        set { throw new NotSupportedException(); }
    }

    public override int ReadTimeout
    {
        get { return this.readTimeout; }
        set { this.readTimeout = value; }
    }

    public override int WriteTimeout
    {
        get { return this.writeTimeout; }
        set { this.writeTimeout = value; }
    }

    public static SharedMemoryStream CreateServer(string rootName, ArgMap options)
    {
        return new SharedMemoryStream(true, rootName, options);
    }

    public static SharedMemoryStream CreateClient(string rootName, ArgMap options)
    {
        return new SharedMemoryStream(false, rootName, options);
    }

    /// <summary>
    /// Both ends must pass the same root name, buffer count and buffer size, or their slot offsets
    /// and semaphore limits will not match.
    /// </summary>
    private SharedMemoryStream(bool server, string rootName, ArgMap options)
    {
        if (options == null)
        {
            options = new ArgMap();
        }

        // Each setting is read from options by key, and each call also passes a default of 3
        // buffers or 128 * 1024 bytes.
        this.numBuffers = options.GetInt(NUM_BUFFERS, 3);
        this.bufferSize = options.GetInt(BUFFER_SIZE, 128 * 1024);
        this.packetSize = this.bufferSize + HEADER_LEN;
        // With the defaults, packetSize is 131088 and totalBufferSize is 393264, so the mapping is
        // 786528 bytes: one ring for each direction.
        long totalBufferSize = this.numBuffers * this.packetSize;
        var memoryMappedFile = MemoryMappedFile.CreateOrOpen(rootName + BUFFER_NAME, 2 * totalBufferSize);
        this.mappedFile = memoryMappedFile;

        var clientSource = new ChannelEndpoint();
        var clientSink = new ChannelEndpoint();
        bool created;
        // Data semaphores start at 0 because no packet is filled yet, and space semaphores start
        // at numBuffers because every slot is free. Opening an existing name reuses the other
        // process's semaphore.
        clientSource.SetDataSemaphore(new Semaphore(0, this.numBuffers, rootName + SEM_AVAIL_TO_READ, out created));
        clientSource.SetSpaceSemaphore(new Semaphore(this.numBuffers, this.numBuffers, rootName + SEMAPHORE_CLOSE_WRITE));
        clientSink.SetDataSemaphore(new Semaphore(0, this.numBuffers, rootName + SEM_AVAIL_TO_WRITE));
        clientSink.SetSpaceSemaphore(new Semaphore(this.numBuffers, this.numBuffers, rootName + SEMAPHORE_CLOSE_READ));
        // Client-to-server packets use the first half of the mapping and server-to-client packets
        // use the second half.
        clientSource.SetViewStream(memoryMappedFile.CreateViewStream(0, totalBufferSize));
        clientSink.SetViewStream(memoryMappedFile.CreateViewStream(totalBufferSize, totalBufferSize));

        // The server reads the client-to-server ring and writes the other one; the client does the
        // reverse.
        if (server)
        {
            this.source = clientSource;
            this.sink = clientSink;
        }
        else
        {
            this.source = clientSink;
            this.sink = clientSource;
        }
    }

    /// <summary>
    /// Any partly filled packet is published before the handles are closed, so the peer still
    /// receives it.
    /// </summary>
    public override void Close()
    {
        lock (this.sink)
        {
            this.FlushBuffer();
        }

        this.source.CloseAll();
        this.sink.CloseAll();
        this.mappedFile.Dispose();
    }

    public void Shutdown()
    {
        this.Close();
    }

    private void AcquireSource()
    {
        // A timeout of -1 (Timeout.Infinite) waits forever.
        if (!this.source.GetDataSemaphore().WaitOne(this.readTimeout))
        {
            throw new IOException("Read timed out");
        }

        // Index starts at 0 and is advanced before use on both sides, so the first packet goes in
        // slot 1 and reader and writer stay in step around the ring.
        this.source.SetIndex(this.source.GetIndex() + 1);

        if (this.source.GetIndex() >= this.numBuffers)
        {
            this.source.SetIndex(0);
        }

        this.source.GetViewStream().Position = this.source.GetIndex() * this.packetSize;
        var buffer = new byte[sizeof(Int32)];
        this.source.GetViewStream().Read(buffer, 0, sizeof(Int32));
        int packetLength = BitConverter.ToInt32(buffer, 0);

        // The length comes from the peer's memory, so it is bounded by the payload area before any
        // bytes are copied.
        if (packetLength < 0 || packetLength > this.bufferSize)
        {
            throw new IOException("Invalid packet length");
        }

        this.source.SetRemaining(packetLength);
        // Skips the rest of the header so that the following reads start at the payload.
        this.source.GetViewStream().Position = (this.source.GetIndex() * this.packetSize) + HEADER_LEN;
        this.source.SetReady(true);
    }

    private void ReleaseSource()
    {
        // Returns the slot to the writer, which may reuse it at once.
        this.source.SetReady(false);
        this.source.GetSpaceSemaphore().Release();
    }

    /// <summary>
    /// Blocks until all count bytes have arrived, taking them from as many packets as needed, so it
    /// always returns count or throws. For example, reading 150 bytes when the held packet has 100
    /// takes those 100, then waits for the next packet.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        int remaining = count;
        lock (this.source)
        {
            while (remaining > 0)
            {
                if (!this.source.GetReady())
                {
                    this.AcquireSource();
                }

                int ByteTobeRead = remaining;

                if (ByteTobeRead > this.source.GetRemaining())
                {
                    ByteTobeRead = this.source.GetRemaining();
                }

                this.source.GetViewStream().Read(buffer, offset, ByteTobeRead);
                remaining -= ByteTobeRead;
                offset += ByteTobeRead;
                this.source.SetRemaining(this.source.GetRemaining() - ByteTobeRead);

                // A drained packet is released immediately, so the next loop pass or the next Read
                // acquires a fresh one.
                if (this.source.GetRemaining() == 0)
                {
                    this.ReleaseSource();
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Waits for a free slot in the outgoing ring, clears the fill count and positions the view at
    /// that slot's payload.
    /// </summary>
    private void AcquireSink()
    {
        if (!this.sink.GetSpaceSemaphore().WaitOne(this.writeTimeout))
        {
            throw new IOException("Write timed out");
        }

        this.sink.SetIndex(this.sink.GetIndex() + 1);
        this.sink.SetFilled(0);

        if (this.sink.GetIndex() >= this.numBuffers)
        {
            this.sink.SetIndex(0);
        }

        this.sink.GetViewStream().Position = (this.sink.GetIndex() * this.packetSize) + HEADER_LEN;
        this.sink.SetReady(true);
    }
    
    private void FlushBuffer()
    {
        // Nothing is sent when no slot is held or it is empty, so repeated Flush calls do not
        // publish empty packets.
        if (this.sink.GetReady() && this.sink.GetFilled() > 0)
        {
            // The length is written last, after the payload, and only then is the data semaphore
            // released, so the reader never sees a length before its bytes are in place.
            this.sink.GetViewStream().Position = this.sink.GetIndex() * this.packetSize;
            byte[] size = BitConverter.GetBytes(this.sink.GetFilled());
            this.sink.GetViewStream().Write(size, 0, size.Length);
            this.sink.SetReady(false);
            this.sink.GetDataSemaphore().Release();
        }
    }

    /// <summary>
    /// Only completely filled packets are sent here. With the default 131072-byte buffer, writing
    /// 200000 bytes sends one full packet and leaves 68928 bytes held in the next slot until Flush
    /// or Close.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        int remaining = count;
        lock (this.sink)
        {
            while (remaining > 0)
            {
                if (!this.sink.GetReady())
                {
                    this.AcquireSink();
                }

                // Copies no more than the space left in the held slot; the loop continues with the
                // rest of the data in the next slot.
                var bytesAvailable = this.bufferSize - this.sink.GetFilled();
                var bytesToCopy = (remaining) > bytesAvailable ? bytesAvailable : (remaining);

                this.sink.GetViewStream().Write(buffer, offset, bytesToCopy);
                this.sink.SetFilled(this.sink.GetFilled() + bytesToCopy);
                
                if (this.sink.GetFilled() == this.bufferSize)
                {
                    this.FlushBuffer();
                }

                remaining -= bytesToCopy;
                offset += bytesToCopy;
            }
        }
    }

    /// <summary>
    /// Takes the sink lock so that publishing cannot interleave with a concurrent Write on the same
    /// slot.
    /// </summary>
    public override void Flush()
    {
        lock (this.sink)
        {
            this.FlushBuffer();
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
}
