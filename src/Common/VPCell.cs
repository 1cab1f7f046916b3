using Excel = Microsoft.Office.Interop.Excel;

namespace TalvaVex.Common
{
    /// <summary>A right-back cell (a formula cell of a field) with the value last taken from it.</summary>
    public struct VPCell
    {
        /// <summary>
        /// As this is a struct, a copy keeps its own Value and Name but shares the same CellRef.
        /// </summary>
        public Excel.Range CellRef;
        public string Value;
        public string Name;
    }
}
