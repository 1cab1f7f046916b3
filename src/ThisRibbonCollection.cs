/*
 * Typed accessor over the add-in's ribbons: MainRibbon is looked up by type in the base collection
 * on each access, and the constructor only hands the ribbon factory to the base.
 */
namespace TalvaVex
{
    using Microsoft.Office.Tools.Ribbon;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
    internal sealed class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase {
        
        internal MainRibbon MainRibbon
        {
            get
            {
                return this.GetRibbon<MainRibbon>();
            }
        }
        
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory) : 
                base(factory) {
        }
    }
}
