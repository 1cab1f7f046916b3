/*
 * Gives typed access to the assembly's embedded resources. Each property looks its name up through
 * one shared ResourceManager and returns a string or, for Show and Hide, a bitmap. GetString with
 * no culture argument uses the current UI culture, so the texts follow the user's language when a
 * matching satellite resource exists.
 */
using System.Drawing;
using System.Resources;

namespace ElbeZo_Office_Plugin_Library.Properties
{
    /// <summary>The strongly typed resources of Resources.resx (written by hand, as the build here does not generate them).</summary>
    public class Resources
    {
        private static ResourceManager _resourceManager;

        /// <summary>
        /// The manager is created on first use without a lock; if two threads race, each may build
        /// one, and the last assignment is kept.
        /// </summary>
        public static ResourceManager ResourceManager =>
            _resourceManager ?? (_resourceManager = new ResourceManager("ElbeZo_Office_Plugin_Library.Properties.Resources", typeof(Resources).Assembly));

        /// <summary>
        /// GetString returns null for a name the resources lack, so callers get null rather than an
        /// exception.
        /// </summary>
        public static string TextNoTemplateWasSelectedPleaseSelectOneFromList => ResourceManager.GetString("TextNoTemplateWasSelectedPleaseSelectOneFromList");

        public static string TextGenerateReport => ResourceManager.GetString("TextGenerateReport");

        public static string TextDeleting => ResourceManager.GetString("TextDeleting");

        public static string TextDeleteRecord => ResourceManager.GetString("TextDeleteRecord");

        public static string TextSpecifiedJobIsNotAvailablePleaseClickRefresh => ResourceManager.GetString("TextSpecifiedJobIsNotAvailablePleaseClickRefresh");

        public static string TextCannotBeUsedFromProtectedModeDownload => ResourceManager.GetString("TextCannotBeUsedFromProtectedModeDownload");

        public static string TextReadingDocumentProperties => ResourceManager.GetString("TextReadingDocumentProperties");

        public static string TextCannotBeUsedFromProtectedModeOpened => ResourceManager.GetString("TextCannotBeUsedFromProtectedModeOpened");

        public static string TextGettingValuerIDForJob => ResourceManager.GetString("TextGettingValuerIDForJob");

        public static string TextSettingMainRibbonControls => ResourceManager.GetString("TextSettingMainRibbonControls");

        public static string TextProcessingNamedRangesWorkbook => ResourceManager.GetString("TextProcessingNamedRangesWorkbook");

        public static string TextConstructingLeftRightPanels => ResourceManager.GetString("TextConstructingLeftRightPanels");

        /// <summary>
        /// GetObject returns null for a missing name, and the cast then gives null. A resource of
        /// another type throws InvalidCastException.
        /// </summary>
        public static Bitmap Show => (Bitmap)ResourceManager.GetObject("Show");

        public static Bitmap Hide => (Bitmap)ResourceManager.GetObject("Hide");
    }
}
