/*
 * Holds the state behind one job's edit panel: the field editor, the photo and document lists, a
 * message line, and whether the lists are shown. Showing or hiding the lists publishes the panel
 * width to use as a JobMessage<int> through the event aggregator.
 */
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel
{
    /// <summary>The right panel of a workbook: the field editor, the photos and the documents.</summary>
    public class EditPanelVM : ViewModelBase
    {
        private const string UploadErrorText = "The report could not be uploaded to the server.";
        private string _message;
        private bool _showPhotos;

        public EditPanelVM(string jobId)
        {
            JobId = jobId;
            // Only the editor is created here. PhotosVM and DocumentsVM stay null until they are
            // assigned, and the view's drag handler checks for null.
            EditorVM = new EditorVM();
        }

        public string JobId { get; }
        public EditorVM EditorVM { get; set; }
        public PhotosVM PhotosVM { get; set; }
        public PhotosVM DocumentsVM { get; set; }

        /// <summary>Width of the panel in pixels; twice that while the photos are shown.</summary>
        public int PanelWidth { get; set; } = 320;

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value); }
        }

        public bool ShowPhotos
        {
            get { return _showPhotos; }
            // Unlike Message, this setter notifies and publishes even when the value does not
            // change. Example: with PanelWidth 320, true publishes 640 and false publishes 320.
            set
            {
                _showPhotos = value;
                OnPropertyChanged();
                EventAggregator.ev.GetEvent<JobMessage<int>>().Publish(value ? PanelWidth * 2 : PanelWidth);
            }
        }

        public void ShowMessageUploadServerError()
        {
            Message = UploadErrorText;
        }
    }
}
