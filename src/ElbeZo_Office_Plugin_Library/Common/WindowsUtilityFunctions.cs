using System;
using System.Drawing;

namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class WindowsUtilityFunctions
    {
        /// <summary>The window's display DPI / 96; 1 when it cannot be read.</summary>
        public static float GetDisplayScaleFactor(IntPtr hwnd)
        {
            try
            {
                // a window handle means something on Windows only; elsewhere the screen's DPI is read
                var handle = Environment.OSVersion.Platform == PlatformID.Win32NT ? hwnd : IntPtr.Zero;
                using (var graphics = Graphics.FromHwnd(handle))
                {
                    return graphics.DpiX > 0 ? graphics.DpiX / 96f : 1f;
                }
            }
            catch (Exception)
            {
                return 1f;
            }
        }
    }
}
