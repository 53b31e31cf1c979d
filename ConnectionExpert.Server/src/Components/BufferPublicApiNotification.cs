/*
 * Batches device change notifications for the public API and publishes them as instrument
 * representations under "InstrumentConnectionChanges". DeviceNotification queues the element and
 * calls BeginBuffering. That method flushes at once when the buffer time is zero or negative, and
 * otherwise starts a one-shot timer if none is pending. TimerProcess drains the queue and groups
 * devices by instrument key. It then passes the groups, with the alias repository and favorite
 * settings, to BuildInstrumentRepresentation. Every step holds one lock, so arrivals during a
 * flush wait for it to finish.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Connectivity.Common;
using ConnectionExpert.Server.Framework;
using System.Collections.Concurrent;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Provides a ConnectionExpert Server connection notification handler.
    /// </summary>
    public class BufferPublicApiNotification : IPublicApiNotificationPublisher
    {
        ConcurrentQueue<ModelElement> mDevicesList = new ConcurrentQueue<ModelElement>();
        private Timer mBufferTimer;
        private readonly object mLock;
        readonly int mBufferTime = 100; //miliseconds
        readonly IAliasRepository mAliasRepository;
        readonly IInstrumentFavoriteService mFavoriteSettings;
        readonly INotificationPublisher mPublisher;
        /// <summary>
        /// Initializes a new instance of the <see cref="BufferPublicApiNotification"/> class.
        /// </summary>
        public BufferPublicApiNotification(INotificationPublisher pubHandler, IConfiguration config, 
            IAliasRepository aliases, IInstrumentFavoriteService favoriteSettings)
        {
            this.mPublisher = pubHandler;
            this.mLock = new object();
            // The buffer time comes from configuration and replaces the 100 ms initializer.
            this.mBufferTime = config.PublicApiBufferTime();
            this.mAliasRepository = aliases;
            this.mFavoriteSettings = favoriteSettings;
        }

        /// <summary>
        /// Add a model notification which will be buffered before publishing.
        /// </summary>
        /// <param name="element">The new model.</param>
        public void DeviceNotification(ModelElement element)
        {
            lock(this.mLock)
            {
                mDevicesList.Enqueue(element);
                this.BeginBuffering();
            }
        }

        private void BeginBuffering()
        {
            lock (this.mLock)
            {
                if(mBufferTime <= 0)
                {
                    this.TimerProcess(null);
                    return;
                }

                if (this.mBufferTimer == null)
                {
                    // A non-null timer means a flush is already scheduled, and notifications
                    // arriving before it fires join that batch.
                    this.mBufferTimer = new Timer(this.TimerProcess, null, mBufferTime, Timeout.Infinite);
                }
            }
        }

        private void TimerProcess(object state)
        {
            lock (this.mLock)
            {
                // Instrument keys are matched ignoring case, so devices keyed "Inst1" and "INST1"
                // end up in one list.
                var devicesByInstrument = new Dictionary<string, List<ModelDevice>>(StringComparer.OrdinalIgnoreCase);

                IMetaList data = new MetaList();
                //Limit the order number of calls to the instrument by ordering the devices and 
                //only processing one device when mulitiple devices are on the same instrument.
                while (!this.mDevicesList.IsEmpty)
                {
                    ModelElement element;
                    if (this.mDevicesList.TryDequeue(out element))
                    {
                        var device = element as ModelDevice;

                        // Elements that are not a ModelDevice are discarded.
                        if (device == null)
                        {
                            continue;
                        }

                        if (!devicesByInstrument.ContainsKey(device.InstrumentKey))
                        {
                            devicesByInstrument[device.InstrumentKey] = new List<ModelDevice>();
                        }

                        devicesByInstrument[device.InstrumentKey].Add(device);
                    }
                }

                // The result replaces the empty list created above, and whether anything is
                // published depends on how many entries it returns.
                data = InstrumentExtensions.BuildInstrumentRepresentation(devicesByInstrument, mAliasRepository, mFavoriteSettings);

                if (data.Count > 0)
                {
                    MetaDictionary publicApiNotificationData = new MetaDictionary();


                    publicApiNotificationData["Instruments"] = data;

                    this.mPublisher.Publish("InstrumentConnectionChanges", publicApiNotificationData);
                   
                }
                
                // The timer that just fired is disposed before the field is cleared, so the next
                // notification creates a fresh one. On an immediate flush the field is already
                // null.
                if (this.mBufferTimer != null)
                {
                    this.mBufferTimer.Dispose();
                }
                this.mBufferTimer = null;
            }
        }

    }
}
