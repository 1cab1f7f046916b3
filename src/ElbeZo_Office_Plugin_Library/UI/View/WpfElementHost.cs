using System.Windows.Controls;
using System.Windows.Forms.Integration;

namespace ElbeZo_Office_Plugin_Library.UI.View
{
    /// <summary>Hosts WPF content in a task pane; the content goes into HostContainer and takes its DataContext.</summary>
    public class WpfElementHost : ElementHost
    {
        public WpfElementHost()
        {
            HostContainer = new Grid();
            Child = HostContainer;
        }

        public new Panel HostContainer { get; }
    }
}
