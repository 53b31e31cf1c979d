/*
 * Batches internal model notifications, each a publication name with its data, and publishes them
 * together under "AceApi_InstrumentChanges". ModelNotification queues the pair and calls
 * BeginBuffering. That method flushes at once when the configured buffer time is zero or negative,
 * and otherwise starts a one-shot timer if none is pending. TimerProcess drains the queue, groups
 * the messages by publication name and publishes one dictionary that maps each name to the list of
 * its data items. A shared lock keeps enqueuing, timer creation and draining from interleaving.
 */
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Linq;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Provides a ConnectionExpert Server connection notification handler.
    /// </summary>
    public class BufferInternalNotification : IInternalNotificationPublisher
    {
        readonly int mBufferTime = 100; //miliseconds
        readonly INotificationPublisher mPublisher;
        private readonly object mLock;
        private Timer mTimer;
        readonly ConcurrentQueue<Tuple<string, IMetaDictionary>> mDevices = new ConcurrentQueue<Tuple<string, IMetaDictionary>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="BufferInternalNotification"/> class.
        /// </summary>
        public BufferInternalNotification(INotificationPublisher pubHandler, IConfiguration configuration)
        {
            this.mPublisher = pubHandler;
            this.mLock = new object();
            // Overrides the 100 ms default with the configured buffer time.
            this.mBufferTime = configuration.AceApiBufferTime();
        }

        /// <summary>
        /// Add a model notification which will be buffered before publishing.
        /// </summary>
        /// <param name="name">The publication name.</param>
        /// <param name="data">The notification data.</param>
        public void ModelNotification(string name, IMetaDictionary data)
        {
            lock (this.mLock)
            {
                this.mDevices.Enqueue(new Tuple<string, IMetaDictionary>(name, data));
                this.BeginBuffering();
            }
        }

        private void BeginBuffering()
        {
            lock (this.mLock)
            {
                // With no positive buffer time, the flush runs right away on the caller's thread
                // while the lock is still held.
                if (mBufferTime <= 0)
                {
                    this.TimerProcess(null);
                    return;
                }

                if (this.mTimer == null)
                {
                    // The timer fires once after mBufferTime ms. While mTimer is set, new messages
                    // only join the queue.
                    this.mTimer = new Timer(this.TimerProcess, null, mBufferTime, Timeout.Infinite);
                }
            }
        }

        private void TimerProcess(object state)
        {
            lock (this.mLock)
            {
                int totalMessagesCount = 0;
                MetaDictionary combinedNotification = new MetaDictionary();
                if (mDevices.Count > 0)
                {
                    //Read from Queue
                    List<Tuple<string, IMetaDictionary>> collectedMessages = new List<Tuple<string, IMetaDictionary>>();
                    while (!mDevices.IsEmpty)
                    {
                        Tuple<string, IMetaDictionary> message;
                        if (mDevices.TryDequeue(out message))
                        {
                            collectedMessages.Add(message);
                            totalMessagesCount++;
                        }
                    }



                    //Filter by publication name
                    foreach (var filteredMessages in collectedMessages.GroupBy(x => x.Item1))
                    {
                        MetaList subscriberNotifications = new MetaList();

                        foreach (var dataMessage in filteredMessages.Select(x => x.Item2))
                        {
                            subscriberNotifications.Add(dataMessage);
                        }

                        combinedNotification.Add(filteredMessages.Key, subscriberNotifications);


                    }

                }

                // The field is cleared before publishing so a later notification can schedule the
                // next flush.
                this.mTimer = null;

                // Publishes only when at least one message was drained, so a run that finds the
                // queue empty sends nothing.
                if (totalMessagesCount > 0 && combinedNotification != null && combinedNotification.Count > 0)
                {
                    this.mPublisher.Publish("AceApi_InstrumentChanges", combinedNotification);

                }
            }
        }

    }
}
