/*
 * Records formatted diagnostic messages in a fixed-size ring of reusable entries, each stamped
 * with the ticks of a stopwatch started when the ring is created. GetInstance with a size builds
 * the ring. GetInstance with an existing log builds a child that has no entries of its own and
 * writes into its parent's ring under its own prefix. Stamp claims the next slot with a lock-free
 * compare-and-swap on the shared index and then fills it, so concurrent callers get different
 * slots within one lap. Dump walks the ring from oldest to newest and hands each formatted line to
 * a writer the caller supplies; Clear rewinds the ring.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

namespace Keysight.CommunicationsFabric.Protocol
{
    class TimeLog
    {

        /// <summary>
        /// Index of the next slot to write. It is volatile because Stamp advances it from any
        /// thread through Interlocked, while Dump reads it without a lock.
        /// </summary>
        volatile int index;
        /// <summary>
        /// Set once the index has rolled from the last slot back to zero. It tells Dump that every
        /// slot holds data and that the oldest entry sits at index.
        /// </summary>
        volatile bool wrapped;

        /// <summary>
        /// Entry times are this stopwatch's raw ticks, counted from creation of the ring; they are
        /// converted to seconds only when an entry is formatted.
        /// </summary>
        private readonly Stopwatch stopWatch = new Stopwatch();
        int size;
        LogEntry[] entries;
        /// <summary>
        /// When set, Stamp uses this log's ring, index and clock instead. A child made by the
        /// second GetInstance has no entries or size of its own.
        /// </summary>
        TimeLog parent;

        /// <summary>
        /// Shared by all logs: when true, every Stamp also echoes its entry to the console at once.
        /// </summary>
        static bool logImmediate;

        public static bool LogImmediate
        {
            get { return TimeLog.logImmediate; }
            set { TimeLog.logImmediate = value; }
        }

        /// <summary>
        /// Written in parentheses on each entry, so several children sharing one ring stay
        /// distinguishable.
        /// </summary>
        string prefix;

        public string Prefix
        {
            get { return prefix; }
            set { this.prefix = value; }
        }

        /// <summary>
        /// Protected so that instances come only from the GetInstance factories or from subclasses.
        /// </summary>
        protected TimeLog()
        {
        }

        /// <summary>
        /// Every slot is allocated up front, so Stamp only overwrites fields and never allocates an
        /// entry. logSize should be at least one, because the first Stamp always writes entries[0].
        /// </summary>
        public static TimeLog GetInstance(Int32 logSize, string prefix)
        {
            TimeLog timeLog = new TimeLog();
            timeLog.stopWatch.Start();
            timeLog.Prefix = prefix;
            timeLog.size = logSize;
            timeLog.entries = new LogEntry[logSize];
            for (int i = 0; i < logSize; i++)
            {
                timeLog.entries[i] = new LogEntry();
            }
            return timeLog;
        }

        /// <summary>
        /// The child shares the parent's ring, clock and index through Stamp; only Prefix differs.
        /// Dump and Clear act on the child's own fields.
        /// </summary>
        public static TimeLog GetInstance(TimeLog timeLog, string prefix)
        {
            TimeLog newLog = new TimeLog()
            {
                Prefix = prefix,
                parent = timeLog,
            };
            return newLog;
        }

        /// <summary>
        /// The shorter overloads pad missing arguments with null. FormatEntry treats all-null
        /// arguments as a plain message, and formats any single null argument as an empty string.
        /// </summary>
        public virtual void Stamp(String message)
        {
            Stamp(message, null, null, null, null);
        }

        public virtual void Stamp(String message, Object arg1)
        {
            Stamp(message, arg1, null, null, null);
        }

        public virtual void Stamp(String message, Object arg1, Object arg2)
        {
            Stamp(message, arg1, arg2, null, null);
        }

        public virtual void Stamp(String message, Object arg1, Object arg2, Object arg3)
        {
            Stamp(message, arg1, arg2, arg3, null);
        }

        public virtual void Stamp(String message, Object arg1, Object arg2, Object arg3, Object arg4)
        {
            // A child writes into its parent's ring, but the Prefix read below is still this
            // instance's own.
            TimeLog log = this;
            if (this.parent != null)
            {
                log = this.parent;
            }
            LogEntry[] entries = log.entries;

            int test;
            // Claims a slot: read the index, then try to advance it by one, or back to zero from
            // the last slot. If another thread moved the index first, the compare-exchange fails
            // and the loop retries with the fresh value. Example with size 4: callers get slots 0,
            // 1, 2 and 3, and the caller that takes 3 resets the index to 0 and marks the log
            // wrapped.
            while (true)
            {
                test = log.index;
                if (test != log.size - 1)
                {
                    if (Interlocked.CompareExchange(ref log.index, test + 1, test) == test)
                    {
                        break;
                    }
                }
                else
                {
                    log.wrapped = true;
                    if (Interlocked.CompareExchange(ref log.index, 0, test) == test)
                    {
                        break;
                    }
                }

            }

            // test is the slot this call won. Its fields are overwritten in place, replacing the
            // entry stored there one lap earlier.
            var entry = entries[test];

            // Ticks come from the owning log's stopwatch, so all children share one timeline.
            entry.SetTicks(log.stopWatch.ElapsedTicks);
            entry.SetPrefix(Prefix);
            entry.SetMessage(message);
            entry.SetArg1(arg1);
            entry.SetArg2(arg2);
            entry.SetArg3(arg3);
            entry.SetArg4(arg4);

            // The console text comes from LogEntry.ToString, which measures the delta from the
            // previously echoed entry.
            if (LogImmediate)
            {
                Console.WriteLine(entry);
            }
        }

        /// <summary>
        /// Reads the index once, so the walk has fixed bounds. Before wrapping it prints slots 0 to
        /// index-1. After wrapping it starts at index, the oldest surviving entry, and prints all
        /// size slots, moving ptr back to zero at the end. Example with size 4, wrapped, index 1:
        /// the order is 1, 2, 3, 0.
        /// </summary>
        public virtual void Dump(Action<String> writeMethod)
        {
            int local = this.index;
            int ptr = 0;
            int limit = local;

            if (wrapped)
            {
                ptr = local;
                limit = size;
            }

            Console.WriteLine("############# Time Log ##############");
            // Each line's delta is measured from the previously printed entry. The first line uses
            // its own time, so its delta is zero.
            long lastTime = 0;
            for (int i = 0; i < limit; i++)
            {
                LogEntry entry = this.entries[ptr];
                if (i == 0)
                {
                    lastTime = entry.GetTicks();
                }
                String dump = entry.FormatEntry(lastTime);
                writeMethod(dump);
                if (++ptr >= size)
                {
                    ptr = 0;
                }
                lastTime = entry.GetTicks();
            }
            // A changed index means Stamp ran during the walk, so some printed slots may have been
            // rewritten while they were read.
            if (local != this.index)
            {
                writeMethod("WARNING: Log entries added during dump");
            }
        }

        /// <summary>
        /// Only rewinds the index and the flag. Old entries stay in their slots, and Dump stops
        /// reaching them until later stamps overwrite them.
        /// </summary>
        public virtual void Clear()
        {
            this.index = 0;
            this.wrapped = false;
        }

        /// <summary>
        /// A mutable, reused slot holding a format string, up to four arguments and a tick time.
        /// Formatting is put off until the entry is dumped or echoed.
        /// </summary>
        private class LogEntry
        {
            /// <summary>
            /// Shared by all entries: the tick time of the last entry formatted through ToString,
            /// used as the base for the next echoed delta.
            /// </summary>
            static long lastTime;

            long time;
            string prefix;
            string format;
            object arg1;
            object arg2;
            object arg3;
            object arg4;

            public long GetTicks()
            {
                return time;
            }
            public void SetTicks(long value)
            {
                time = value;
            }
            public string GetPrefix()
            {
                return prefix;
            }
            public void SetPrefix(string value)
            {
                prefix = value;
            }
            public string GetMessage()
            {
                return format;
            }
            public void SetMessage(string value)
            {
                format = value;
            }
            public object GetArg1()
            {
                return arg1;
            }
            public void SetArg1(object value)
            {
                arg1 = value;
            }
            public object GetArg2()
            {
                return arg2;
            }
            public void SetArg2(object value)
            {
                arg2 = value;
            }
            public object GetArg3()
            {
                return arg3;
            }
            public void SetArg3(object value)
            {
                arg3 = value;
            }
            public object GetArg4()
            {
                return arg4;
            }
            public void SetArg4(object value)
            {
                arg4 = value;
            }

            /// <summary>
            /// Produces "seconds +delta (prefix) message", converting both times from stopwatch
            /// ticks through Stopwatch.Frequency, with six decimals. Example with a frequency of
            /// 10,000,000, ticks of 25,000,000 and last of 20,000,000: "2.500000 +0.500000 (prefix)
            /// message".
            /// </summary>
            public String FormatEntry(long last)
            {
                try
                {
                    string more;
                    // With no arguments the message is used as is, so braces in it are never
                    // parsed as format items.
                    if (GetArg1() == null && GetArg2() == null && GetArg3() == null && GetArg4() == null)
                    {
                        more = this.format;
                    }
                    else
                    {
                        more = String.Format(System.Globalization.CultureInfo.InvariantCulture, this.format, GetArg1() == null ? String.Empty : GetArg1(), GetArg2() == null ? String.Empty : GetArg2(), GetArg3() == null ? String.Empty : GetArg3(), GetArg4() == null ? String.Empty : GetArg4());
                    }
                    return String.Format(CultureInfo.InvariantCulture, "{0:F6} +{1:F6} ({2}) {3}", 1.0 * GetTicks() / (Stopwatch.Frequency), 1.0 * (GetTicks() - last) / Stopwatch.Frequency, GetPrefix(), more);
                }
                catch (Exception)
                {
                    // String.Format throws when the format does not match its arguments. The raw
                    // format is returned instead, so one bad entry does not stop a dump.
                    return this.format + " (Exception formatting)";
                }
            }

            public override string ToString()
            {
                string result = FormatEntry(lastTime);
                lastTime = GetTicks();
                return result;
            }
        }

    }
}
