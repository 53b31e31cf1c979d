/*
 * Runs callbacks on worker threads that share one blocking WorkQueue. Each QueueUserWorkItem call
 * raises busyThreadCount and enqueues the item, and when busy items outnumber threads,
 * CreateThread adds a worker. Each worker loops in ThreadEntry, dequeuing and running items and
 * lowering the busy count after each one, whether it completed or threw. Workers are numbered in
 * creation order, and with pooledThreadLimit at 0 every worker created is a dedicated background
 * thread rather than a system ThreadPool item.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Creates threads as needed to respond to user events.
    /// Tracks number of threads available and count of requests
    /// if needed it calls ThreadPool.
    /// </summary>
    internal static class MThreadPool
    {
        #region Private static data

        public static TimeLog AddLog { get; set; }

        // Current number of threads
        public static int ThreadCount
        {
            get { return threadCount; }
        }

        /// <summary>
        /// Thread count minus the items running or queued.
        /// </summary>
        internal static int ThreadsAvailable
        {
            get { return threadCount - busyThreadCount; }
        }

        /// <summary>
        /// Queues the growth itself as a work item, so the caller does not wait. From a cold start
        /// with 4, queuing raises busy to 1 and creates worker #1, which runs this loop and creates
        /// #2 to #4.
        /// </summary>
        public static void CreateInitialThreads(int initialNumberOfThreads)
        {
            QueueUserWorkItem(delegate
            {
                while (initialNumberOfThreads > threadCount)
                {
                    CreateThread();
                }
            });
        }

        public static void QueueUserWorkItem(Action callback)
        {
            // Busy is counted before enqueuing, so the decrement made after a worker finishes the
            // item always follows this increment. A thread is created only when running and queued
            // items exceed the thread count.
            int busy = Interlocked.Increment(ref busyThreadCount);
            workerThreadQueue.Enqueue(new WorkItem(callback, null));
            if (busy > threadCount)
            {
                CreateThread();
            }
        }

        public static void QueueUserWorkItem(Action callback, string threadName)
        {
            // threadName labels only this item's error log entry; the thread keeps its own Name.
            int busy = Interlocked.Increment(ref busyThreadCount);
            workerThreadQueue.Enqueue(new WorkItem(callback, threadName));
            if (busy > threadCount)
            {
                CreateThread();
            }
        }

        private static void CreateThread()
        {
            // The incremented count serves as both the new worker's number and its name suffix.
            int newThreadCount = Interlocked.Increment(ref threadCount);
            if (newThreadCount > pooledThreadLimit)
            {
                var thread = new Thread(ThreadEntry);
                thread.IsBackground = true;
                thread.Name = string.Format(CultureInfo.InvariantCulture, "MThreadPool#{0}", newThreadCount);
                thread.Start(newThreadCount);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(ThreadEntry, newThreadCount);
            }
        }

        private static void ThreadEntry(object state)
        {
            int id = (int)state;
            Thread thread = Thread.CurrentThread;
            string threadName = thread.Name;
            // Workers loop until an abort is requested, and Dequeue with Timeout.Infinite blocks
            // idle workers.
            while ((thread.ThreadState & ThreadState.AbortRequested) == 0)
            {
                try
                {
                    WorkItem callbackInfo = workerThreadQueue.Dequeue(Timeout.Infinite);
                    if (callbackInfo.threadName != null)
                    {
                        threadName = callbackInfo.threadName;
                    }

                    if (callbackInfo.callback != null)
                    {
                        callbackInfo.callback();
                    }
                }
                catch (Exception ex)
                {
                    // A callback's exception is logged with the worker number and item label, and
                    // the worker continues with the next item.
                    logger.Error(string.Format(CultureInfo.InvariantCulture, "Exception in worker #{0}, name={1}: ", id, threadName), ex);
                }

                // Restores the label for the next item and marks this item as done.
                threadName = thread.Name;
                Interlocked.Decrement(ref busyThreadCount);
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Needed due to use of ConditionalAttribute on Logger methods")]
        private static readonly Logger logger = LogManager.GetLogger("MThreadPool");

        /// <summary>
        /// Single queue shared by all workers; any worker may take any item.
        /// </summary>
        private static readonly WorkQueue<WorkItem> workerThreadQueue = new WorkQueue<WorkItem>();

        // Number of threads that are busy or have work queued
        private static volatile int busyThreadCount;

        private static volatile int threadCount;

        // Threads up to this count run on the system ThreadPool, later ones get a dedicated thread
        private static int pooledThreadLimit = 0;

        /// <summary>
        /// Pairs a callback with an optional log label; a null callback is skipped.
        /// </summary>
        private struct WorkItem
        {
            public readonly Action callback;
            public readonly string threadName;

            public WorkItem(Action _callback, string _threadName)
            {
                callback = _callback;
                threadName = _threadName;
            }
        }
        #endregion
    }
}
