/*
 * Uploads a saved report file to the server on a thread-pool task. The job, template and scenario
 * ids and the escaped file name go in the query string, and the file's bytes go as the POST body.
 * Every exception is caught, published and announced by event, so the returned task completes
 * without fault.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using ElbeZo_Office_Plugin_Library.Common;

namespace ElbeZo_Office_Plugin_Library.Synchronization
{
    public static class SyncStarter
    {
        /// <summary>Posts the saved report to the server in the background; a failure publishes FileUploadErrorMessage(true).</summary>
        public static Task UploadSubreport(int jobId, int reportTemplateId, int scenarioId, string filePath)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Backslashes become slashes before GetFileName, so "C:\r\a b.xlsx" gives "a
                    // b.xlsx", sent as "a%20b.xlsx".
                    var url = Settings.ServerUrl + "upload?jobId=" + jobId + "&reportTemplateId=" + reportTemplateId + "&scenarioId=" + scenarioId +
                              "&fileName=" + Uri.EscapeDataString(Path.GetFileName(filePath.Replace('\\', '/')));
                    using (var client = new WebClient())
                    {
                        client.UploadData(url, "POST", File.ReadAllBytes(filePath));
                    }
                }
                catch (Exception ex)
                {
                    ex.PublishEx();
                    EventAggregator.ev.GetEvent<FileUploadErrorMessage>().Publish(true);
                }
            });
        }
    }
}
