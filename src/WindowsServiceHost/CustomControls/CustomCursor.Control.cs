using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OVRTypingExtensionShared.services;

namespace BraroRix.CustomControls
{
    /// <summary>
    /// Virtual cursor drawn over a window. A global low-level mouse hook feeds it the mouse position and buttons;
    /// clicks are replayed on the element under the cursor (see HandleMouseClick) and drags are carried on here.
    /// </summary>
    public partial class CustomCursor : FrameworkElement
    {
        // Declared here so it wins over System.Windows.Input.CursorType
        private enum CursorType
        {
            Default,
            HorizontalResize
        }

        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_RBUTTONUP = 0x0205;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_MBUTTONUP = 0x0208;

        private static readonly HashSet<ContextMenu> _openContextMenus = new HashSet<ContextMenu>();
        private static readonly Brush _cursorFill = CreateFrozenBrush(Colors.White);
        private static readonly Pen _cursorOutline = CreateFrozenPen(Colors.Black, 1.0);
        private static readonly Brush _labelBackground = CreateFrozenBrush(Color.FromArgb(0xB0, 0x00, 0x00, 0x00));

        private readonly Window _parentWindow;
        private readonly LowLevelMouseHook _mouseHook;

        private Point _lastKnownPosition;
        private CursorType _currentCursorType = CursorType.Default;

        // Drag state (started by HandleMouseClick, carried on by OnHookMessage)
        private bool _isDragging;
        private bool _isTitleBarDrag;
        private Point _dragStartPosition;
        private Point _dragStartScreenPosition;
        private Point _initialElementPosition;
        private string? _dragTargetInfo;
        private Point _lastDragDelta;
        private Point _accumulatedDelta;
        private Point _gridSplitterAccumulatedDelta;
        private Point _initialSliderDragPosition;
        private double _initialSliderValue;
#pragma warning disable CS0414 // only written: reset by HandleMouseClick / EndDrag, nothing here reads them yet
        private bool _hasRestoredPanelThisDrag;
        private bool _suppressMouseWarp;
#pragma warning restore CS0414

        static CustomCursor()
        {
            EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
                new RoutedEventHandler((sender, e) => _openContextMenus.Add((ContextMenu)sender)));
            EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.ClosedEvent,
                new RoutedEventHandler((sender, e) => _openContextMenus.Remove((ContextMenu)sender)));
        }

        public CustomCursor(Window parentWindow)
        {
            _parentWindow = parentWindow ?? throw new ArgumentNullException(nameof(parentWindow));
            IsHitTestVisible = false; // never catch our own replayed clicks

            _mouseHook = new LowLevelMouseHook();
            _mouseHook.MouseMessage += (message, screenPoint) =>
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => OnHookMessage(message, screenPoint)));
            _mouseHook.Start();

            _parentWindow.Closed += (sender, e) =>
            {
                _mouseHook.Dispose();
                if (_isDragging)
                {
                    ShowSystemCursor();
                }
            };
        }

        private void OnHookMessage(int messageType, System.Drawing.Point screenPoint)
        {
            try
            {
                if (PresentationSource.FromVisual(_parentWindow) == null)
                {
                    return; // window not shown (yet) or already closed
                }

                var screenPosition = new Point(screenPoint.X, screenPoint.Y);
                Point windowPosition = _parentWindow.PointFromScreen(screenPosition);
                bool isOverWindow = windowPosition.X >= 0 && windowPosition.Y >= 0
                                    && windowPosition.X < _parentWindow.ActualWidth
                                    && windowPosition.Y < _parentWindow.ActualHeight;
                if (!isOverWindow && !_isDragging)
                {
                    return;
                }

                _lastKnownPosition = windowPosition;

                switch (messageType)
                {
                    case WM_MOUSEMOVE:
                        if (_isDragging)
                        {
                            ContinueDrag(screenPosition);
                        }
                        InvalidateVisual();
                        break;
                    case WM_LBUTTONUP:
                    case WM_RBUTTONUP:
                    case WM_MBUTTONUP:
                        // A GridSplitter drag is completed by HandleMouseClick's mouse-up path
                        if (_isDragging && (_isTitleBarDrag || !(Mouse.Captured is GridSplitter)))
                        {
                            EndDrag();
                        }
                        else
                        {
                            HandleMouseClick(messageType);
                            InvalidateVisual();
                        }
                        break;
                    case WM_LBUTTONDOWN:
                    case WM_RBUTTONDOWN:
                    case WM_MBUTTONDOWN:
                        HandleMouseClick(messageType);
                        InvalidateVisual();
                        break;
                }
            }
            catch (Exception ex)
            {
                AddDebugMessage($"Error processing mouse message 0x{messageType:X4}: {ex.Message}");
            }
        }

        private void ContinueDrag(Point screenPosition)
        {
            if (_isTitleBarDrag)
            {
                // Screen points are device pixels; Left/Top are device-independent units
                Vector delta = screenPosition - _dragStartScreenPosition;
                var source = PresentationSource.FromVisual(_parentWindow);
                if (source?.CompositionTarget != null)
                {
                    delta = source.CompositionTarget.TransformFromDevice.Transform(delta);
                }
                _parentWindow.Left = _initialElementPosition.X + delta.X;
                _parentWindow.Top = _initialElementPosition.Y + delta.Y;
                _lastKnownPosition = _parentWindow.PointFromScreen(screenPosition);
                return;
            }

            if (Mouse.Captured is GridSplitter gridSplitter)
            {
                Vector total = _lastKnownPosition - _dragStartPosition;
                double dx = total.X - _accumulatedDelta.X;
                double dy = total.Y - _accumulatedDelta.Y;
                if (dx == 0 && dy == 0)
                {
                    return;
                }
                _lastDragDelta = new Point(dx, dy);
                _accumulatedDelta = new Point(total.X, total.Y);
                _gridSplitterAccumulatedDelta = new Point(_gridSplitterAccumulatedDelta.X + dx, _gridSplitterAccumulatedDelta.Y + dy);
                gridSplitter.RaiseEvent(new DragDeltaEventArgs(dx, dy));
                return;
            }

            Slider? slider = GetCapturedSlider();
            if (slider != null)
            {
                var track = slider.Template?.FindName("PART_Track", slider) as Track;
                bool isHorizontal = slider.Orientation == Orientation.Horizontal;
                double trackLength = isHorizontal
                    ? (track?.ActualWidth ?? slider.ActualWidth) - (track?.Thumb?.ActualWidth ?? 0)
                    : (track?.ActualHeight ?? slider.ActualHeight) - (track?.Thumb?.ActualHeight ?? 0);
                if (trackLength <= 0)
                {
                    return;
                }

                // Vertical sliders grow upwards
                double moved = isHorizontal
                    ? _lastKnownPosition.X - _initialSliderDragPosition.X
                    : _initialSliderDragPosition.Y - _lastKnownPosition.Y;
                if (slider.IsDirectionReversed)
                {
                    moved = -moved;
                }

                double newValue = _initialSliderValue + moved / trackLength * (slider.Maximum - slider.Minimum);
                slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, newValue));
            }
        }

        /// <summary>
        /// Ends a title-bar or slider-thumb drag (GridSplitter drags are ended in HandleMouseClick)
        /// </summary>
        private void EndDrag()
        {
            if (!_isTitleBarDrag)
            {
                Slider? slider = GetCapturedSlider();
                Thumb? thumb = (slider?.Template?.FindName("PART_Track", slider) as Track)?.Thumb;
                thumb?.RaiseEvent(new DragCompletedEventArgs(0, 0, false));
            }

            AddDebugMessage($"Drag ended: {_dragTargetInfo}");
            _isDragging = false;
            _isTitleBarDrag = false;
            _dragTargetInfo = null;
            _currentCursorType = CursorType.Default;
            _dragStartPosition = new Point();
            _dragStartScreenPosition = new Point();
            _lastDragDelta = new Point();
            _accumulatedDelta = new Point();
            _gridSplitterAccumulatedDelta = new Point();
            _hasRestoredPanelThisDrag = false;
            _suppressMouseWarp = false;

            Mouse.Capture(null);
            ShowSystemCursor();
            InvalidateVisual();
        }

        private Slider? GetCapturedSlider()
        {
            return Mouse.Captured as Slider
                   ?? (Mouse.Captured is DependencyObject captured ? FindAncestorOfType<Slider>(captured) : null);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // _lastKnownPosition is in window coordinates; the cursor may be hosted anywhere inside the window
            Point position = _lastKnownPosition;
            if (IsDescendantOf(_parentWindow))
            {
                position = _parentWindow.TranslatePoint(_lastKnownPosition, this);
            }

            drawingContext.DrawGeometry(_cursorFill, _cursorOutline, CreateCursorGeometry(position, _currentCursorType));

            if (_isDragging && !string.IsNullOrEmpty(_dragTargetInfo))
            {
                var text = new FormattedText(_dragTargetInfo, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 11, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                var origin = new Point(position.X + 18, position.Y + 18);
                drawingContext.DrawRoundedRectangle(_labelBackground, null,
                    new Rect(origin.X - 4, origin.Y - 2, text.Width + 8, text.Height + 4), 3, 3);
                drawingContext.DrawText(text, origin);
            }
        }

        private static Geometry CreateCursorGeometry(Point p, CursorType cursorType)
        {
            Point[] points = cursorType == CursorType.HorizontalResize
                ? new[]
                {
                    // Horizontal double arrow centred on the hot spot
                    new Point(p.X - 10, p.Y), new Point(p.X - 5, p.Y - 5), new Point(p.X - 5, p.Y - 2),
                    new Point(p.X + 5, p.Y - 2), new Point(p.X + 5, p.Y - 5), new Point(p.X + 10, p.Y),
                    new Point(p.X + 5, p.Y + 5), new Point(p.X + 5, p.Y + 2), new Point(p.X - 5, p.Y + 2),
                    new Point(p.X - 5, p.Y + 5)
                }
                : new[]
                {
                    // Arrow with its tip on the hot spot
                    new Point(p.X, p.Y), new Point(p.X, p.Y + 16), new Point(p.X + 4, p.Y + 12),
                    new Point(p.X + 7, p.Y + 18), new Point(p.X + 9.5, p.Y + 17), new Point(p.X + 6.5, p.Y + 11),
                    new Point(p.X + 11.5, p.Y + 11)
                };

            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(points[0], true, true);
                context.PolyLineTo(points.Skip(1).ToList(), true, true);
            }
            geometry.Freeze();
            return geometry;
        }

        private static Brush CreateFrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static Pen CreateFrozenPen(Color color, double thickness)
        {
            var pen = new Pen(CreateFrozenBrush(color), thickness) { LineJoin = PenLineJoin.Round };
            pen.Freeze();
            return pen;
        }

        private void UpdateDebugOverlay()
        {
            InvalidateVisual();
        }

        private void HideSystemCursor()
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.None;
        }

        private void ShowSystemCursor()
        {
            Mouse.OverrideCursor = null;
        }

        private void AddDebugMessage(string message)
        {
            Debug.WriteLine($"[CustomCursor] {message}");
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetCursorPos(out System.Drawing.Point lpPoint);

        private static bool IsAnyContextMenuOpen()
        {
            return _openContextMenus.Any(menu => menu.IsOpen);
        }

        /// <summary>
        /// Visual parent, or the logical parent where there is none (e.g. content hosted in a popup)
        /// </summary>
        private static DependencyObject? GetParentObject(DependencyObject element)
        {
            DependencyObject? parent = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : null;
            return parent ?? LogicalTreeHelper.GetParent(element);
        }

        private static T? FindAncestorOfType<T>(DependencyObject element) where T : DependencyObject
        {
            for (DependencyObject? current = GetParentObject(element); current != null; current = GetParentObject(current))
            {
                if (current is T match)
                {
                    return match;
                }
            }
            return null;
        }

        private static FrameworkElement? FindAncestorByName(DependencyObject element, string name)
        {
            for (DependencyObject? current = GetParentObject(element); current != null; current = GetParentObject(current))
            {
                if (current is FrameworkElement frameworkElement && frameworkElement.Name == name)
                {
                    return frameworkElement;
                }
            }
            return null;
        }

        private static FrameworkElement? FindFirstHittableElement(FrameworkElement element)
        {
            for (DependencyObject? current = GetParentObject(element); current != null; current = GetParentObject(current))
            {
                if (current is FrameworkElement frameworkElement && frameworkElement.IsHitTestVisible)
                {
                    return frameworkElement;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps a hit template part (border, text, content presenter...) to the interactive control that owns it.
        /// Thumbs stop the walk so a slider-thumb hit stays a thumb hit (HandleMouseClick starts thumb drags from it).
        /// </summary>
        private FrameworkElement? TryMapToInteractiveAtPoint(Point windowPoint, FrameworkElement hitElement)
        {
            for (DependencyObject? current = hitElement; current != null; current = GetParentObject(current))
            {
                var element = current as FrameworkElement;
                FrameworkElement? candidate = IsInteractive(element) ? element
                    : IsInteractive(element?.TemplatedParent as FrameworkElement) ? (FrameworkElement)element!.TemplatedParent
                    : null;
                if (candidate != null && ContainsWindowPoint(candidate, windowPoint))
                {
                    return candidate;
                }
            }
            return null;
        }

        private static bool IsInteractive(FrameworkElement? element)
        {
            return element is ButtonBase || element is MenuItem || element is Thumb || element is Slider
                   || element is TextBoxBase || element is ComboBox;
        }

        private bool ContainsWindowPoint(FrameworkElement element, Point windowPoint)
        {
            if (!element.IsDescendantOf(_parentWindow))
            {
                return true; // popup content: window coordinates do not apply
            }
            Rect bounds = element.TransformToAncestor(_parentWindow).TransformBounds(new Rect(element.RenderSize));
            return bounds.Contains(windowPoint);
        }

        private static bool IsGridSplitterOrChild(FrameworkElement hitElement, FrameworkElement? hitParent, out GridSplitter gridSplitter)
        {
            return TryFindSelfOrAncestor(hitElement, hitParent, out gridSplitter);
        }

        private static bool IsSliderOrChild(FrameworkElement hitElement, FrameworkElement? hitParent, out Slider slider)
        {
            return TryFindSelfOrAncestor(hitElement, hitParent, out slider);
        }

        private static bool IsToggleButtonOrChild(FrameworkElement hitElement, FrameworkElement? hitParent, out ToggleButton toggleButton)
        {
            return TryFindSelfOrAncestor(hitElement, hitParent, out toggleButton);
        }

        private static bool TryFindSelfOrAncestor<T>(FrameworkElement hitElement, FrameworkElement? hitParent, out T found) where T : DependencyObject
        {
            found = hitElement as T ?? hitParent as T ?? FindAncestorOfType<T>(hitElement)!;
            return found != null;
        }
    }
}
