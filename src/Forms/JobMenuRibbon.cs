namespace TalvaVex.Forms
{
    public static class JobMenuRibbon
    {
        /// <summary>The ribbon's job menu for a workbook that is (or is not) a job's report: the jobs group, the tools and the panels button.</summary>
        public static void FormatJobMenu(bool jobReport)
        {
            var ribbon = Globals.Ribbons.MainRibbon;
            ribbon.grpJobs.Visible = true;
            ribbon.grpTools.Visible = jobReport;
            ribbon.btnShowHide.Visible = jobReport;
        }
    }
}
