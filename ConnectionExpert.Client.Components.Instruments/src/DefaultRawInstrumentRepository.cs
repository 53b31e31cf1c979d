/*
 * Listens for instrument change notifications from the communication client and republishes them
 * through the event aggregator in short batches. Each notification's snapshot is appended to a
 * shared buffer. If no flush is pending, a one-shot timer is started to fire after 0.1 seconds.
 * When it fires, all buffered snapshots are merged so that each instrument key keeps only its
 * newest entry. The survivors are split by their Action value into added, updated and deleted
 * events, the flushed snapshots are removed from the buffer and the timer is reset so the next
 * notification starts a new window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// The instrument repository.
    /// </summary>
    public sealed class DefaultRawInstrumentRepository : IRawInstrumentRepository
    {
        private readonly ILogger mLogger;
        private ICommunicationClient mClient;
        private IEventAggregator mEventAggregator;

        /// <summary>
        /// Non-null only while a flush is pending. It is reset to null by TimerProcess and guarded
        /// by mBufferTimerLocker.
        /// </summary>
        private System.Threading.Timer mBufferTimer;

        private IDictionary<InstrumentKey, RawInstrumentModel> mInstruments = new ConcurrentDictionary<InstrumentKey, RawInstrumentModel>();
        /// <summary>
        /// Snapshots received since the last flush, locked on itself by Push, Pull and Clear.
        /// </summary>
        private List<RawSnapshot> mSnapshotBuffer = new List<RawSnapshot>();
        private object mBufferTimerLocker = new object();

        /// <param name="client">The client.</param>
        /// <param name="aggregator">The event aggregator.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <exception cref="System.ArgumentNullException">if client or aggregator is null.</exception>
        public DefaultRawInstrumentRepository(ICommunicationClient client, IEventAggregator aggregator, ILoggerFactory loggerFactory)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            if (aggregator == null)
            {
                throw new ArgumentNullException("aggregator");
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            mClient = client;
            mEventAggregator = aggregator;
            mLogger = loggerFactory.CreateLogger<DefaultRawInstrumentRepository>();
            // Subscription happens in the constructor, so notifications can arrive as soon as the
            // instance exists.
            InitializeInstrumentChangedHandler();
        }

        /// <summary>
        /// Gets the Instruments.
        /// </summary>
        /// <value>
        /// Instruments.
        /// </value>
        public IDictionary<InstrumentKey, RawInstrumentModel> Instruments
        {
            get { return mInstruments; }
        }

        private void InitializeInstrumentChangedHandler()
        {
            mClient.Subscribe("InstrumentsChanges", OnInstrumentChanged);
        }

        private void OnInstrumentChanged(string topic, IResponseBody body)
        {
            if (topic == "InstrumentsChanges")
            {
                RawSnapshot snapshot = body.GetSnapshot();
                // The snapshot is buffered before the timer is checked, so a notification arriving
                // during a pending window is included in that window's flush.
                this.Push(snapshot);
                this.BeginBuffering();
            }
        }

        private void BeginBuffering()
        {
            lock (mBufferTimerLocker)
            {
                if (mBufferTimer == null)
                {
                    // A due time of 0.1 seconds with an infinite period makes the timer fire
                    // exactly once. A later notification creates a new timer only after
                    // TimerProcess has set this field back to null.
                    mBufferTimer = new System.Threading.Timer(TimerProcess, null, TimeSpan.FromSeconds(0.1),
                                                              TimeSpan.FromMilliseconds(System.Threading.Timeout.Infinite));
                }
            }
        }

        private void TimerProcess(object state)
        {
            // Holding mBufferTimerLocker for the whole flush makes BeginBuffering from a
            // concurrent notification wait. It therefore starts a fresh timer only after this
            // batch is cleared and the field is null.
            lock (mBufferTimerLocker)
            {
                RawSnapshot[] snapshots = this.Pull().ToArray();
                Dictionary<InstrumentKey, RawInstrumentModel> dic = new Dictionary<InstrumentKey, RawInstrumentModel>();
                if (snapshots.Length > 0)
                {
                    // Walks snapshots from newest to oldest and keeps the first entry seen per
                    // key, so the latest state wins. If key K is Updated at time 1 and Deleted at
                    // time 2, only the Deleted entry is published.
                    for (int i = snapshots.Length - 1; i >= 0; i--)
                    {
                        foreach (RawInstrumentModel instrument in snapshots[i].Instruments)
                        {
                            InstrumentKey key = instrument.GetInstrumentKey();
                            if (!dic.ContainsKey(key))
                            {
                                dic[key] = instrument;
                            }
                        }
                    }

                    this.Notify(dic.Values);
                }

                this.Clear(snapshots.Length);
                mBufferTimer = null;
            }
        }

        private void Notify(IEnumerable<RawInstrumentModel> instruments)
        {
            if (instruments != null)
            {
                // Entries are grouped by exact Action strings, so an instrument with any other
                // Action value appears in none of the three events. The filters are lazy and are
                // evaluated again by Count and by each subscriber.
                IEnumerable<RawInstrumentModel> added = instruments.Where(i => i.Action == "Added");
                IEnumerable<RawInstrumentModel> updated = instruments.Where(i => i.Action == "Updated");
                IEnumerable<RawInstrumentModel> deleted = instruments.Where(i => i.Action == "Deleted");

                if (added != null && added.Count() > 0)
                {
                    this.mEventAggregator.GetEvent<InstrumentsAddedEvent>().Publish(added);
                }

                if (updated != null && updated.Count() > 0)
                {
                    this.mEventAggregator.GetEvent<InstrumentsUpdatedEvent>().Publish(updated);
                }

                if (deleted != null && deleted.Count() > 0)
                {
                    this.mEventAggregator.GetEvent<InstrumentsDeletedEvent>().Publish(deleted);
                }
            }
        }

        private void Push(RawSnapshot snapshot)
        {
            lock (mSnapshotBuffer)
            {
                mSnapshotBuffer.Add(snapshot);
            }
        }

        private IOrderedEnumerable<RawSnapshot> Pull()
        {
            lock (mSnapshotBuffer)
            {
                // Copies the buffer under the lock and sorts the copy by Timestamp, so later
                // pushes do not change the returned sequence.
                return mSnapshotBuffer.ToList().OrderBy(x => x.Timestamp);
            }
        }

        private void Clear(int count)
        {
            lock (mSnapshotBuffer)
            {
                // Removes only the snapshots that Pull copied; later pushes wait for the next flush.
                mSnapshotBuffer.RemoveRange(0, count);
            }
        }
    }
}
