using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Published when a saved report could not be uploaded.</summary>
    public class FileUploadErrorMessage : PubSubEvent<bool>
    {
    }
}
