/*
 * Bit flags for added or deleted columns and rows; values combine.
 */
using System;

namespace TalvaVex.Common
{
    [Flags]
    public enum WorksheetDimensionChange
    {
        None = 0,
        ColumnAdded = 1,
        ColumnDeleted = 2,
        RowAdded = 4,
        RowDeleted = 8
    }
}
