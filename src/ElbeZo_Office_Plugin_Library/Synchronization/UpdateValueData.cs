namespace ElbeZo_Office_Plugin_Library.Synchronization
{
    /// <summary>One field value sent through the hub; JobId is the group, "ClientHash:jobId".</summary>
    public class UpdateValueData
    {
        public string JobId { get; set; }
        public string TableName { get; set; }
        public string KeyValue { get; set; }
        public string FieldName { get; set; }
        public string FriendlyName { get; set; }
        public string DataType { get; set; }
        public string Value { get; set; }
        public string Source { get; set; }
    }
}
