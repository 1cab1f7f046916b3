using ElbeZo_Office_Plugin_Library.Model;
using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Published when a photo or document was dragged onto the sheet.</summary>
    public class ImageDraggedMessage : PubSubEvent<VPObject>
    {
    }
}
