// Stands in for the one Aspose.Cells member the add-in names: Workbook.CustomDocumentProperties.Clear().
using System.Collections.Generic;
using Aspose.Cells.Properties;

namespace Aspose.Cells
{
    public class Workbook
    {
        public CustomDocumentPropertyCollection CustomDocumentProperties { get; } = new CustomDocumentPropertyCollection();
    }
}

namespace Aspose.Cells.Properties
{
    public class CustomDocumentPropertyCollection : Dictionary<string, object>
    {
    }
}
