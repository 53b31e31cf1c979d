/*
 * Batches raw instrument notifications and publishes them as a timestamped snapshot under
 * "InstrumentsChanges". InstrumentNotification queues the model and calls BeginBuffering. That
 * method flushes right away when the buffer time is zero or negative, and otherwise starts a
 * one-shot timer if none is pending. TimerProcess drains the queue, groups models by instrument
 * key, extends each one through the mapper repository and publishes the extended list with the
 * current local time. One lock covers queuing, scheduling and flushing.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Connectivity.Common;
using ConnectionExpert.Server.Framework;
using System.Collections.Concurrent;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Provides a ConnectionExpert Server connection notification handler.
    /// </summary>
    public class BufferPublicInstrumentNotification : IPublicInstrumentNotificationPublisher
    {
        ConcurrentQueue<RawInstrumentModel> mInstrumentList = new ConcurrentQueue<RawInstrumentModel>();
        private Timer mBufferTimer;
        private readonly object mLock;
        readonly int mBufferTime = 100; //miliseconds
        readonly IInstrumentExtensionMapperRepository mMapperRepository;
        readonly INotificationPublisher mPublisher;
        /// <summary>
        /// Initializes a new instance of the <see cref="BufferPublicInstrumentNotification"/> class.
        /// </summary>
        public BufferPublicInstrumentNotification(INotificationPublisher pubHandler, 
            IConfiguration config, IInstrumentExtensionMapperRepository mapperRepository)
        {
            this.mPublisher = pubHandler;
            this.mLock = new object();
            // The configured public API buffer time replaces the 100 ms initializer.
            this.mBufferTime = config.PublicApiBufferTime();
            this.mMapperRepository = mapperRepository;
        }

        /// <summary>
        /// Add a model notification which will be buffered before publishing.
        /// </summary>
        /// <param name="instrument">The new model.</param>
        public void InstrumentNotification(RawInstrumentModel instrument)
        {
            lock (this.mLock)
            {
                mInstrumentList.Enqueue(instrument);
                this.BeginBuffering();
            }
        }

        private void BeginBuffering()
        {
            lock (this.mLock)
            {
                if (mBufferTime <= 0)
                {
                    // When the buffer time is zero or negative, each notification is flushed on
                    // the caller's thread inside the lock.
                    this.TimerProcess(null);
                    return;
                }

                if (this.mBufferTimer == null)
                {
                    // The timer fires once after mBufferTime ms. Until TimerProcess clears the
                    // field, later models just wait in the queue.
                    this.mBufferTimer = new Timer(this.TimerProcess, null, mBufferTime, Timeout.Infinite);
                }
            }
        }

        private void TimerProcess(object state)
        {
            lock (this.mLock)
            {
                Dictionary<InstrumentKey, List<RawInstrumentModel>> notifications = new Dictionary<InstrumentKey, List<RawInstrumentModel>>();
                //Limit the order number of calls to the instrument by ordering the devices and 
                while (!this.mInstrumentList.IsEmpty)
                {
                    RawInstrumentModel element;
                    if (this.mInstrumentList.TryDequeue(out element))
                    {
                        // Null entries are skipped rather than keyed.
                        if (element == null)
                        {
                            continue;
                        }

                        var key = element.GetInstrumentKey();

                        if (!notifications.ContainsKey(key))
                        {
                            notifications[key] = new List<RawInstrumentModel>();
                        }

                        notifications[key].Add(element);
                    }
                }

                // Grouping does not merge anything: every queued model, including several that
                // share a key, is flattened back out and extended separately.
                var notificationsForId = notifications.SelectMany(pair => { return pair.Value; });
                var instruments = new List<RawInstrumentModel>();

                foreach(var instrument in notificationsForId)
                {
                    // The extended model built with the mapper repository is what gets published,
                    // not the queued model.
                    var extendedInstrument = instrument.GenerateInstrumentModel(mMapperRepository);
                    instruments.Add(extendedInstrument);
                }

                var instrumentSnapshot = new RawSnapshot()
                     {Instruments = instruments, Timestamp = DateTime.Now};

                this.mPublisher.Publish("InstrumentsChanges", instrumentSnapshot);

                // Clearing the field lets the next notification schedule a new flush.
                this.mBufferTimer = null;
            }
        }

    }
}
