using System.Collections.Generic;
using ElbeZo_Office_Plugin_Library.Model;
using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Published when several photos or documents were dragged onto the sheet.</summary>
    public class MultipleImageDraggedMessage : PubSubEvent<List<VPObject>>
    {
    }
}
