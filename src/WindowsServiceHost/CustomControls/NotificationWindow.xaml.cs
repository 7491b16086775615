/*
 * Shows a message-box style dialog. The constructor sets the text, picks button labels from the
 * MessageBoxButton value, can colour the OK button red, and chooses an owner or screen-centred
 * start position. Each button handler records a MessageBoxResult in Result before closing. Show
 * runs the window modally and returns Result. ShowNonBlocking returns the open window, so the
 * caller reads Result later. Once the native handle exists, the window is made topmost and its
 * click-through style bit is cleared so it receives mouse input.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;

namespace BraroRix.CustomControls
{
    public partial class NotificationWindow : BraroRix.Base.BaseWindow
    {
        /// <summary>
        /// Stays None unless one of the button handlers runs, so a window closed any other way
        /// reports None.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        public NotificationWindow(string message, string title = "Notification", MessageBoxButton buttons = MessageBoxButton.OK, bool isDangerous = false, string? customOkText = null, Window? owner = null)
        {
            InitializeComponent();
            
            // Enable content protection (respects global setting)
            BraroRix.Utils.WindowCaptureProtection.InitializeWindowProtection(this);
            
            // The native handle only exists after SourceInitialized, so the extended-style change
            // cannot be done here in the constructor.
            SourceInitialized += (s, e) => OnSourceInitialized();
            
            TitleText.Text = title;
            MessageText.Text = message;

            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    CancelButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNo:
                    // customOkText replaces only the positive label. Setting Cancel to "No"
                    // matters because OkButton_Click reads that text to decide between Yes and OK.
                    OkButton.Content = customOkText ?? "Yes";
                    CancelButton.Content = "No";
                    CancelButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNoCancel:
                    OkButton.Content = customOkText ?? "Yes";
                    CancelButton.Content = "No";
                    CancelButton.Visibility = Visibility.Visible;
                    break;
                // Also catches any value not listed above. Cancel is collapsed, so only the OK
                // button can produce a result.
                default: // OK
                    if (customOkText != null)
                        OkButton.Content = customOkText;
                    CancelButton.Visibility = Visibility.Collapsed;
                    break;
            }

            if (isDangerous)
            {
                // Both brushes are created once and captured by the hover handlers below, so
                // leaving the button restores exactly the same danger brush.
                var dangerColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69));
                var dangerHoverColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 35, 51));
                OkButton.Background = dangerColor;
                OkButton.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                
                OkButton.MouseEnter += (s, e) => OkButton.Background = dangerHoverColor;
                OkButton.MouseLeave += (s, e) => OkButton.Background = dangerColor;
            }

            // Set owner if provided, otherwise center on screen
            if (owner != null)
            {
                // The owner must be set before the window is shown for CenterOwner to have
                // something to centre on.
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        private void OnSourceInitialized()
        {
            // Set Topmost to make window appear in front
            Topmost = true;
            
            IsHitTestVisible = true;
            
            var hwnd = new WindowInteropHelper(this).Handle;
            // Read-modify-write keeps every other extended style bit and clears only
            // WS_EX_TRANSPARENT (0x20).
            int exStyle = Win32.GetWindowLong(hwnd, Win32.GWL_EXSTYLE);
            // Ensure WS_EX_TRANSPARENT is NOT set (we want window to receive clicks on its own area)
            exStyle = exStyle & ~Win32.WS_EX_TRANSPARENT;
            Win32.SetWindowLong(hwnd, Win32.GWL_EXSTYLE, exStyle);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var okButtonText = OkButton.Content?.ToString() ?? "OK";
            // Example: YesNo with customOkText "Delete" gives OK text "Delete", but Cancel reads
            // "No", so Result is Yes. Plain OK mode without that label yields OK.
            Result = okButtonText == "Yes" || okButtonText == "Confirm" || CancelButton.Content?.ToString() == "No" ? MessageBoxResult.Yes : MessageBoxResult.OK;
            try
            {
                // WPF throws when DialogResult is set on a window not shown modally, as with
                // ShowNonBlocking. The catch lets Close still run.
                DialogResult = true;
            }
            catch
            {
                // Window was shown with Show(), not ShowDialog(), so DialogResult is not available
            }
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var cancelButtonText = CancelButton.Content?.ToString() ?? "Cancel";
            // A "No" label (the Yes/No modes) maps to No; any other label maps to Cancel.
            Result = cancelButtonText == "No" ? MessageBoxResult.No : MessageBoxResult.Cancel;
            try
            {
                DialogResult = false;
            }
            catch
            {
                // Window was shown with Show(), not ShowDialog(), so DialogResult is not available
            }
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The title-bar close reports Cancel in every button mode, including YesNo.
            Result = MessageBoxResult.Cancel;
            try
            {
                DialogResult = false;
            }
            catch
            {
                // Window was shown with Show(), not ShowDialog(), so DialogResult is not available
            }
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws unless the left mouse button is down. Swallowing the exception
                // leaves the window where it is.
                DragMove();
            }
            catch
            {
                // DragMove can throw if window is not active, ignore
            }
        }

        /// <summary>
        /// Shows a notification window as a modal dialog.
        /// </summary>
        public static MessageBoxResult Show(string message, string title = "Notification", MessageBoxButton buttons = MessageBoxButton.OK, bool isDangerous = false, string? customOkText = null, Window? owner = null)
        {
            var window = new NotificationWindow(message, title, buttons, isDangerous, customOkText, owner);
            // Blocks until the window closes, so Result is final when it is read here.
            window.ShowDialog();
            return window.Result;
        }

        /// <summary>
        /// Shows a notification window non-blocking (shows window but doesn't wait for result).
        /// </summary>
        public static NotificationWindow ShowNonBlocking(string message, string title = "Notification", MessageBoxButton buttons = MessageBoxButton.OK, bool isDangerous = false, string? customOkText = null, Window? owner = null)
        {
            var window = new NotificationWindow(message, title, buttons, isDangerous, customOkText, owner);
            // Returns at once. Result is only meaningful after the window's Closed event.
            window.Show();
            return window;
        }

        private static class Win32
        {
            public const int GWL_EXSTYLE = -20;
            public const int WS_EX_TRANSPARENT = 0x00000020;

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern int GetWindowLong(IntPtr hwnd, int index);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);
        }
    }
}
