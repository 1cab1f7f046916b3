using System.Drawing;
using System.Resources;

namespace TalvaVex.Properties
{
    /// <summary>The strongly typed resources of Resources.resx (written by hand, as the build here does not generate them).</summary>
    internal class Resources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager =>
            _resourceManager ?? (_resourceManager = new ResourceManager("TalvaVex.Properties.Resources", typeof(Resources).Assembly));

        internal static string TextAdd => ResourceManager.GetString("TextAdd");

        internal static string TextDelete => ResourceManager.GetString("TextDelete");

        internal static Bitmap QA => (Bitmap)ResourceManager.GetObject("QA");

        internal static Bitmap export => (Bitmap)ResourceManager.GetObject("export");

        internal static Bitmap Loading_0 => (Bitmap)ResourceManager.GetObject("Loading_0");
    }
}
