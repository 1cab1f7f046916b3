/*
 * Builds an error window in code: the message in bold, the details in a read-only text box that
 * scrolls, and an OK button that closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElbeZo_Office_Plugin_Library.UI.Dialogs.ShowError.View
{
    /// <summary>Shows an error: its message, and the details below it.</summary>
    public class ShowErrorWindow : Window
    {
        public ShowErrorWindow(string message, string details)
        {
            Title = "ElbeZo Office";
            Width = 520;
            // Only the height follows the content, and the width stays at 520, so a long message
            // wraps instead of widening the window.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;

            // With both IsDefault and IsCancel set, Enter and Escape each trigger this button and
            // so close the window.
            var ok = new Button { Content = "OK", Width = 80, IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += (sender, e) => Close();

            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold });
            // MaxHeight caps the details box at 240 pixels, so longer details scroll inside the
            // box rather than making the window taller.
            panel.Children.Add(new TextBox
            {
                Text = details,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 240,
                Margin = new Thickness(0, 8, 0, 8)
            });
            panel.Children.Add(ok);
            Content = panel;
        }
    }
}
