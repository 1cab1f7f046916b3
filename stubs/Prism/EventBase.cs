// Stands in for Prism's EventBase (Prism.Events, Prism.Core): the subscriptions of one event.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
    public abstract class EventBase
    {
        private readonly List<SubscriptionToken> _subscriptions = new List<SubscriptionToken>();

        protected SubscriptionToken InternalSubscribe(Delegate handler)
        {
            // Holds the handler strongly, whereas Prism's default subscription keeps only a weak
            // reference to it.
            var token = new SubscriptionToken(handler);
            lock (_subscriptions)
            {
                _subscriptions.Add(token);
            }
            return token;
        }

        protected void InternalUnsubscribe(Delegate handler)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => Equals(s.Handler, handler));
            }
        }

        protected SubscriptionToken[] GetSubscriptions()
        {
            lock (_subscriptions)
            {
                return _subscriptions.ToArray();
            }
        }
    }
}
