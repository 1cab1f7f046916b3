// Stands in for Prism's IEventAggregator (Prism.Events, Prism.Core).
namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }
}
