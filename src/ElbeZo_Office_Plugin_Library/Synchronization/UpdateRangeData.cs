namespace ElbeZo_Office_Plugin_Library.Synchronization
{
    /// <summary>A rendered part of a workbook sent through the hub; JobId is the group, "ClientHash:jobId".</summary>
    public class UpdateRangeData
    {
        public string JobId { get; set; }
        public byte[] Document { get; set; }
    }
}
