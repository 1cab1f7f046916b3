namespace ElbeZo_Office_Plugin_Library.UI.TreePanel.Model
{
    /// <summary>One cell showing a field: its place in the sorted controls and its worksheet.</summary>
    public class ControlDisplayData
    {
        public ControlDisplayData(string displayName, int index, int worksheetIndex)
        {
            DisplayName = displayName;
            Index = index;
            WorksheetIndex = worksheetIndex;
        }

        public string DisplayName { get; }
        public int Index { get; }
        public int WorksheetIndex { get; }

        public override string ToString()
        {
            return DisplayName + " " + (Index + 1) + " (sheet " + WorksheetIndex + ")";
        }
    }
}
