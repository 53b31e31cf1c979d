using System.Collections.Generic;
using System.Threading;

namespace ConnectionExpert.Server.Components.LAN
{
    public class MdnsSource
    {
        #region fields
        private List<mDNSRecord> m_handledRecords;            // recently reported records that have been fully handled
        private List<mDNSRecord> m_queuedRecords;             // new records ready to be reported, but still waiting for more records
        private System.Threading.Timer m_timer;               // current timer, if any
        private object m_timerToken;                          // identifies the current timer schedule, if any
        private readonly object m_dueLock = new object();     // guards due state shared with timer callbacks
        private ManualResetEvent m_dueEvent;
        private int m_millisecondsDelay;
        #endregion

        #region constructors
        public MdnsSource(string key, ManualResetEvent dueEvent)
        {
            Key = key;
            m_handledRecords = new List<mDNSRecord>();
            m_queuedRecords = new List<mDNSRecord>();
            m_timer = null;
            IsDue = false;
            m_dueEvent = dueEvent;
            System.Random rng = new System.Random();
            m_millisecondsDelay = rng.Next(2000, 3000); // 2000 to 3000 ms
        }
        #endregion

        #region methods
        /// <summary>
        /// key to use to index source-based dictionary (source being an instrument.)
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        public static string CalculateSourceKey(mDNSRecord record)
        {
            return record.IpAddress;
        }

        /// <summary>
        /// Restarts or starts timer (if forceRestart is true)
        /// </summary>
        /// <param name="forceRestart"></param>
        private void ExtendDueTime(bool forceRestart)
        {
            if (m_timer == null && !forceRestart)
            {
                return;
            }
            SetDueTime(m_millisecondsDelay);
            // lengthen the next extension by 200 ms, up to about 7 seconds
            if (m_millisecondsDelay < 7000)
            {
                m_millisecondsDelay += 200;
            }
        }

        private void MarkDueImmediately()
        {
            SetDueTime(0);
        }

        private void SetDueTime(int millisecondsDueTime)
        {
            lock (m_dueLock)
            {
                IsDue = false;
                // -1 kills existing timer, and doesn't create new one
                if (millisecondsDueTime == -1)
                {
                    // disable existing timer
                    if (m_timer != null)
                    {
                        m_timer.Dispose();
                        m_timer = null;
                    }
                    m_timerToken = null;
                }
                // any other value restarts or creates timer
                else
                {
                    if (m_timer != null)
                    {
                        m_timer.Dispose();
                    }
                    m_timerToken = new object();
                    m_timer = new System.Threading.Timer(OnTimer, m_timerToken, millisecondsDueTime, -1);
                }
            }
        }
        #endregion

        #region properties
        /// <summary>
        /// dictionary key to use to look up engine for this source
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// told by the engine that there are records ready to send to model.
        /// engine would test this and then call GetAndResetDueRecords.
        /// </summary>
        public bool IsDue { get; private set; }
        #endregion

        #region events
        /// <summary>
        /// always called on a thread pool thread
        /// </summary>
        /// <param name="timerToken"></param>
        private void OnTimer(object timerToken)
        {
            lock (m_dueLock)
            {
                // ignore a callback from a timer that has since been rescheduled or stopped
                if (timerToken != m_timerToken)
                {
                    return;
                }
                IsDue = true;
            }
            m_dueEvent.Set();
        }
        #endregion

        #region public interface
        public bool IsZombie()
        {
            // has running timer
            if (m_timer != null)
            {
                return false;
            }

            // has queued reports
            if (m_queuedRecords.Count > 0)
            {
                return false;
            }

            // has at least one known record
            foreach (mDNSRecord record in m_handledRecords)
            {
                if (record.IsAdded)
                {
                    return false;
                }
            }

            return true;
        }

        public List<mDNSRecord> GetAndResetDueRecords()
        {
            List<mDNSRecord> ret = new List<mDNSRecord>();
            if (IsDue)
            {
                foreach (mDNSRecord queued in m_queuedRecords)
                {
                    ret.Add(queued);
                    for (int i = m_handledRecords.Count - 1; i >= 0; i--)
                    {
                        mDNSRecord known = m_handledRecords[i];
                        if (IsSameService(known, queued))
                        {
                            m_handledRecords.RemoveAt(i);
                            break;
                        }
                    }
                    m_handledRecords.Add(queued);
                }
                m_queuedRecords.Clear();
                SetDueTime(-1);
            }
            return ret;
        }

        /// <summary>
        /// Processes data from mDNS
        /// </summary>
        /// <param name="record"></param>
        public bool QueueRecord(mDNSRecord record)
        {
            bool ret = false;
            switch (record.ServiceType)
            {
                case Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP:
                    {
                        ret = QueueLxiRecord(record);
                    }
                    break;
                case Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.IvI_Lxi_ScpiRaw:
                case Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.IvI_Lxi_Vxi11:
                case Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.IvI_Lxi_HiSlip:
                    {
                        ret = QueueConnectionRecord(record);
                    }
                    break;
                default:
                    {
                        // unspecified behavior, for safety
                        return false;
                    }
            }
            return ret;
        }

        /// <summary>
        /// Multiple LXI records should not be received for the same host, as an LXI device should only respond once.
        /// LXI records wait in the queue for as long as possible before being released. If an LXI record is already
        /// queued, then no action is taken. If the first LXI record from this host has been handled, then any subsequent
        /// LXI records are discarded.
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        private bool QueueLxiRecord(mDNSRecord record)
        {
            if (record.IsAdded)
            {
                // discard if already seen lxi from this device
                foreach (mDNSRecord handled in m_handledRecords)
                {
                    if (handled.IsAdded)
                    {
                        ExtendDueTime(false); // only refresh if already active
                        return false;
                    }
                }

                // discard if already queued lxi from this device
                foreach (mDNSRecord queued in m_queuedRecords)
                {
                    if (queued.IsAdded)
                    {
                        ExtendDueTime(false); // only refresh if already active
                        return false;
                    }
                }

                // add to new queue
                m_queuedRecords.Add(record);
            }
            else
            {
                // remove all queued LXI records
                for (int i = m_queuedRecords.Count - 1; i >= 0; i--)
                {
                    if (m_queuedRecords[i].ServiceType == Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP)
                    {
                        m_queuedRecords.RemoveAt(i);
                    }
                }

                // add to new queue
                m_queuedRecords.Add(record);
            }

            // no matter what, when we hear from an lxi device it means we can extend the delay before
            // releasing data from that host.
            ExtendDueTime(true);

            return true;
        }

        private bool QueueConnectionRecord(mDNSRecord record)
        {
            bool foundPrevious = false;

            // find records that are already queued,
            // delete LXI records (they should not appear with actual communication records)
            // determine if Added/Removed notification for same service is already queued
            for (int i = m_queuedRecords.Count - 1; i >= 0; i--)
            {
                mDNSRecord queued = m_queuedRecords[i];

                // queued LXI record, remove and continue
                if (queued.ServiceType == Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP)
                {
                    m_queuedRecords.RemoveAt(i);
                }
                // queued non-LXI service with same IP and port number
                else if (IsSameService(queued, record))
                {
                    foundPrevious = true;
                    m_queuedRecords.RemoveAt(i);
                }
            }

            // no queued record,
            // check previously handled records to determine if are we reporting a change
            // if handled earlier and Added/Removed are the same, queue nothing and delay release
            if (!foundPrevious)
            {
                foreach (mDNSRecord handled in m_handledRecords)
                {
                    // queue it if there was no previous added report, or the service is not the same
                    if (handled.IsAdded == record.IsAdded && IsSameService(handled, record))
                    {
                        ExtendDueTime(false); // just refresh if already waiting
                        return false;
                    }
                }
            }

            // re-queue the queued record
            m_queuedRecords.Add(record);

            // test whether we should be sure to immediately schedule/report
            if (record.IsAdded && !foundPrevious)
            {
                MarkDueImmediately();
            }
            else
            {
                ExtendDueTime(true);
            }

            return true;
        }

        private bool IsSameService(mDNSRecord left, mDNSRecord right)
        {
            if (left.ServiceType != right.ServiceType)
            {
                return false;
            }

            bool same = false;
            switch (left.ServiceType)
            {
                case Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP:
                    same = true;
                    break;
                case Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.IvI_Lxi_Vxi11:
                    same = true;
                    break;
                case Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.IvI_Lxi_ScpiRaw:
                    same = (left.PortScpiRaw == right.PortScpiRaw);
                    break;
                case Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.IvI_Lxi_HiSlip:
                    same = (left.PortHiSlip == right.PortHiSlip);
                    break;
                default: // any other type of the same kind counts as the same service
                    same = true;
                    break;
            }

            return same;
        }
        #endregion
    }
}
