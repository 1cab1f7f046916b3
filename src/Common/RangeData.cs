using Excel = Microsoft.Office.Interop.Excel;

namespace TalvaVex.Common
{
    /// <summary>Where a field's named range lies: its columns, rows and worksheet.</summary>
    public class RangeData
    {
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
        public int WorksheetIndex;
        public string Name;
        /// <summary>
        /// The live COM range that the bounds describe.
        /// </summary>
        public Excel.Range Range;
    }
}
