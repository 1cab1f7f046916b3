using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Excel;
using Microsoft.Office.Tools.Ribbon;

namespace TalvaVex
{
    public sealed partial class ThisAddIn
    {
        internal CustomTaskPaneCollection CustomTaskPanes;
        private object missing = System.Type.Missing;

        protected override void Initialize()
        {
            base.Initialize();
            Application = GetHostItem<Microsoft.Office.Interop.Excel.Application>(typeof(Microsoft.Office.Interop.Excel.Application), "Application");
            Globals.ThisAddIn = this;
            Globals.Factory = new ApplicationFactory();
            Globals.Ribbons = new ThisRibbonCollection(Globals.Factory.GetRibbonFactory());
            CustomTaskPanes = new CustomTaskPaneCollection(Application);
            VstoSmartTags = new SmartTagCollection();
        }

        protected override void FinishInitialization()
        {
            base.FinishInitialization();
            InternalStartup();
        }

        protected override IRibbonExtension[] CreateRibbonObjects()
        {
            return new IRibbonExtension[] { new MainRibbon() };
        }

        private void InternalStartup()
        {
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }
    }

    internal sealed partial class Globals
    {
        private Globals()
        {
        }

        internal static ThisAddIn ThisAddIn { get; set; }

        internal static ApplicationFactory Factory { get; set; }

        internal static ThisRibbonCollection Ribbons { get; set; }
    }
}
