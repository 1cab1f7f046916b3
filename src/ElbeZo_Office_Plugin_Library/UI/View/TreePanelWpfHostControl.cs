using System.Windows.Forms;

namespace ElbeZo_Office_Plugin_Library.UI.View
{
    /// <summary>The WinForms control of a task pane, holding the WPF panel.</summary>
    public class TreePanelWpfHostControl : UserControl
    {
        public TreePanelWpfHostControl()
        {
            WpfElementHost = new WpfElementHost { Dock = DockStyle.Fill };
            Controls.Add(WpfElementHost);
        }

        public WpfElementHost WpfElementHost { get; }
    }
}
