using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace OVRTypingExtensionShared.services
{
    /// <summary>
    /// Global low-level mouse hook (WH_MOUSE_LL). Reports every mouse message with its screen point
    /// (physical pixels) on the thread that called Start(), which must run a message loop (e.g. the UI thread).
    /// </summary>
    public sealed class LowLevelMouseHook : IDisposable
    {
        private const int WH_MOUSE_LL = 14;

        private delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

        // Held in a field so the GC does not collect the delegate while Windows still calls it
        private readonly LowLevelMouseProc _proc;
        private IntPtr _hookHandle = IntPtr.Zero;

        /// <summary>Raised for each mouse message (WM_*) with the cursor position in screen coordinates.</summary>
        public event Action<int, System.Drawing.Point>? MouseMessage;

        public LowLevelMouseHook()
        {
            _proc = HookCallback;
        }

        public void Start()
        {
            if (_hookHandle != IntPtr.Zero)
            {
                return;
            }

            _hookHandle = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
            if (_hookHandle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to install the low-level mouse hook");
            }
        }

        public void Dispose()
        {
            if (_hookHandle != IntPtr.Zero)
            {
                UnhookWindowsHookEx(_hookHandle);
                _hookHandle = IntPtr.Zero;
            }
        }

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                // MSLLHOOKSTRUCT starts with POINT pt { int x; int y; }
                var point = new System.Drawing.Point(Marshal.ReadInt32(lParam), Marshal.ReadInt32(lParam, 4));
                MouseMessage?.Invoke(wParam.ToInt32(), point);
            }
            return CallNextHookEx(_hookHandle, nCode, wParam, lParam);
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string? lpModuleName);
    }
}
