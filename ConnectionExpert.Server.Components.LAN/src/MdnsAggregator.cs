/*
 * Buffers mDNS records per source key, so that bursts of announcements from the same instrument
 * are released to MDnsWatcher in batches. Sources with queued records are kept in the active
 * dictionary, and sources already drained are kept in the inactive one. A drained source returns
 * to the active dictionary when QueueRecord reports it has woken. Both dictionaries are guarded by
 * one lock, because AddRecord runs on browser event threads while GetAndResetDueRecords runs on
 * the handler thread. The shared ManualResetEvent is passed to each MdnsSource.
 */
using System.Collections.Generic;
using System.Threading;

namespace ConnectionExpert.Server.Components.LAN
{       

    public class MdnsAggregator
    {
        /// <summary>
        /// Guards both dictionaries. Each public method holds it for its whole body.
        /// </summary>
        private object m_lock;
        private ManualResetEvent m_dueEvent;
        private Dictionary<string, MdnsSource> m_activeInstruments;
        private Dictionary<string, MdnsSource> m_inactiveInstruments;
        public MdnsAggregator(System.Threading.ManualResetEvent dueEvent)
        {
            m_lock = new object();
            m_dueEvent = dueEvent;
            m_activeInstruments = new Dictionary<string, MdnsSource>();
            m_inactiveInstruments = new Dictionary<string, MdnsSource>();
        }

        public void AddRecord(mDNSRecord record)
        {
            string sourceKey = MdnsSource.CalculateSourceKey(record);
            lock (m_lock)
            {
                MdnsSource source = null;
                if (m_activeInstruments.ContainsKey(sourceKey))
                {
                    source = m_activeInstruments[sourceKey];
                    source.QueueRecord(record);
                    return;
                }
                // If an inactive source rejects the record because QueueRecord returns false, the
                // source stays inactive and the record is not queued anywhere.
                if (m_inactiveInstruments.ContainsKey(sourceKey))
                {
                    source = m_inactiveInstruments[sourceKey];
                    if (source.QueueRecord(record)) // In case a zombie pops back to life
                    {
                        m_activeInstruments[sourceKey] = source;
                        m_inactiveInstruments.Remove(sourceKey);
                        return;
                    }
                }
                else
                {
                    // The first record from a key creates an active source that shares the
                    // watcher's event.
                    source = new MdnsSource(sourceKey, m_dueEvent);
                    m_activeInstruments[sourceKey] = source;
                    source.QueueRecord(record);
                }
            }
        }

        /// <summary>
        /// Only active sources that are due give up their records. A drained source moves to the
        /// inactive dictionary unless IsZombie is true, in which case it is dropped from both
        /// dictionaries.
        /// </summary>
        public List<mDNSRecord> GetAndResetDueRecords()
        {
            List<mDNSRecord> records = new List<mDNSRecord>();
            lock (m_lock)
            {
                List<string> expiredKeys = new List<string>();
                foreach (string key in m_activeInstruments.Keys)
                {
                    MdnsSource source = m_activeInstruments[key];
                    if (source.IsDue)
                    {
                        records.AddRange(source.GetAndResetDueRecords());
                        if (!source.IsZombie())
                        {
                            m_inactiveInstruments[key] = source;
                        }
                        expiredKeys.Add(key);
                    }
                }
                // Keys are removed after the loop, because a Dictionary cannot be changed while
                // its Keys collection is being enumerated.
                foreach (string key in expiredKeys)
                {
                    m_activeInstruments.Remove(key);
                }
            }
            return records;
        }

        public void Clear()
        {
            lock (m_lock)
            {
                m_activeInstruments.Clear();
                m_inactiveInstruments.Clear();
            }
        }
    }
}
