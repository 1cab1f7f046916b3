/*
 * Wraps one job's list of photos or documents for the edit panel and turns a finished drag into an
 * event-aggregator message. One item goes out as an ImageDraggedMessage, and several as a
 * MultipleImageDraggedMessage that carries a new list built from the selection.
 */
using System.Collections.Generic;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel
{
    /// <summary>The photos (or documents) of a job; dragging them onto the sheet inserts them at the selected cell.</summary>
    public class PhotosVM : ViewModelBase
    {
        public PhotosVM(string jobId, List<VPObject> items, EditPanelVM owner)
        {
            JobId = jobId;
            // The list is kept as given and not copied.
            Items = items;
            Owner = owner;
        }

        public string JobId { get; }
        public List<VPObject> Items { get; }
        public EditPanelVM Owner { get; }
        public EditorModel EditorModel { get; set; }

        public void Insert(IList<VPObject> selected)
        {
            // An empty selection publishes nothing.
            if (selected.Count == 1)
            {
                EventAggregator.ev.GetEvent<ImageDraggedMessage>().Publish(selected[0]);
            }
            else if (selected.Count > 1)
            {
                EventAggregator.ev.GetEvent<MultipleImageDraggedMessage>().Publish(selected.ToList());
            }
        }
    }
}
