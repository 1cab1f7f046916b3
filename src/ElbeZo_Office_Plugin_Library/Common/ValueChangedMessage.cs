using ElbeZo_Office_Plugin_Library.Model;
using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Published when a value of a field changed.</summary>
    public class ValueChangedMessage : PubSubEvent<VPObject>
    {
    }
}
