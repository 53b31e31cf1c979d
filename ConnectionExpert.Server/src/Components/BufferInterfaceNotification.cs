/*
 * Collects interface change notifications and publishes them in batches on the "InterfaceChanges"
 * topic. InterfaceNotification queues the element and calls BeginBuffering, which starts a
 * one-shot timer unless one is already pending, so notifications arriving within the buffer window
 * join one batch. When the timer fires, TimerProcess drains the queue, keeps one interface per
 * persistent id, converts each to metadata and publishes the list. All three methods take the same
 * lock, so draining and clearing the timer cannot interleave with new arrivals.
 */
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using System.Threading;
using ConnectionExpert.Framework;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System;
using System.Linq;

namespace ConnectionExpert.Server.Components
{
    public class BufferInterfaceNotification : IPublicInterfaceNotificationPublisher
    {
        ConcurrentQueue<ModelElement> mIntfcList = new ConcurrentQueue<ModelElement>();
        private Timer mBufferTimer;
        private readonly object mLock;
        /// <summary>
        /// The 100 ms initializer is replaced in the constructor by the configured public API
        /// buffer time.
        /// </summary>
        readonly int mBufferTime = 100; //miliseconds
        readonly INotificationPublisher mPublisher;

        /// <summary>
        /// Initializes a new instance of the <see cref="BufferInterfaceNotification"/> class.
        /// </summary>
        public BufferInterfaceNotification(INotificationPublisher pubHandler, IConfiguration config,
            IAliasRepository aliases, IInstrumentFavoriteService favoriteSettings)
        {
            this.mPublisher = pubHandler;
            this.mLock = new object();
            this.mBufferTime = config.PublicApiBufferTime();
        }
        private void BeginBuffering()
        {
            lock (this.mLock)
            {
                // A zero or negative buffer time turns batching off: the queue is flushed at once
                // on the caller's thread, still inside the lock, which can be re-entered by the
                // same thread.
                if (mBufferTime <= 0)
                {
                    this.TimerProcess(null);
                    return;
                }

                if (this.mBufferTimer == null)
                {
                    // An infinite period makes the timer fire once after mBufferTime ms, and a
                    // non-null mBufferTimer means a flush is already scheduled.
                    this.mBufferTimer = new Timer(this.TimerProcess, null, mBufferTime, Timeout.Infinite);
                }
            }
        }

        private void TimerProcess(object state)
        {
            lock (this.mLock)
            {
                Dictionary<string, ModelInterface> interfaceList = new Dictionary<string, ModelInterface>();
                IMetaList data = new MetaList();
                while (!this.mIntfcList.IsEmpty)
                {
                    ModelElement element;
                    if (this.mIntfcList.TryDequeue(out element))
                    {
                        var intfc = element as ModelInterface;

                        if (intfc == null)
                        {
                            continue;
                        }

                        // Entries are keyed by persistent id, so a later update replaces an
                        // earlier one. For example, two queued updates for id "a" publish only the
                        // second, and interfaces with no id are dropped.
                        if (!String.IsNullOrEmpty(intfc.PersistentId))
                        {
                            interfaceList[intfc.PersistentId] = intfc;
                        }

                    }
                }

                interfaceList.Select((pair) => { return pair.Value; }).ForEach((intfc) =>
                {
                    var intfcBuilder = intfc.BuildInterfaceMetaData();

                    data.Add(intfcBuilder);
                });

                if (data.Count > 0)
                {
                    MetaDictionary notificationData = new MetaDictionary();


                    notificationData["InterfaceChanges"] = data;

                    this.mPublisher.Publish("InterfaceChanges", notificationData);

                }

                // Clearing the reference lets the next notification schedule a new timer.
                this.mBufferTimer = null;
            }
        }

        /// <summary>
        /// Respond to a interface update.
        /// </summary>
        /// <param name="model"> updated interface model. </param>
        public void InterfaceNotification(ModelElement model)
        {
            lock (this.mLock)
            {
                this.mIntfcList.Enqueue(model);
                this.BeginBuffering();
            }

        }
    }
}
