// Stand-in for Prism's Microsoft.Practices.Prism.PubSubEvents: an event
// aggregator handing out one event object per event type; subscribers get each published payload on
// the publisher's thread, the UI thread (the SynchronizationContext the aggregator was made on, if any)
// or a pool thread. Subscribers are held by strong references.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Practices.Prism.PubSubEvents
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    /// <summary>
    /// Unlike Prism's token, this one is not IDisposable, so it cannot unsubscribe itself; a
    /// subscription is removed only through Unsubscribe.
    /// </summary>
    public sealed class SubscriptionToken : IEquatable<SubscriptionToken>
    {
        private readonly Guid mToken = Guid.NewGuid();

        public bool Equals(SubscriptionToken other)
        {
            return other != null && mToken == other.mToken;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SubscriptionToken);
        }

        public override int GetHashCode()
        {
            return mToken.GetHashCode();
        }
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> mEvents = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext mSyncContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (mEvents)
            {
                if (!mEvents.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType { SynchronizationContext = mSyncContext };
                    mEvents[typeof(TEventType)] = existing;
                }

                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
        private readonly List<Subscription> mSubscriptions = new List<Subscription>();

        public SynchronizationContext SynchronizationContext { get; set; }

        protected SubscriptionToken InternalSubscribe(Subscription subscription)
        {
            lock (mSubscriptions)
            {
                mSubscriptions.Add(subscription);
            }

            return subscription.Token;
        }

        protected void InternalPublish(object payload)
        {
            Subscription[] subscriptions;
            lock (mSubscriptions)
            {
                subscriptions = mSubscriptions.ToArray();
            }

            foreach (var subscription in subscriptions)
            {
                subscription.Invoke(payload, SynchronizationContext);
            }
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (mSubscriptions)
            {
                mSubscriptions.RemoveAll(s => s.Token.Equals(token));
            }
        }

        protected void InternalUnsubscribe(Delegate action)
        {
            lock (mSubscriptions)
            {
                var found = mSubscriptions.FirstOrDefault(s => Equals(s.Action, action));
                if (found != null)
                {
                    mSubscriptions.Remove(found);
                }
            }
        }

        protected bool InternalContains(Delegate action)
        {
            lock (mSubscriptions)
            {
                return mSubscriptions.Any(s => Equals(s.Action, action));
            }
        }

        protected class Subscription
        {
            private readonly Action<object> mInvoke;
            private readonly Func<object, bool> mFilter;
            private readonly ThreadOption mThreadOption;

            public Subscription(Delegate action, Action<object> invoke, Func<object, bool> filter, ThreadOption threadOption)
            {
                Action = action;
                mInvoke = invoke;
                mFilter = filter;
                mThreadOption = threadOption;
            }

            public Delegate Action { get; }

            public SubscriptionToken Token { get; } = new SubscriptionToken();

            public void Invoke(object payload, SynchronizationContext context)
            {
                if (mFilter != null && !mFilter(payload))
                {
                    return;
                }

                switch (mThreadOption)
                {
                    // With no SynchronizationContext, a UIThread subscriber falls through to the
                    // default case and runs on the publisher's thread in this stub, whereas Prism
                    // throws InvalidOperationException when such a subscription is made.
                    case ThreadOption.UIThread when context != null:
                        context.Post(p => mInvoke(p), payload);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => mInvoke(payload));
                        break;
                    default:
                        mInvoke(payload);
                        break;
                }
            }
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return Subscribe(action, ThreadOption.PublisherThread, false, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            return Subscribe(action, threadOption, false, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive)
        {
            return Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            return Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);
        }

        /// <summary>
        /// keepSubscriberReferenceAlive is ignored here, so every subscription holds its action by
        /// a strong reference, whereas Prism holds only a weak reference when the flag is false.
        /// </summary>
        public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return InternalSubscribe(new Subscription(action, p => action((TPayload)p),
                filter == null ? (Func<object, bool>)null : p => filter((TPayload)p), threadOption));
        }

        public virtual void Publish(TPayload payload)
        {
            InternalPublish(payload);
        }

        public virtual void Unsubscribe(Action<TPayload> subscriber)
        {
            InternalUnsubscribe(subscriber);
        }

        public virtual bool Contains(Action<TPayload> subscriber)
        {
            return InternalContains(subscriber);
        }
    }
}
