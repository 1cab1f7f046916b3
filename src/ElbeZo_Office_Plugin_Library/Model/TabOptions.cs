/*
 * Plain settings of a tab: name, position, ID and parent tab ID, with no behaviour.
 */
namespace ElbeZo_Office_Plugin_Library.Model
{
    public class TabOptions
    {
        public string DisplayName { get; set; }
        public int DisplayPosition { get; set; }
        public string ID { get; set; }
        public string ParentTabID { get; set; }
    }
}
