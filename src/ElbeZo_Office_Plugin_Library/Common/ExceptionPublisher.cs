using System;
using System.Threading;
using ElbeZo_Office_Plugin_Library.UI.Dialogs.ShowError.View;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Reports errors and messages in the log; never throws.</summary>
    public static class ExceptionPublisher
    {
        /// <summary>Logs the exception; with _displayMessage it is also shown in the error window.</summary>
        public static void PublishEx(this Exception ex, bool _displayMessage = false)
        {
            VPLogger.Write("ERROR", ex?.ToString() ?? "(no exception)");
            if (!_displayMessage || ex == null)
            {
                return;
            }
            try
            {
                // the window gets a thread of its own: callers may be on any thread, and WPF needs an STA thread
                var thread = new Thread(() => ShowErrorSafely(ex)) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch (Exception threadFailure)
            {
                VPLogger.Write("ERROR", "The error window could not open: " + threadFailure.Message);
            }
        }

        public static void PublishMessage(string msg)
        {
            VPLogger.Write("INFO", msg);
        }

        private static void ShowErrorSafely(Exception ex)
        {
            try
            {
                ShowError(ex);
            }
            catch (Exception windowFailure)
            {
                VPLogger.Write("ERROR", "The error window could not open: " + windowFailure.Message);
            }
        }

        // names WPF types, so it stays apart: where WPF is missing only this call fails
        private static void ShowError(Exception ex)
        {
            new ShowErrorWindow(ex.Message, ex.ToString()).ShowDialog();
        }
    }
}
