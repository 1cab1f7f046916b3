using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>A job-wide message carrying a value (JobMessage&lt;int&gt;: the new width of the right panel).</summary>
    public class JobMessage<T> : PubSubEvent<T>
    {
    }
}
