/*
 * Broadcasts topic messages through the communication coordinator and then calls a locally
 * registered callback for the same topic, if there is one. Each topic holds at most one callback;
 * to replace it, unregister first and then register again. The callback table is a concurrent
 * dictionary, so registration can happen while publishing runs.
 */
using System;
using System.Collections.Concurrent;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server
{
    public sealed class DefaultNotificationPublisher : INotificationPublisher
    {
        private readonly ConcurrentDictionary<string, Action<object>> mActions = new ConcurrentDictionary<string, Action<object>>();
        private readonly ILogger mLogger;
        private readonly ICommunicationCoordinator mCoordinator;

        public DefaultNotificationPublisher(ICommunicationCoordinator coordinator,
            ILoggerFactory loggerFactory)
        {
            if (coordinator == null)
                throw new ArgumentNullException(nameof(coordinator));
            mLogger = loggerFactory.CreateLogger(nameof(DefaultNotificationPublisher));
            mCoordinator = coordinator;
        }

        public void Publish(string topic, object data)
        {
            // An empty topic or null data is dropped without error. It is neither broadcast nor
            // passed to the callback.
            if (string.IsNullOrEmpty(topic) || data == null)
                return;

            // The topic becomes the message method and the data is wrapped in a
            // CommunicationDataBody.
            var response = new CommunicationResponse()
            {
                Method = topic,
                Body = new CommunicationDataBody()
                {
                    Data = data
                }
            };
            // The message is handed to the coordinator first. The local callback is invoked only
            // after Run returns.
            mCoordinator.Run(async (c) => await c.PublishAsync(response));
            if (mActions.TryGetValue(topic, out Action<object> action))
                action?.Invoke(data);
        }

        public void RegisterPublishAction(string topic, Action<object> action)
        {
            // TryAdd leaves an existing callback in place, so a second registration for the same
            // topic is ignored.
            mActions.TryAdd(topic, action);
        }

        public void UnregisterPublishAction(string topic)
        {
            // Removing a topic that has no callback does nothing.
            mActions.TryRemove(topic, out _);
        }
    }
}
