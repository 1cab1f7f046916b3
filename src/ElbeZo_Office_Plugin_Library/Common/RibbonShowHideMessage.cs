using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Published when the panels are shown or hidden.</summary>
    public class RibbonShowHideMessage : PubSubEvent<bool>
    {
    }
}
