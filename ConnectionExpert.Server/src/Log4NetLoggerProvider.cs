/*
 * Hands out log4net adapters and caches one per logger name, so repeated requests for the same
 * name share an instance.
 */
using Connectivity.Common;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ConnectionExpert.Server
{
	public class Log4NetLoggerProvider : ILoggerProvider
	{
		private IDictionary<string, ILogger> mLoggers = new ConcurrentDictionary<string, ILogger>();

		public ILogger CreateLogger(string name)
		{
			// The unlocked check skips the lock for names already cached, and the second check
			// inside the lock stops two threads from each creating an adapter for the same name.
			if (!mLoggers.ContainsKey(name))
			{
				lock (mLoggers)
				{
					if (!mLoggers.ContainsKey(name))
					{
						mLoggers[name] = new Log4NetAdapter(name);
					}
				}
			}

			return mLoggers[name];
		}

		public void Dispose()
		{
			mLoggers.Clear();
			mLoggers = null;
		}
	}
}
