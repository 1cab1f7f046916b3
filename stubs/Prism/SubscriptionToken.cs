// Stands in for Prism's SubscriptionToken (Prism.Events, Prism.Core).
using System;

namespace Prism.Events
{
    /// <summary>
    /// Unlike Prism's token, this one has no Dispose to unsubscribe.
    /// </summary>
    public class SubscriptionToken
    {
        internal SubscriptionToken(Delegate handler)
        {
            Handler = handler;
        }

        internal Delegate Handler { get; }
    }
}
