/*
 * Sets or resets a named event through WindowsEventController so that waiters on that event are
 * signalled. Each Notify call opens the event by name with full access, applies the action, logs
 * the outcome and disposes the controller. The event is only opened, never created, so it must
 * already exist under that name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ConnectionExpert.Native;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server
{
    public sealed class DefaultServerEventNotifier : IServerEventNotifier
    {
        /// <inheritdoc cref="IServerEventNotifier.Notify"/>
        public bool Notify(ServerEventAction action, string eventName)
        {
            var rc = false;
            using (var controller = new WindowsEventController(eventName))
            {
                // If the open fails, nothing is signalled and Notify returns false.
                if (controller.OpenEvent(EventAccessPriviledge.AllPriviledge, false))
                {
                    // An action other than Set or Reset leaves rc false, so it is logged as a
                    // failure.
                    switch (action)
                    {
                        case ServerEventAction.Set:
                            rc = controller.SetEvent();
                            // This debug line is written whether or not SetEvent succeeded; a
                            // failure is reported separately below.
                            mLogger.LogDebug($"Send set notification for {eventName}");
                            break;
                        case ServerEventAction.Reset:
                            rc = controller.ResetEvent();
                            mLogger.LogDebug($"Send reset notification for {eventName}");
                            break;
                    }

                    if (!rc)
                        mLogger.LogError($"{action} Event '{eventName}' failed.");
                }
                else
                    mLogger.LogError($"Open Event '{eventName}' failed.");
            }
            return rc;
        }

        public DefaultServerEventNotifier(ILoggerFactory loggerFactory)
        {
            if (loggerFactory == null)
                throw new ArgumentNullException(nameof(loggerFactory));
            // Log entries use IServerEventNotifier as their category.
            mLogger = loggerFactory.CreateLogger<IServerEventNotifier>();
        }

        private readonly ILogger mLogger;
    }
}
