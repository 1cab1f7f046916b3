// Stands in for Prism's PubSubEvent<TPayload> (Prism.Events, Prism.Core): Publish calls the handlers on the
// publisher's thread.
using System;

namespace Prism.Events
{
    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return InternalSubscribe(action);
        }

        public void Unsubscribe(Action<TPayload> subscriber)
        {
            InternalUnsubscribe(subscriber);
        }

        public void Publish(TPayload payload)
        {
            foreach (var subscription in GetSubscriptions())
            {
                ((Action<TPayload>)subscription.Handler)(payload);
            }
        }
    }
}
