using Microsoft.Office.Interop.Excel;

namespace TalvaVex
{
    /// <summary>A selection change: the selected range and the job and report template of its workbook.</summary>
    public struct SelectionChangeContext
    {
        public string jobID;
        public string reportTemplateID;
        public Range targetRange;

        /// <summary>
        /// Job and template ids start as null; only the range is set here.
        /// </summary>
        public SelectionChangeContext(ThisAddIn addIn, Range targetRange)
        {
            jobID = null;
            reportTemplateID = null;
            this.targetRange = targetRange;
        }
    }
}
