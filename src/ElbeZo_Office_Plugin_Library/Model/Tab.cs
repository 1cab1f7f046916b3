using System.Collections.Generic;

namespace ElbeZo_Office_Plugin_Library.Model
{
    /// <summary>A tab of the data-entry template, or one record of a sub-object (KeyID = the record key).</summary>
    public class Tab : VPObject
    {
        public int DisplayPosition { get; set; }
        public string ParentTabID { get; set; }
        public List<VPObject> Children { get; } = new List<VPObject>();
    }
}
