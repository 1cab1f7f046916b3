// Stands in for the VSTO runtime: the start-up attribute and the loader that starts and stops an add-in the way Office does.
using System;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;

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
        public static void Load(AddInBase addIn, Application application) => addIn.Load(application);

        public static void Unload(AddInBase addIn) => addIn.Unload();
    }
}
