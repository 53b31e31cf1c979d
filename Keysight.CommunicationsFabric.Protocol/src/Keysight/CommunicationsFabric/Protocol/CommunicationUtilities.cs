// Helpers shared by the fabric's transports, handlers and directory.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Stateless helpers used across the fabric's transports, handlers and directory. The
    /// per-message counter class is nested inside it.
    /// </summary>
    internal static class CommunicationUtilities
    {
        /// <summary>
        /// One stopwatch, started when the class is first used. GetRelativeTimeMilliseconds counts
        /// from that moment and does not jump when the wall clock is changed.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        /// <summary>The first IPv4 address of this host, or the loopback address when it has none.</summary>
        public static string GetLocalIPAddress()
        {
            try
            {
                // Addresses are checked in the order DNS returns them, and the first InterNetwork
                // (IPv4) one wins, so IPv6 addresses are skipped. A SocketException from the
                // lookup falls through to the loopback result.
                foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return address.ToString();
                    }
                }
            }
            catch (SocketException)
            {
            }

            return IPAddress.Loopback.ToString();
        }

        /// <summary>Milliseconds on a monotonic clock; only differences are meaningful.</summary>
        public static long GetRelativeTimeMilliseconds()
        {
            return Clock.ElapsedMilliseconds;
        }

        public static void Sleep(long milliseconds)
        {
            // Clamps the long into int range. A negative value, including -1, becomes 0 and
            // returns at once, and 5000000000 is cut to int.MaxValue.
            Thread.Sleep((int)Math.Min(int.MaxValue, Math.Max(0L, milliseconds)));
        }

        public static bool WaitOne(WaitHandle handle, long milliseconds)
        {
            // Uses the same clamp as Sleep, so -1 polls once rather than waiting forever. Returns
            // false when the handle was not signalled in time.
            return handle.WaitOne((int)Math.Min(int.MaxValue, Math.Max(0L, milliseconds)));
        }

        /// <summary>Reads exactly count bytes; the stream ending first throws EndOfStreamException.</summary>
        public static byte[] ReadAll(Stream stream, int count)
        {
            var buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                // Read may return fewer bytes than asked for, so each pass asks only for the
                // remainder at offset done. For example, count 10 delivered as 4 and then 6
                // finishes after two reads.
                int read = stream.Read(buffer, done, count - done);
                // A zero return means the stream ended. The message gives the progress, e.g.
                // "Stream ended after 4 of 10 bytes"; a count of 0 skips the loop and returns an
                // empty array.
                if (read <= 0)
                {
                    throw new EndOfStreamException("Stream ended after " + done.ToString(CultureInfo.InvariantCulture) + " of " + count.ToString(CultureInfo.InvariantCulture) + " bytes");
                }

                done += read;
            }

            return buffer;
        }

        public static byte[] ReadAllBytes(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                // Copies from the source's current position to its end. ToArray copies the bytes
                // out before the MemoryStream is disposed.
                Copy(stream, copy);
                return copy.ToArray();
            }
        }

        public static void Copy(Stream source, Stream target)
        {
            source.CopyTo(target);
        }

        public static bool ArrayEquals(byte[] first, byte[] second)
        {
            // When either array is null or the lengths differ, reference equality decides. Two
            // nulls are equal, a null and an array are not, and arrays of different lengths are
            // not.
            if (first == null || second == null || first.Length != second.Length)
            {
                return first == second;
            }

            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Gives a topic the /p/ form that published messages carry as their full path.</summary>
        public static string FixTopic(string topic)
        {
            if (topic.StartsWith("/p/", StringComparison.Ordinal))
            {
                return topic;
            }

            // "a/b" and "/a/b" both become "/p/a/b". An empty topic throws at topic[0].
            return topic[0] == '/' ? "/p" + topic : "/p/" + topic;
        }

        /// <summary>Asks the link web service for the mLink connection info (a JSON map).</summary>
        public static ArgMap FetchWebLinkInfo(string url)
        {
            try
            {
                using (var client = new WebClient())
                {
                    // The response body is decoded as JSON into a map. Only WebException is
                    // translated below; any other exception propagates unchanged.
                    return new ArgMap(Json.DecodeToMap(client.DownloadString(url)));
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                // Only an HTTP 401 or 403 response marks the failure as refused. Errors with no
                // HTTP response, such as timeouts or name lookup failures, and all other status
                // codes count as plain failures.
                bool refused = response != null && (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden);
                throw new KfJsonException("Link info request failed: " + ex.Message, refused);
            }
        }

        /// <summary>Counts messages by kind for the &lt;debug&gt; Counters service.</summary>
        internal class MessageCounter
        {
            private long services;
            private long publishes;
            private long managerMessages;

            public void RecordMessageReceived(RawMessage message)
            {
                // Any type other than publish or manager-to-manager is counted as a service
                // message.
                switch (message.MessageType)
                {
                    case MessageType.PublishSubscribe:
                        // Interlocked keeps the counts exact when several delivery threads record
                        // messages at once.
                        Interlocked.Increment(ref publishes);
                        break;
                    case MessageType.ManagerToManager:
                        Interlocked.Increment(ref managerMessages);
                        break;
                    default:
                        Interlocked.Increment(ref services);
                        break;
                }
            }

            public ArgMap Get()
            {
                // Each counter is read atomically but separately, so the three values are not one
                // consistent snapshot.
                return new ArgMap
                {
                    { "service", Interlocked.Read(ref services) },
                    { "publish", Interlocked.Read(ref publishes) },
                    { "manager", Interlocked.Read(ref managerMessages) },
                };
            }
        }
    }

    /// <summary>A blocking first-in first-out queue.</summary>
    internal class WorkQueue<T>
    {
        private readonly System.Collections.Generic.Queue<T> items = new System.Collections.Generic.Queue<T>();

        public void Enqueue(T item)
        {
            lock (items)
            {
                items.Enqueue(item);
                // Pulse wakes one waiting Dequeue for each item added.
                Monitor.Pulse(items);
            }
        }

        /// <summary>Waits up to timeoutMilliseconds (Timeout.Infinite for ever) for an item; throws TimeoutException when none came.</summary>
        public T Dequeue(int timeoutMilliseconds)
        {
            lock (items)
            {
                // The count is re-checked after each wake because another consumer may have taken
                // the item first. Each Wait starts the full timeout over, so the total wait can
                // exceed it.
                while (items.Count == 0)
                {
                    // Wait releases the lock while blocked and reacquires it before returning.
                    // False means the time ran out without a pulse.
                    if (!Monitor.Wait(items, timeoutMilliseconds))
                    {
                        throw new TimeoutException("No work queued");
                    }
                }

                return items.Dequeue();
            }
        }
    }

    /// <summary>Runs the work given to it one item at a time, in order, on pool threads.</summary>
    internal class TaskWorker
    {
        private readonly string name;
        private readonly System.Collections.Generic.Queue<Action> work = new System.Collections.Generic.Queue<Action>();
        private readonly Logger logger;
        /// <summary>
        /// True from the moment Run is handed off until Run finds the queue empty. It is only read
        /// and written under the work lock.
        /// </summary>
        private bool running;

        public TaskWorker(string name)
        {
            this.name = name;
            logger = LogManager.GetLogger("TaskWorker-" + name);
        }

        public void AddWork(Action action)
        {
            lock (work)
            {
                work.Enqueue(action);
                // A Run already scheduled will pick this item up. Only an AddWork on an idle
                // worker starts a new Run, which keeps the items one at a time and in order.
                if (running)
                {
                    return;
                }

                running = true;
            }

            MThreadPool.QueueUserWorkItem(Run, name);
        }

        private void Run()
        {
            while (true)
            {
                Action next;
                lock (work)
                {
                    // running is cleared under the same lock AddWork checks. An item added just
                    // after this point therefore sees running false and starts a fresh Run instead
                    // of being stranded.
                    if (work.Count == 0)
                    {
                        running = false;
                        return;
                    }

                    next = work.Dequeue();
                }

                // An exception is logged and the loop moves on to the next item, so one failing
                // action does not halt the worker.
                try
                {
                    next();
                }
                catch (Exception ex)
                {
                    logger.Error("Exception in work item of " + name, ex);
                }
            }
        }
    }
}
