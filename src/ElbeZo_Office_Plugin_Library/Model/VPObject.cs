namespace ElbeZo_Office_Plugin_Library.Model
{
    /// <summary>Something of a job shown in the panels: a field, a tab, a photo or a document.</summary>
    public class VPObject
    {
        public string ID { get; set; }
        public string KeyID { get; set; }
        public string SubKeyID { get; set; }
        public string JobID { get; set; }
        public string DisplayName { get; set; }

        public override string ToString()
        {
            return DisplayName ?? ID;
        }
    }
}
