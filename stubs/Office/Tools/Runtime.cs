// Stands in for the VSTO runtime: the start-up attribute and the loader that starts and stops an add-in the way Office does.
using System;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) => Index = index;

        public int Index { get; }
    }

    public static class AddInLoader
    {
        /// <summary>Starts the add-in in the application and returns the ribbons it brought.</summary>
        public static RibbonBase[] Load(AddInBase addIn, Application application) => addIn.Load(application);

        public static void Unload(AddInBase addIn) => addIn.Unload();
    }
}
