using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Published when the real-time connection must be restarted.</summary>
    public class SignalRReconnectMessage : PubSubEvent<bool>
    {
    }
}
