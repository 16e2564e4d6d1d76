// Stand-in for Prism (Prism.Events): event aggregator and pub/sub events keeping weak references to subscribers, handlers run on the publisher's thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Prism.Events
{
    /// <summary>
    /// Keeps one event object per type and calls live subscribers on the publisher's thread. There
    /// are no ThreadOption, filter or keep-alive overloads of Subscribe as in Prism.
    /// </summary>
    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEvent), out var found))
                {
                    found = new TEvent();
                    _events[typeof(TEvent)] = found;
                }
                return (TEvent)found;
            }
        }
    }

    /// <summary>
    /// Unlike Prism's token, this one is not IDisposable and cannot unsubscribe: only Unsubscribe
    /// with the same delegate removes a handler.
    /// </summary>
    public class SubscriptionToken
    {
    }

    public abstract class EventBase
    {
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        protected SubscriptionToken Add(Delegate action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            var subscription = new Subscription(action);
            lock (_subscriptions)
            {
                _subscriptions.Add(subscription);
            }
            return subscription.Token;
        }

        protected void Remove(Delegate action)
        {
            lock (_subscriptions)
            {
                // Removes every subscription of that delegate, where Prism removes only the first
                // match.
                _subscriptions.RemoveAll(s => s.Matches(action));
            }
        }

        // Live handlers, as delegates of the subscribed type; subscriptions whose target was collected are dropped.
        protected List<Delegate> LiveHandlers()
        {
            lock (_subscriptions)
            {
                var handlers = _subscriptions.Select(s => s.GetHandler()).ToList();
                _subscriptions.RemoveAll(s => !s.IsAlive);
                return handlers.Where(h => h != null).ToList();
            }
        }

        private sealed class Subscription
        {
            private readonly WeakReference _target;
            private readonly Delegate _strong;
            private readonly MethodInfo _method;
            private readonly Type _delegateType;

            public Subscription(Delegate action)
            {
                _method = action.Method;
                _delegateType = action.GetType();
                if (action.Target == null)
                {
                    _strong = action;
                }
                else
                {
                    _target = new WeakReference(action.Target);
                }
            }

            public SubscriptionToken Token { get; } = new SubscriptionToken();

            public bool IsAlive => _strong != null || _target.IsAlive;

            public bool Matches(Delegate action) =>
                action.Method == _method && (_strong != null ? action.Target == null : ReferenceEquals(_target.Target, action.Target));

            public Delegate GetHandler()
            {
                if (_strong != null)
                {
                    return _strong;
                }
                var target = _target.Target;
                return target == null ? null : Delegate.CreateDelegate(_delegateType, target, _method);
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action) => Add(action);

        public void Unsubscribe(Action action) => Remove(action);

        public void Publish()
        {
            foreach (Action handler in LiveHandlers())
            {
                handler();
            }
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action) => Add(action);

        public void Unsubscribe(Action<TPayload> action) => Remove(action);

        public void Publish(TPayload payload)
        {
            foreach (Action<TPayload> handler in LiveHandlers())
            {
                handler(payload);
            }
        }
    }
}
