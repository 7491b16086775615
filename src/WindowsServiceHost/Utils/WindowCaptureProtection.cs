using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using BraroRix.Services;

namespace BraroRix.Utils
{
    /// <summary>
    /// Hides windows from screen capture and screen sharing when the global setting is on
    /// </summary>
    public static class WindowCaptureProtection
    {
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        public static void InitializeWindowProtection(Window window)
        {
            if (!SettingsService.Instance.IsCaptureProtectionEnabled())
            {
                return;
            }

            var handle = new WindowInteropHelper(window).Handle;
            if (handle != IntPtr.Zero)
            {
                SetWindowDisplayAffinity(handle, WDA_EXCLUDEFROMCAPTURE);
            }
            else
            {
                window.SourceInitialized += (s, e) => SetWindowDisplayAffinity(new WindowInteropHelper(window).Handle, WDA_EXCLUDEFROMCAPTURE);
            }
        }
    }
}
