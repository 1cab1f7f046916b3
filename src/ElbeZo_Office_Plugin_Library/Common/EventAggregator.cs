/*
 * Holds one shared Prism event aggregator that all publishers and subscribers use.
 */
namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>The application-wide message bus.</summary>
    public static class EventAggregator
    {
        public static readonly Prism.Events.IEventAggregator ev = new Prism.Events.EventAggregator();
    }
}
