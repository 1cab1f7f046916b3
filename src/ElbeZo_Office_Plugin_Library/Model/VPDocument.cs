using System.Collections.Generic;

namespace ElbeZo_Office_Plugin_Library.Model
{
    /// <summary>A document of the job, one image file a page.</summary>
    public class VPDocument : VPObject
    {
        public VPDocument(IEnumerable<string> pagePaths)
        {
            AllPagesPaths = new List<string>(pagePaths);
        }

        public IEnumerable<string> AllPagesPaths { get; }
    }
}
