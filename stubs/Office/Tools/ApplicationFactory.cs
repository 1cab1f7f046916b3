// Stands in for VSTO's Microsoft.Office.Tools.Excel.ApplicationFactory, the generated Globals.Factory.
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.Office.Tools.Excel
{
    /// <summary>
    /// Only GetRibbonFactory is offered here, while VSTO's factory also has GetVstoObject and more.
    /// </summary>
    public class ApplicationFactory
    {
        private readonly RibbonFactory _ribbonFactory = new RibbonFactory();

        public RibbonFactory GetRibbonFactory() => _ribbonFactory;
    }
}
