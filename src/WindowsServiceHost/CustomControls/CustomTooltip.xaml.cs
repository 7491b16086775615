using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BraroRix.CustomControls
{
    /// <summary>
    /// Custom tooltip window that displays with rounded corners and styled content
    /// </summary>
    public partial class CustomTooltip : BraroRix.Base.BaseWindow
    {
        private System.Windows.Threading.DispatcherTimer? _hideTimer;
        private int _displayDurationMs;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// Creates a new custom tooltip window
        /// </summary>
        /// <param name="content">The content to display in the tooltip</param>
        /// <param name="title">Optional title to display above the content</param>
        /// <param name="displayDurationMs">Duration in milliseconds to display the tooltip. If 0 or negative, tooltip stays open until manually closed.</param>
        public CustomTooltip(string content, string? title = null, int displayDurationMs = 0)
        {
            InitializeComponent();
            
            // Custom tooltips handle their own positioning
            WindowStartupLocation = WindowStartupLocation.Manual;
            _skipAutoCentering = true;
            _skipPositionAdjustment = true;
            
            // Enable content protection (respects global setting)
            BraroRix.Utils.WindowCaptureProtection.InitializeWindowProtection(this);
            
            ContentText.Text = content;
            
            if (!string.IsNullOrEmpty(title))
            {
                TitleText.Text = title;
                TitleText.Visibility = Visibility.Visible;
            }
            
            // Initialize timer if duration is specified
            _displayDurationMs = displayDurationMs;
            if (_displayDurationMs > 0)
            {
                _hideTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(_displayDurationMs)
                };
                _hideTimer.Tick += (s, e) =>
                {
                    _hideTimer.Stop();
                    Hide();
                };
                Loaded += (s, e) => _hideTimer.Start();
            }
        }
        
        /// <summary>
        /// Position the tooltip near the mouse cursor
        /// </summary>
        public void ShowAtMouse(int offsetX = 10, int offsetY = 10)
        {
            var mousePos = System.Windows.Forms.Control.MousePosition;
            
            // Position window at mouse cursor with offset
            ShowAt(mousePos.X + offsetX, mousePos.Y + offsetY);
        }
        
        /// <summary>
        /// Position the tooltip near a UI element (centered on mouse cursor)
        /// </summary>
        public void ShowNearElement(FrameworkElement element, int offsetX = 10, int offsetY = 10)
        {
            try
            {
                // Check if element is valid and has valid dimensions
                if (element == null)
                {
                    // Fallback to centering on mouse
                    ShowAtMouse(offsetX, offsetY);
                    return;
                }
                
                // Get element position safely - try to get screen position
                Point elementScreenPos;
                try
                {
                    elementScreenPos = element.PointToScreen(new Point(0, 0));
                }
                catch (Exception)
                {
                    // If PointToScreen fails, fallback to centering on mouse
                    ShowAtMouse(offsetX, offsetY);
                    return;
                }
                
                // Check if position is valid (not NaN and reasonable values)
                if (double.IsNaN(elementScreenPos.X) || double.IsNaN(elementScreenPos.Y))
                {
                    // Fallback to centering on mouse
                    ShowAtMouse(offsetX, offsetY);
                    return;
                }
                
                // Check if element has valid dimensions
                if (element.ActualWidth <= 0 || element.ActualHeight <= 0)
                {
                    // Element not rendered yet, center on mouse instead
                    ShowAtMouse(offsetX, offsetY);
                    return;
                }
                
                // Calculate tooltip position: estimated 250px width, 70px height
                double tooltipEstimatedWidth = 250;
                double tooltipEstimatedHeight = 70;
                
                // Center tooltip horizontally over the element
                double centerX = elementScreenPos.X + (element.ActualWidth / 2) - (tooltipEstimatedWidth / 2);
                
                // Position tooltip above the element (preferred) or below if not enough space
                double tooltipY = elementScreenPos.Y - tooltipEstimatedHeight - offsetY;
                
                // If not enough space above, position below
                if (tooltipY < 0)
                {
                    tooltipY = elementScreenPos.Y + element.ActualHeight + offsetY;
                }
                
                // Position window using ShowAt with adjusted position
                ShowAt(centerX, tooltipY);
                
                // After showing, refine position using actual window dimensions to ensure perfect centering
                // Window is already visible after ShowAt, just refine the position
                double actualWidth = ActualWidth > 0 ? ActualWidth : Width;
                double actualHeight = ActualHeight > 0 ? ActualHeight : Height;
                
                // Only adjust if using estimated dimensions
                bool positionNeedsUpdate = false;
                if (actualWidth > 0 && actualWidth != tooltipEstimatedWidth)
                {
                    double refinedCenterX = elementScreenPos.X + (element.ActualWidth / 2) - (actualWidth / 2);
                    if (Math.Abs(refinedCenterX - Left) > 1)
                    {
                        Left = refinedCenterX;
                        positionNeedsUpdate = true;
                    }
                }
                if (actualHeight > 0 && actualHeight != tooltipEstimatedHeight)
                {
                    double refinedY = elementScreenPos.Y - actualHeight - offsetY;
                    if (refinedY < 0)
                    {
                        refinedY = elementScreenPos.Y + element.ActualHeight + offsetY;
                    }
                    if (Math.Abs(refinedY - Top) > 1)
                    {
                        Top = refinedY;
                        positionNeedsUpdate = true;
                    }
                }
            }
            catch (Exception)
            {
                // Silently handle any positioning errors - just center on mouse as fallback
                // The tooltip will still appear, just not positioned relative to element
                ShowAtMouse(offsetX, offsetY);
            }
        }
        
        protected override void OnClosed(EventArgs e)
        {
            _hideTimer?.Stop();
            base.OnClosed(e);
        }
        
        /// <summary>
        /// Hide the tooltip window and close it
        /// </summary>
        public new void Hide()
        {
            _hideTimer?.Stop();
            base.Hide();
            // Close the window to ensure it's fully removed
            base.Close();
        }
    }
}
