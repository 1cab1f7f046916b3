/*
 * Reads a job's photo and document rows from the local database and resolves each row's file to a
 * path in the job's folder. A file that is not there yet is downloaded from the server. The
 * finished lists are handed to FieldFactory. Each photo row becomes one photo, while document rows
 * are grouped by DocumentID into documents with several pages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;

namespace ElbeZo_Office_Plugin_Library.UI
{
    /// <summary>Fills FieldFactory's photos and documents of a job; files missing from RootDirectory\Photos\&lt;jobId&gt;\
    /// are downloaded, an item whose file cannot be had is reported and left out.</summary>
    public static class PhotoAndDocumentLoader
    {
        public static void LoadPhotos(string jobId)
        {
            var photos = new List<Photo>();
            // The list keeps the PhotoID order. A row whose file is missing and cannot be
            // downloaded is skipped.
            foreach (var row in Rows("SELECT * FROM Photos WHERE JobID = " + FieldFactory.Literal(jobId) + " ORDER BY PhotoID"))
            {
                var path = LocalFile(jobId, Utils.ConvertToString(row["FileName"]));
                if (path != null)
                {
                    photos.Add(new Photo { ID = Utils.ConvertToString(row["PhotoID"]), JobID = jobId, DisplayName = Utils.ConvertToString(row["Caption"]), ImagePath = path });
                }
            }
            FieldFactory.SetPhotos(jobId, photos);
        }

        public static void LoadDocuments(string jobId)
        {
            var documents = new List<VPDocument>();
            var pages = Rows("SELECT * FROM Documents WHERE JobID = " + FieldFactory.Literal(jobId) + " ORDER BY DocumentID, PageNumber");
            // GroupBy keeps the source order inside each group, so every document's pages stay in
            // the query's PageNumber order.
            foreach (var document in pages.GroupBy(r => Utils.ConvertToString(r["DocumentID"])))
            {
                var paths = document.Select(r => LocalFile(jobId, Utils.ConvertToString(r["FileName"]))).ToList();
                // A document is kept only when every page has a file, so one missing page drops
                // the whole document. Example: pages 1, 2 and 3 with page 2 failing give paths [a,
                // null, c], and nothing is added.
                if (paths.Count > 0 && !paths.Contains(null))
                {
                    // The caption comes from the first row of the group, which is the
                    // lowest-numbered page.
                    documents.Add(new VPDocument(paths) { ID = document.Key, JobID = jobId, DisplayName = Utils.ConvertToString(document.First()["Caption"]) });
                }
            }
            FieldFactory.SetDocuments(jobId, documents);
        }

        private static List<DataRow> Rows(string sql)
        {
            // Rows from every table in the result are flattened into one list.
            return SqlCeHelper._ExecDataSet(sql).Tables.Cast<DataTable>().SelectMany(t => t.Rows.Cast<DataRow>()).ToList();
        }

        private static string LocalFile(string jobId, string fileName)
        {
            // An empty file name gives null at once, without trying a download.
            if (fileName.Length == 0)
            {
                return null;
            }
            var folder = Settings.RootDirectory + @"Photos\" + jobId + @"\";
            // Backslashes are turned into forward slashes before GetFileName, so only the last
            // segment is used locally. Example: a\b\c.jpg is stored as c.jpg in the job's folder.
            var path = folder + Path.GetFileName(fileName.Replace('\\', '/'));
            if (File.Exists(path))
            {
                return path;
            }
            try
            {
                Directory.CreateDirectory(folder);
                using (var client = new WebClient())
                {
                    // The server is asked for the full stored name, escaped as one URL segment,
                    // while the local copy gets only the last segment.
                    client.DownloadFile(Settings.ServerUrl + "files/" + Uri.EscapeDataString(fileName), path);
                }
                return path;
            }
            catch (Exception ex)
            {
                new Exception("Could not download " + fileName, ex).PublishEx();
                // A failed download can leave a partial file behind. Deleting it stops a later
                // call's File.Exists check from taking that file as complete.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return null;
            }
        }
    }
}
