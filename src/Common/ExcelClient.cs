/*
 * Mirrors value updates received over the bus into workbook cells, keeps any linked in-words field
 * in step, and sends rendered range documents to the hub. An update is ignored when the
 * rtsyncenabled setting is false; otherwise the base handler runs first, then the field model and
 * its cell, then the in-words companion.
 */
using System;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Synchronization;

namespace TalvaVex.Common
{
    internal class ExcelClient : BusClient
    {
        public override void ValuesUpdated(UpdateValueData data)
        {
            if (!bool.Parse(ElbeZo_Office_Plugin_Library.Common.Settings.GetConfigValue("rtsyncenabled")))
                return;

            bool hasWordsMapped = ElbeZo_Office_Plugin_Library.Common.Utils.CheckList(data.FieldName, "DCValueAdoptedPSM#WeightedAVGLTA#WeightedAVGLTI#IncludeNLA");
            base.ValuesUpdated(data);
            if (data.Value != null)
            {
                string field = data.FieldName;
                string key = data.KeyValue;
                // JobId is expected as "prefix:job", the same shape SendRanges builds, so "abc:42"
                // yields "42"; a JobId without a colon throws here.
                string job = data.JobId.Split(':')[1];
                if (!hasWordsMapped)
                    Globals.Ribbons.MainRibbon.UpdateLoadingStatus(false, 0.5);

                if (data.DataType == "CheckBox")
                    data.Value = ElbeZo_Office_Plugin_Library.Common.Utils.ConvertToYesNoBoolean(data.Value.ToString());

                var changedField = ElbeZo_Office_Plugin_Library.Common.FieldFactory.GetField(field, key, job);

                changedField.Value = data.Value;
                // The main cell is written outside the try, so a failure while producing words
                // cannot stop this value from landing.
                Globals.ThisAddIn.SetCellValue(job, data.TableName, key, field, data.Value, true);

                try
                {
                    if (changedField?.AssociatedInWordsField != null)
                    {
                        // The job id must parse as an integer; otherwise Convert throws, and the
                        // exception is published below.
                        changedField.AssociatedInWordsField.Value = changedField.Value.ToWords(Convert.ToInt32(job));
                        Globals.ThisAddIn.SetCellValue(changedField.AssociatedInWordsField.JobID, changedField.AssociatedInWordsField.Table, changedField.AssociatedInWordsField.KeyId, changedField.AssociatedInWordsField.FieldName, changedField.AssociatedInWordsField.Value);
                    }
                }
                catch (Exception e)
                {
                    ElbeZo_Office_Plugin_Library.Common.ExceptionPublisher.PublishEx(e);
                }
            }
        }
        public override void ValuesSent(bool waiting)
        {
            Globals.Ribbons.MainRibbon.UpdateLoadingStatus(true, 0.5);
        }
        public void SendRanges(string jobId, byte[] document)
        {
            // When disconnected, the ranges are dropped without retry.
            if (IsConnected)
                HubProxy.Invoke("UpdateRenderRanges", new UpdateRangeData()
                {
                    JobId = ClientHash + ":" + jobId,
                    Document = document
                });
        }
        public override void ConnectionStateInfo(bool connected)
        {
            Globals.ThisAddIn.SetDataActivityToOffline(connected, true);
        }
    }
}
