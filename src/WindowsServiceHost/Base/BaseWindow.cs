using System;
using System.Windows;

namespace BraroRix.Base
{
    /// <summary>
    /// Base of every BraroRix window: centres the window on the working area of the screen it opens on and keeps it inside that area
    /// </summary>
    public class BaseWindow : Window
    {
        protected bool _skipAutoCentering;
        protected bool _skipPositionAdjustment;

        public BaseWindow()
        {
            Loaded += (s, e) =>
            {
                if (!_skipAutoCentering && WindowStartupLocation != WindowStartupLocation.CenterOwner)
                {
                    var area = GetWorkingArea();
                    Left = area.Left + (area.Width - ActualWidth) / 2;
                    Top = area.Top + (area.Height - ActualHeight) / 2;
                }
                KeepInsideWorkingArea();
            };
            SizeChanged += (s, e) => KeepInsideWorkingArea();
        }

        /// <summary>
        /// Places the window at the given screen position and shows it
        /// </summary>
        public void ShowAt(double left, double top)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            _skipAutoCentering = true;
            Left = left;
            Top = top;
            Show();
            KeepInsideWorkingArea();
        }

        private System.Drawing.Rectangle GetWorkingArea()
        {
            var center = new System.Drawing.Point((int)(Left + ActualWidth / 2), (int)(Top + ActualHeight / 2));
            return System.Windows.Forms.Screen.FromPoint(center).WorkingArea;
        }

        private void KeepInsideWorkingArea()
        {
            if (_skipPositionAdjustment || !IsLoaded || WindowState != WindowState.Normal)
            {
                return;
            }

            var area = GetWorkingArea();
            Left = Math.Max(area.Left, Math.Min(Left, area.Right - ActualWidth));
            Top = Math.Max(area.Top, Math.Min(Top, area.Bottom - ActualHeight));
        }
    }
}
