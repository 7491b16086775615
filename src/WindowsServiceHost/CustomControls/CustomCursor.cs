/*
 * Simulates mouse button presses and releases on WPF elements at a virtual cursor position, using
 * Win32 mouse message codes. HandleMouseClick hit-tests the parent window at _lastKnownPosition.
 * When nothing is found there and a context menu is open, it also probes the application's other
 * visible windows. It then picks a target by control kind (menu item, button, title bar,
 * GridSplitter, Slider, ToggleButton, Rectangle, text box or Border) and raises paired preview and
 * bubbling MouseButtonEventArgs on it. A button-down may start a drag by setting the shared drag
 * fields and capturing the mouse, and the matching button-up releases capture, finishes
 * GridSplitter drags, runs menu item actions and raises Click events.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Diagnostics;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using TextBox = System.Windows.Controls.TextBox;
using OVRTypingExtensionShared.services;
using OVRTypingExtensionShared;
using System.Runtime.CompilerServices;
using System.Text;

namespace BraroRix.CustomControls
{
    public partial class CustomCursor : FrameworkElement
    {
        /// <summary>
        /// Entry point for one synthetic mouse message. messageType must be one of the six WM_
        /// button codes. Any other value still goes through hit testing and logging, then returns
        /// without raising anything. The position comes from _lastKnownPosition, which is treated
        /// as coordinates relative to _parentWindow, because it is passed both to HitTest on that
        /// window and to PointToScreen on it.
        /// </summary>
        private void HandleMouseClick(int messageType)
        {
            // Everything runs inside one try. An exception anywhere is logged with its stack trace
            // and swallowed, so a failure part-way through leaves whatever drag fields, capture or
            // IsEnabled changes were already made at that point.
            try
            {
                // Always try to find the element under the cursor, not just when window moving
                Point cursorPos = _lastKnownPosition;
                // HitTest returns the topmost visual under the point. The 'as' cast gives null
                // both when nothing is hit and when the hit visual is not a FrameworkElement.
                // Either case sends control into the popup search below, if a context menu is
                // open.
                FrameworkElement? hitElement = VisualTreeHelper.HitTest(_parentWindow, cursorPos)?.VisualHit as FrameworkElement;
                // hitParent is taken from this first hit, or from the popup hit below. It is not
                // recomputed when hitElement is later replaced by TryMapToInteractiveAtPoint or
                // FindFirstHittableElement. The IsXOrChild helpers and the grandparent log
                // therefore receive the parent of the raw hit.
                FrameworkElement? hitParent = hitElement != null ? VisualTreeHelper.GetParent(hitElement) as FrameworkElement : null;

                // Check for context menu - but don't reject the click if no element is found
                // The context menu popup might be in a separate window, so we need to find it
                var isContextMenuOpen = IsAnyContextMenuOpen();
                
                // If no element found in main window but context menu is open, search popup windows more aggressively
                if (hitElement == null && isContextMenuOpen)
                {
                    // Only reached when the main window hit gave nothing and IsAnyContextMenuOpen
                    // reported an open menu. Otherwise control goes straight to the clickfinder
                    // label with hitElement as found, possibly null.
                    AddDebugMessage("Context menu open but no element found in main window - searching popup windows aggressively");
                    
                    // Get both physical and virtual cursor positions
                    GetCursorPos(out System.Drawing.Point physicalCursorPos);
                    // GetCursorPos reports the operating system's cursor in screen pixels, which
                    // need not match the virtual cursor this control tracks. Both positions are
                    // therefore tried as candidates.
                    Point physicalScreenPos = new Point(physicalCursorPos.X, physicalCursorPos.Y);
                    // PointToScreen maps the window-relative virtual position to screen
                    // coordinates. It throws if the window has no presentation source, and that
                    // exception ends the whole click through the outer catch.
                    Point virtualScreenPos = _parentWindow.PointToScreen(cursorPos);
                    
                    AddDebugMessage($"Virtual cursor screen position: ({virtualScreenPos.X:F1}, {virtualScreenPos.Y:F1})");
                    AddDebugMessage($"Physical cursor screen position: ({physicalScreenPos.X:F1}, {physicalScreenPos.Y:F1})");
                    
                    // Order matters: for each window the virtual position is probed before the
                    // physical one. A MenuItem found at either ends the search immediately. A
                    // non-menu fallback is kept from whichever probe finds an element first.
                    Point[] testPositions = { virtualScreenPos, physicalScreenPos };
                    
                    // Scans every window of the current WPF application, which lets content hosted
                    // in windows other than _parentWindow be reached.
                    foreach (var window in Application.Current.Windows.Cast<Window>())
                    {
                        // The parent window was already hit-tested above, and hidden windows
                        // cannot be under the cursor, so both are skipped.
                        if (window != _parentWindow && window.IsVisible)
                        {
                            // Per-window try, so a failing coordinate conversion or hit test in
                            // one window is logged and the scan continues with the next window.
                            try
                            {
                                AddDebugMessage($"Checking popup window: {window.GetType().Name}");
                                AddDebugMessage($"  Window size: {window.ActualWidth:F1} x {window.ActualHeight:F1}");
                                AddDebugMessage($"  Window position: ({window.Left:F1}, {window.Top:F1})");
                                
                                foreach (Point screenPos in testPositions)
                                {
                                    // Convert screen position to this popup window's coordinates
                                    Point popupPos = window.PointFromScreen(screenPos);
                                    // PointFromScreen makes the screen point relative to this
                                    // window. The window is only probed if the point lies within a
                                    // 20-unit margin of its bounds. For example, with ActualWidth
                                    // 200, X values from -20 to 220 pass and -25 does not.
                                    AddDebugMessage($"  Testing screen point ({screenPos.X:F1}, {screenPos.Y:F1}) -> popup point ({popupPos.X:F1}, {popupPos.Y:F1})");
                                    
                                    // Check if this position is within the popup window bounds (with some tolerance)
                                    if (popupPos.X >= -20 && popupPos.X <= window.ActualWidth + 20 && 
                                        popupPos.Y >= -20 && popupPos.Y <= window.ActualHeight + 20)
                                    {
                                        // Try multiple positions around the calculated point
                                        Point[] testOffsets = {
                                            new Point(0, 0),           // Exact position
                                            new Point(-2, -2), new Point(2, -2),    // Small offsets
                                            new Point(-2, 2), new Point(2, 2),      
                                            new Point(0, -3), new Point(0, 3),      // Larger offsets
                                            new Point(-3, 0), new Point(3, 0)       
                                        };
                                        
                                        // Nine probe points are tried in the listed order: the
                                        // exact point, the four diagonal 2-unit offsets, then the
                                        // four axis 3-unit offsets. Each stops at the first
                                        // MenuItem. This tolerates a converted point landing on a
                                        // gap or border between menu items.
                                        foreach (Point offset in testOffsets)
                                        {
                                            // Each probe is clamped into 0..ActualWidth-1 and
                                            // 0..ActualHeight-1, so edge points stay inside the
                                            // window. For example, popupPos.X = 1 with offset -2
                                            // gives max(0, min(w-1, -1)) = 0, and an X of 230 in a
                                            // 200-wide window becomes 199.
                                            Point testPos = new Point(
                                                Math.Max(0, Math.Min(window.ActualWidth - 1, popupPos.X + offset.X)),
                                                Math.Max(0, Math.Min(window.ActualHeight - 1, popupPos.Y + offset.Y))
                                            );
                                            
                                            // The hit test is made against the popup window
                                            // itself, using the window-relative probe point.
                                            var popupHitElement = VisualTreeHelper.HitTest(window, testPos)?.VisualHit as FrameworkElement;
                                            
                                            if (popupHitElement != null)
                                            {
                                                // First priority: find MenuItem directly
                                                var menuItem = popupHitElement as System.Windows.Controls.MenuItem
                                                               ?? FindAncestorOfType<System.Windows.Controls.MenuItem>(popupHitElement);
                                                // A MenuItem counts whether the hit element is the
                                                // MenuItem or sits inside it. hitElement is set to
                                                // the raw hit, not the MenuItem. Later code finds
                                                // the MenuItem again through the same ancestor
                                                // lookup.
                                                if (menuItem != null)
                                                {
                                                    // Setting hitElement here also overrides any
                                                    // fallback element stored by an earlier probe.
                                                    hitElement = popupHitElement;
                                                    hitParent = VisualTreeHelper.GetParent(hitElement) as FrameworkElement;
                                                    AddDebugMessage($"SUCCESS: Found MenuItem in popup: {menuItem.Header} (element: {hitElement.GetType().Name})");
                                                    
                                                    // Brief tree log for popup hit (kept minimal to avoid noise in normal flow)
                                                    var popupTreeLog = new System.Text.StringBuilder();
                                                    // Walks FrameworkElement parents from the hit upward
                                                    // for the log. The walk stops at the first parent
                                                    // that is not a FrameworkElement, so the path may
                                                    // end before the window root.
                                                    FrameworkElement? popupCurrent = hitElement;
                                                    while (popupCurrent != null)
                                                    {
                                                        // Elements whose Name is null or empty are shown as
                                                        // [unnamed].
                                                        popupTreeLog.AppendLine("    " + popupCurrent.GetType().Name + (!string.IsNullOrEmpty(popupCurrent?.Name) ? " [" + popupCurrent.Name + "]" : " [unnamed]"));
                                                        popupCurrent = VisualTreeHelper.GetParent(popupCurrent) as FrameworkElement;
                                                    }
                                                    AddDebugMessage($"Popup element visual tree:\n{popupTreeLog}");
                                                    // The goto leaves all four nested loops at once,
                                                    // including the window loop, and skips the
                                                    // per-window break check.
                                                    goto clickfinder;
                                                }
                                                else if (hitElement == null)
                                                {
                                                    // Use first valid element found
                                                    hitElement = popupHitElement;
                                                    // Only the first non-menu element is kept, because
                                                    // this branch needs hitElement to still be null.
                                                    // Later probes keep looking for a MenuItem, which
                                                    // would replace it.
                                                    hitParent = VisualTreeHelper.GetParent(hitElement) as FrameworkElement;
                                                    // Logs the type of the fallback element that was
                                                    // just stored.
                                                    AddDebugMessage($"Found fallback element in popup: {hitElement.GetType().Name}");
                                                }
                                            }
                                        }
                                    }
                                }
                                // After all positions and offsets of one window are probed, any
                                // element found (necessarily a fallback here) stops the scan.
                                // Windows later in the list are then not searched for a MenuItem.
                                if (hitElement != null) break;
                            }
                            catch (Exception ex)
                            {
                                // Only the message is logged, and the loop moves on to the next
                                // window.
                                AddDebugMessage($"Error testing popup window: {ex.Message}");
                            }
                        }
                    }
                }

                    // Reached either by falling through from the search, or by the goto when a
                    // popup MenuItem was found. hitElement may still be null here.
                    clickfinder:
                {
                    // Determine if we need to map to a higher-level interactive container
                    if (hitElement != null)
                    {
                        // TryMapToInteractiveAtPoint may return a different element to act on. A
                        // null result keeps the hit as it was. It is always given the main-window
                        // position, even when the hit came from a popup window.
                        var mapped = TryMapToInteractiveAtPoint(_lastKnownPosition, hitElement);
                        if (mapped != null)
                        {
                            hitElement = mapped;
                        }

                        // The log line shows the element after mapping, with its IsHitTestVisible
                        // value before any ancestor substitution.
                        AddDebugMessage($"[CLICK] Initial element: {hitElement.GetType().Name} [{hitElement.Name ?? "<unnamed>"}] IsHitTestVisible={hitElement.IsHitTestVisible}");

                        // An element with IsHitTestVisible false is replaced by whatever
                        // FindFirstHittableElement returns for it. If that is null, the whole
                        // click is dropped: no events are raised and no drag starts.
                        if (!hitElement.IsHitTestVisible)
                        {
                            // This warning comes before the ancestor lookup, so it is logged even
                            // when no hittable ancestor turns up.
                            AddDebugMessage($"[CLICK] ⚠️ Element {hitElement.GetType().Name} is NOT hittable (IsHitTestVisible=false), finding hittable ancestor...");
                            var hittableAncestor = FindFirstHittableElement(hitElement);
                            if (hittableAncestor != null)
                            {
                                AddDebugMessage($"[CLICK] ✅ Found hittable ancestor: {hittableAncestor.GetType().Name} [{hittableAncestor.Name ?? "<unnamed>"}]");
                                // From here on hitElement is the hittable replacement, and every
                                // later type check and event target uses it.
                                hitElement = hittableAncestor;
                            }
                            else
                            {
                                // Dropping the click here also skips capture release and drag
                                // cleanup, even for a button-up.
                                AddDebugMessage($"[CLICK] ❌ No hittable ancestor found, ignoring click");
                                return; 
                            }
                        }
                        else
                        {
                            // Logged only when the element itself is hittable and no substitution
                            // took place.
                            AddDebugMessage($"[CLICK] ✅ Element is hittable, proceeding with: {hitElement.GetType().Name}");
                        }
                        
                        // The following lines only log. They do not change hitElement, hitParent
                        // or any shared state.
                        AddDebugMessage($"Hit Test Results:");
                        AddDebugMessage($"  Element: {hitElement.GetType().Name}");
                        if (!string.IsNullOrEmpty(hitElement.Name))
                        {
                            AddDebugMessage($"  Name: {hitElement.Name}");
                        }
                        else
                        {
                            AddDebugMessage("  Name: <unnamed>");
                        }
                        
                        // Log visual tree path
                        var treeLog = new StringBuilder();
                        // Same upward FrameworkElement walk as the popup log, this time from the
                        // final target element.
                        FrameworkElement? current = hitElement;
                        while (current != null)
                        {
                            treeLog.AppendLine("    " + current.GetType().Name + (!string.IsNullOrEmpty(current?.Name) ? " [" + current.Name + "]" : " [unnamed]"));
                            current = VisualTreeHelper.GetParent(current) as FrameworkElement;
                        }
                        AddDebugMessage($"  Visual Tree Path:\n{treeLog}");
                        
                        // The grandparent is derived from hitParent, which belongs to the original
                        // hit. After remapping it may not be related to the current hitElement.
                        FrameworkElement? grandParent = hitParent != null ? VisualTreeHelper.GetParent(hitParent) as FrameworkElement : null;
                        if (grandParent != null)
                        {
                            AddDebugMessage($"  GrandParent: {grandParent.GetType().Name}");
                            if (!string.IsNullOrEmpty(grandParent.Name))
                            {
                                AddDebugMessage($"  GrandParent Name: {grandParent.Name}");
                            }
                            else
                            {
                                AddDebugMessage("  GrandParent Name: <unnamed>");
                            }
                        }

                        // Determine mouse button and event types
                        MouseButton button;
                        // Both events start null and are set in each handled case. The default
                        // case returns, so every later use has a value.
                        RoutedEvent? previewEvent = null;
                        RoutedEvent? directEvent = null;
                        bool isDown = false;

                        // Maps each Win32 button message to a MouseButton, the matching tunneling
                        // and bubbling routed events, and the down/up direction. For example,
                        // WM_RBUTTONUP gives Right, PreviewMouseRightButtonUp, MouseRightButtonUp
                        // and isDown false.
                        switch (messageType)
                        {
                            // Left button down. isDown selects the press branch further down.
                            case WM_LBUTTONDOWN:
                                button = MouseButton.Left;
                                previewEvent = UIElement.PreviewMouseLeftButtonDownEvent;
                                directEvent = UIElement.MouseLeftButtonDownEvent;
                                isDown = true;
                                break;
                            case WM_LBUTTONUP:
                                button = MouseButton.Left;
                                previewEvent = UIElement.PreviewMouseLeftButtonUpEvent;
                                directEvent = UIElement.MouseLeftButtonUpEvent;
                                isDown = false;
                                break;
                            // Right button down.
                            case WM_RBUTTONDOWN:
                                button = MouseButton.Right;
                                previewEvent = UIElement.PreviewMouseRightButtonDownEvent;
                                directEvent = UIElement.MouseRightButtonDownEvent;
                                isDown = true;
                                break;
                            case WM_RBUTTONUP:
                                button = MouseButton.Right;
                                previewEvent = UIElement.PreviewMouseRightButtonUpEvent;
                                directEvent = UIElement.MouseRightButtonUpEvent;
                                isDown = false;
                                break;
                            // UIElement defines no middle-button-specific routed events, so the
                            // middle button uses the generic MouseDown and MouseUp pair. The
                            // button is identified through the MouseButton in the args.
                            case WM_MBUTTONDOWN:
                                button = MouseButton.Middle;
                                previewEvent = UIElement.PreviewMouseDownEvent; // Generic for middle
                                directEvent = UIElement.MouseDownEvent;
                                isDown = true;
                                break;
                            case WM_MBUTTONUP:
                                button = MouseButton.Middle;
                                previewEvent = UIElement.PreviewMouseUpEvent; // Generic for middle
                                directEvent = UIElement.MouseUpEvent;
                                isDown = false;
                                break;
                            default:
                                // Any other message leaves only the hit-test logs behind.
                                return; // Unhandled message type
                        }

                        // Create routed event args for both tunneling and bubbling phases
                        var previewArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, button)
                        {
                            RoutedEvent = previewEvent,
                            Source = hitElement
                        };

                        // Two separate args objects are built, because a routed event args
                        // instance carries one RoutedEvent. Both use the primary mouse device, the
                        // current tick count as timestamp, and the same button.
                        var directArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, button)
                        {
                            RoutedEvent = directEvent,
                            Source = hitElement
                        };

                        // Raise preview event (tunneling phase) first
                        AddDebugMessage($"Raising {previewEvent.Name} and {directEvent.Name} on {hitElement.GetType().Name}");
                                                
                        // Special handling for MenuItem clicks in context menus FIRST
                        if (isDown) // Only process mouse down events for menu item activation
                        {                                                                        
                            // On a press, a MenuItem, whether hit directly or as an ancestor, only
                            // gets its mouse-down events. Its command or Click is run on the
                            // matching release, in the button-up branch.
                            var menuItem = hitElement as System.Windows.Controls.MenuItem ?? FindAncestorOfType<System.Windows.Controls.MenuItem>(hitElement);
                            // isContextMenuOpen was computed at the start of the method. A
                            // MenuItem in a menu that is not a context menu falls through to the
                            // Button and generic handling instead.
                            if (menuItem != null && isContextMenuOpen)
                            {
                                AddDebugMessage($"Handling MenuItem mouse down for {menuItem.Header}");
                                
                                // Raise the preview and direct mouse events
                                menuItem.RaiseEvent(previewArgs);
                                // The preview args are raised first, so tunneling handlers from
                                // the root down see the press before bubbling handlers from the
                                // item upward.
                                menuItem.RaiseEvent(directArgs);
                                
                                // Don't execute the menu item yet - wait for mouse up
                                AddDebugMessage($"Mouse down event raised for menu item: {menuItem.Header}");
                                // The early return also skips the focus-setting step at the end of
                                // the press branch.
                                return; // Exit early for menu item processing
                            }
                            else
                            {
                                // Check if this is a button click - buttons need special handling even if HitTest doesn't find them
                                bool isButtonClick = hitElement is System.Windows.Controls.Button;
                                // The ancestor lookup lets a click on a button's inner content,
                                // such as a TextBlock in its template, still count as a click on
                                // the button.
                                Button? ancestorButton = FindAncestorOfType<System.Windows.Controls.Button>(hitElement);
                                
                                if (isButtonClick || ancestorButton != null)
                                {
                                    // The hit element itself is preferred when it is a Button.
                                    // Otherwise the nearest Button ancestor is used.
                                    Button clickedButton = isButtonClick ? (Button)hitElement : ancestorButton;
                                    
                                    AddDebugMessage($"=== BUTTON CLICK DEBUG ===");
                                    AddDebugMessage($"Button found: {clickedButton.Name}");
                                    AddDebugMessage($"Button type: {clickedButton.GetType().Name}");
                                    AddDebugMessage($"Button content: {clickedButton.Content}");
                                    AddDebugMessage($"Button IsEnabled: {clickedButton.IsEnabled}");
                                    AddDebugMessage($"Button IsVisible: {clickedButton.IsVisible}");
                                    AddDebugMessage($"Button IsHitTestVisible: {clickedButton.IsHitTestVisible}");
                                    
                                    // Temporarily enable the button for interaction if it's disabled
                                    bool wasDisabled = !clickedButton.IsEnabled;
                                    // A disabled button still receives the simulated press:
                                    // IsEnabled is switched on just for the event raising and
                                    // switched back afterwards.
                                    if (wasDisabled)
                                    {
                                        AddDebugMessage($"⚠️ Button '{clickedButton.Name}' is DISABLED - attempting to click anyway");
                                    }
                                    
                                    try
                                    {
                                        if (wasDisabled)
                                        {
                                            // Enabling happens before RaiseEvent, so the button's
                                            // input handlers see an enabled control during the
                                            // raise.
                                            clickedButton.IsEnabled = true;
                                            AddDebugMessage("Temporarily enabled button for click processing");
                                        }
                                        
                                        // Raise both preview and direct mouse events for the button
                                        clickedButton.RaiseEvent(previewArgs);
                                        // Only the press events are raised here. The button's
                                        // Click is raised on the matching release, in the
                                        // button-up branch.
                                        clickedButton.RaiseEvent(directArgs);
                                        
                                        AddDebugMessage($"Mouse down events raised successfully");
                                        
                                        // Add visual feedback - briefly change button state
                                        VisualStateManager.GoToState(clickedButton, "Pressed", true);
                                        // Return to normal state after a brief delay
                                        Dispatcher.BeginInvoke(new Action(() => {
                                            // The queued callback runs after the current work, at
                                            // Input priority. It moves the button back to the
                                            // Normal visual state and, if it had been disabled,
                                            // disables it again, so the temporary enabling lasts
                                            // only until the dispatcher runs this.
                                            VisualStateManager.GoToState(clickedButton, "Normal", true);
                                            if (wasDisabled)
                                            {
                                                clickedButton.IsEnabled = false;
                                                AddDebugMessage("Restored button disabled state");
                                            }
                                            return;
                                        }), System.Windows.Threading.DispatcherPriority.Input);
                                        
                                        AddDebugMessage($"=== BUTTON CLICK COMPLETED ===");
                                    }
                                    catch (Exception ex)
                                    {
                                        AddDebugMessage($"Button click error: {ex.Message}");
                                        // On an exception the disabled state is restored at once.
                                        // The queued restore is only scheduled when everything
                                        // before it succeeded.
                                        if (wasDisabled) clickedButton.IsEnabled = false; // Restore if we changed it
                                    }
                                    // Every button press ends here, so buttons never reach the
                                    // title-bar drag, GridSplitter, Slider or focus logic below.
                                    return;
                                }
                                
                                // Check for title bar drag at top of screen (y <= 32) and directly on the title bar element
                                if (cursorPos.Y <= 32)
                                {
                                    // A title-bar drag needs both the cursor within the top 32
                                    // units of the window and an element named TitleBar, either
                                    // the hit itself or an ancestor found by FindAncestorByName.
                                    // For example, Y = 20 over the title bar starts a drag, while
                                    // Y = 40 falls through to the checks below.
                                    var isTitleBar = hitElement.Name == "TitleBar" || FindAncestorByName(hitElement, "TitleBar") != null;
                                    
                                    if (isTitleBar)
                                    {
                                        // Buttons on the title bar are excluded from dragging, so
                                        // a press on one falls through to the checks below
                                        // instead.
                                        bool isButton = hitElement is System.Windows.Controls.Button || FindAncestorOfType<System.Windows.Controls.Button>(hitElement) != null;
                                        if (!isButton)
                                        {
                                            // Start window dragging (not element dragging)
                                            AddDebugMessage("Starting window drag");
                                            // The drawn cursor is reset to Default and redrawn
                                            // with InvalidateVisual, then HideSystemCursor is
                                            // called, before the drag fields are set.
                                            _currentCursorType = CursorType.Default;
                                            InvalidateVisual();
                                            HideSystemCursor();
                                            
                                            _isDragging = true;
                                            // _isTitleBarDrag marks this drag as moving the window
                                            // rather than an element, using the same _isDragging
                                            // flag as other drags.
                                            _isTitleBarDrag = true; // Flag to indicate window dragging
                                            _dragStartPosition = _lastKnownPosition;
                                            // The drag baseline is stored twice: as the screen
                                            // position of the cursor, and as the window's
                                            // Left/Top. A later cursor position can then be turned
                                            // into a window position by adding the screen-space
                                            // movement to these values.
                                            _dragStartScreenPosition = _parentWindow.PointToScreen(_lastKnownPosition);
                                            _initialElementPosition = new Point(_parentWindow.Left, _parentWindow.Top);
                                            _dragTargetInfo = "Window Title Bar";
                                            
                                            // Capturing on the hit element sends the following
                                            // mouse input to it for the rest of the drag. The
                                            // capture is cleared on the next button-up that
                                            // reaches the general release path.
                                            Mouse.Capture(hitElement, CaptureMode.Element);
                                            
                                            AddDebugMessage("=== Title Bar Drag Started ===");
                                            AddDebugMessage($"Last known pos: ({_lastKnownPosition.X:F1}, {_lastKnownPosition.Y:F1})");
                                            AddDebugMessage($"Drag start screen pos: ({_dragStartScreenPosition.X:F1}, {_dragStartScreenPosition.Y:F1})");
                                            AddDebugMessage($"Initial window pos: ({_initialElementPosition.X:F1}, {_initialElementPosition.Y:F1})");
                                            AddDebugMessage($"Window size: {_parentWindow.ActualWidth:F1} x {_parentWindow.ActualHeight:F1}");
                                            
                                            // UpdateDebugOverlay is called once the drag fields
                                            // are set, and the early return skips all further
                                            // handling of this press.
                                            UpdateDebugOverlay();
                                            return; // Don't process this click further
                                        }
                                    }
                                }
                                
                                // Check for GridSplitter first - handle its drag specially
                                if (IsGridSplitterOrChild(hitElement, hitParent, out System.Windows.Controls.GridSplitter gridSplitter))
                                {
                                    // IsGridSplitterOrChild supplies the splitter through its out
                                    // parameter whenever it reports a match, and this branch then
                                    // uses that splitter for capture and events.
                                    AddDebugMessage("Handling GridSplitter drag start");
                                    
                                    // Initialize GridSplitter drag operation
                                    _isDragging = true;
                                    // The drag starts from the current position with a zero delta.
                                    // _hasRestoredPanelThisDrag is reset so per-drag logic starts
                                    // fresh for each new splitter drag.
                                    _dragStartPosition = _lastKnownPosition;
                                    _lastDragDelta = new Point(0, 0);
                                    _dragTargetInfo = $"GridSplitter (Width: {gridSplitter.ActualWidth:F1}, Height: {gridSplitter.ActualHeight:F1})";
                                    _hasRestoredPanelThisDrag = false;
                                    
                                    // Show resize cursor and capture mouse
                                    _currentCursorType = CursorType.HorizontalResize;
                                    // The cursor shape is set to HorizontalResize regardless of
                                    // the splitter's direction, then redrawn.
                                    InvalidateVisual();
                                    HideSystemCursor();
                                    // Capture goes to the splitter itself. The button-up branch
                                    // finds this splitter again through Mouse.Captured to complete
                                    // the drag.
                                    Mouse.Capture(gridSplitter, CaptureMode.Element);
                                    
                                    // Let the GridSplitter's built-in logic handle the drag properly
                                    gridSplitter.RaiseEvent(previewArgs);
                                    // Unlike the button path, this branch does not return, so the
                                    // focus step at the end of the press branch still runs.
                                    gridSplitter.RaiseEvent(directArgs);
                                    
                                    AddDebugMessage($"GridSplitter drag initiated at: ({_lastKnownPosition.X:F1}, {_lastKnownPosition.Y:F1})");
                                }
                                // Check for Slider - handle its interaction specially
                                else if (IsSliderOrChild(hitElement, hitParent, out System.Windows.Controls.Slider sliderControl))
                                {
                                    // Slider handling depends on where the press landed: on the
                                    // thumb it starts a drag, anywhere else on the slider it jumps
                                    // the value to the clicked point.
                                    AddDebugMessage("Handling Slider interaction");
                                    
                                    // Calculate window-aligned coordinates once at the start for all Slider operations
                                    Rect sliderBounds;
                                    double clickX, clickY;
                                    // Slider bounds are computed in parent-window coordinates, and
                                    // clickX/clickY are the cursor's offset from the slider's
                                    // top-left. For example, a slider whose left edge is at X =
                                    // 100 and a cursor at X = 160 give clickX = 60.
                                    try
                                    {
                                        sliderBounds = sliderControl.TransformToAncestor(_parentWindow).TransformBounds(new Rect(0, 0, sliderControl.ActualWidth, sliderControl.ActualHeight));
                                        clickX = _lastKnownPosition.X - sliderBounds.X;
                                        clickY = _lastKnownPosition.Y - sliderBounds.Y;
                                    }
                                    catch (InvalidOperationException)
                                    {
                                        // Fallback if transformation fails
                                        sliderBounds = new Rect(_lastKnownPosition.X - sliderControl.ActualWidth/2, _lastKnownPosition.Y - sliderControl.ActualHeight/2, sliderControl.ActualWidth, sliderControl.ActualHeight);
                                        // TransformToAncestor throws InvalidOperationException
                                        // when the slider is not a descendant of the parent
                                        // window. The fallback centres a slider-sized rectangle on
                                        // the cursor, which puts the click at the slider's middle.
                                        clickX = sliderControl.ActualWidth / 2;
                                        clickY = sliderControl.ActualHeight / 2;
                                        AddDebugMessage("TransformToAncestor failed for slider drag - using fallback bounds");
                                    }
                                    
                                    AddDebugMessage($"Slider bounds: X={sliderBounds.X:F1}, Y={sliderBounds.Y:F1}, Width={sliderBounds.Width:F1}, Height={sliderBounds.Height:F1}");
                                    AddDebugMessage($"Click relative to slider: X={clickX:F1}, Y={clickY:F1}");
                                    
                                    // Check if we clicked directly on the Thumb
                                    bool clickedOnThumb = hitElement is System.Windows.Controls.Primitives.Thumb || FindAncestorOfType<System.Windows.Controls.Primitives.Thumb>(hitElement) != null;
                                    
                                    // A hit on a Thumb, or anything inside one, counts as grabbing
                                    // the thumb.
                                    if (clickedOnThumb)
                                    {
                                        AddDebugMessage("Clicked on slider thumb - starting drag operation");
                                        
                                        // For thumb clicks, start the actual drag process
                                        _isDragging = true;
                                        _dragStartPosition = _lastKnownPosition;
                                        // The starting cursor position and slider value are saved
                                        // together, so later movement can be converted into a
                                        // value change relative to the value at grab time.
                                        _initialSliderDragPosition = _lastKnownPosition; // Store cursor position
                                        _initialSliderValue = sliderControl.Value; // Store initial value
                                        _lastDragDelta = new Point(0, 0);
                                        _dragTargetInfo = $"Slider '{sliderControl.Name}' Thumb";
                                        
                                        AddDebugMessage($"Initial slider value: {_initialSliderValue}");
                                        AddDebugMessage($"Initial drag position: ({_initialSliderDragPosition.X:F1}, {_initialSliderDragPosition.Y:F1})");
                                        
                                        // Get the thumb to simulate drag initiation
                                        System.Windows.Controls.Primitives.Thumb? thumb = (sliderControl.Template?.FindName("PART_Track", sliderControl) as System.Windows.Controls.Primitives.Track)?.Thumb;
                                        // The thumb comes from the template part PART_Track,
                                        // through its Track.Thumb. If the template has no such
                                        // part, no DragStarted is raised but capture and the mouse
                                        // events still happen.
                                        if (thumb != null)
                                        {
                                            AddDebugMessage("Found slider thumb - starting drag events");
                                            
                                            thumb.RaiseEvent(new System.Windows.Controls.Primitives.DragStartedEventArgs(0, 0));
                                        }
                                        
                                        // Capture mouse to continue tracking
                                        Mouse.Capture(sliderControl, CaptureMode.Element);
                                        
                                        // Raise mouse events to let the slider know the interaction started
                                        sliderControl.RaiseEvent(previewArgs);
                                        sliderControl.RaiseEvent(directArgs);
                                        
                                        AddDebugMessage($"Thumb drag initiated at: ({_lastKnownPosition.X:F1}, {_lastKnownPosition.Y:F1})");
                                    }
                                    else
                                    {
                                        // Clicked on the track - jump to that position (don't initiate dragging)
                                        var orientation = sliderControl.Orientation;
                                        // Track clicks set Value directly and leave _isDragging
                                        // unset.
                                        AddDebugMessage($"Clicked on slider track");
                                        AddDebugMessage($"Slider orientation: {orientation}");
                                        
                                        double relativePosition;
                                        if (orientation == System.Windows.Controls.Orientation.Horizontal)
                                        {
                                            // For horizontal slider, calculate position within track
                                            var track = (sliderControl.Template?.FindName("PART_Track", sliderControl) as System.Windows.Controls.Primitives.Track);
                                            
                                            // Get track bounds in slider coordinates for better accuracy
                                            double trackWidth = sliderBounds.Width;
                                            // The track's position and size relative to the slider
                                            // are used when the PART_Track part exists and can be
                                            // transformed. Otherwise the track is assumed to cover
                                            // the middle 80% of the slider.
                                            double trackStart = 0;
                                            if (track != null)
                                            {
                                                try
                                                {
                                                    Rect trackBounds = track.TransformToAncestor(_parentWindow).TransformBounds(new Rect(0, 0, track.ActualWidth, track.ActualHeight));
                                                    trackWidth = trackBounds.Width;
                                                    // trackStart is the track's left offset inside the
                                                    // slider, so subtracting it from clickX gives the
                                                    // distance along the track.
                                                    trackStart = trackBounds.X - sliderBounds.X;
                                                }
                                                catch
                                                {
                                                    // Fallback to slider bounds with some padding
                                                    trackWidth = sliderBounds.Width * 0.8; // Assume track is ~80% of slider width
                                                    // Any exception from the transform falls back to the
                                                    // 80% width, 10% inset estimate.
                                                    trackStart = sliderBounds.Width * 0.1; // And starts ~10% from left
                                                }
                                            }
                                            else
                                            {
                                                // Same estimate when the template has no PART_Track.
                                                // For example, a 200-wide slider gives trackWidth
                                                // 160 and trackStart 20.
                                                trackWidth = sliderBounds.Width * 0.8;
                                                trackStart = sliderBounds.Width * 0.1;
                                            }
                                            
                                            // Worked example with the estimate above: clickX 100
                                            // gives (100 - 20) / 160 = 0.5. The result is clamped
                                            // to 0..1, so clicks left of the track give 0 and
                                            // clicks past its end give 1.
                                            double clickPositionOnTrack = clickX - trackStart;
                                            relativePosition = Math.Max(0, Math.Min(1, clickPositionOnTrack / trackWidth));
                                        }
                                        else
                                        {
                                            // For vertical slider (inverted - top is max value)
                                            var track = (sliderControl.Template?.FindName("PART_Track", sliderControl) as System.Windows.Controls.Primitives.Track);
                                            
                                            // Get track bounds for more accurate calculation
                                            double trackHeight = sliderBounds.Height;
                                            // Same track lookup for the vertical direction, with
                                            // heights and Y offsets instead of widths and X
                                            // offsets.
                                            double trackStart = 0;
                                            if (track != null)
                                            {
                                                try
                                                {
                                                    Rect trackBounds = track.TransformToAncestor(_parentWindow).TransformBounds(new Rect(0, 0, track.ActualWidth, track.ActualHeight));
                                                    trackHeight = trackBounds.Height;
                                                    // trackStart is the track's top offset inside the
                                                    // slider.
                                                    trackStart = trackBounds.Y - sliderBounds.Y;
                                                }
                                                catch
                                                {
                                                    // The bare catch falls back to the 80% height, 10%
                                                    // inset estimate on any exception.
                                                    trackHeight = sliderBounds.Height * 0.8;
                                                    trackStart = sliderBounds.Height * 0.1;
                                                }
                                            }
                                            else
                                            {
                                                // For example, a 100-high slider without PART_Track
                                                // gives trackHeight 80 and trackStart 10.
                                                trackHeight = sliderBounds.Height * 0.8;
                                                trackStart = sliderBounds.Height * 0.1;
                                            }
                                            
                                            double clickPositionOnTrack = clickY - trackStart;
                                            // The ratio is inverted so the top of the track maps
                                            // to the maximum. For example, clickY 30 with the
                                            // estimate above gives 1 - (30 - 10) / 80 = 0.75.
                                            relativePosition = Math.Max(0, Math.Min(1, 1 - (clickPositionOnTrack / trackHeight)));
                                        }
                                        
                                        // Set value based on track click position
                                        var range = sliderControl.Maximum - sliderControl.Minimum;
                                        // The ratio is scaled linearly into the slider's range.
                                        // For example, with Minimum 0, Maximum 10 and ratio 0.75,
                                        // newValue is 7.5.
                                        var newValue = sliderControl.Minimum + (relativePosition * range);
                                        
                                        // Clamp to valid range and validate the calculation
                                        newValue = Math.Max(sliderControl.Minimum, Math.Min(sliderControl.Maximum, newValue));
                                        // A zero-size track can make the ratio 0/0, which is NaN.
                                        // Math.Min and Math.Max pass NaN through, so it reaches
                                        // this check, which keeps the current value and skips the
                                        // events, capture and focus.
                                        if (double.IsNaN(newValue) || double.IsInfinity(newValue))
                                        {
                                            AddDebugMessage($"Invalid calculated value, keeping current value: {sliderControl.Value}");
                                            return; // Exit early to avoid setting invalid value
                                        }
                                        
                                        AddDebugMessage($"Slider bounds: Min={sliderControl.Minimum}, Max={sliderControl.Maximum}, Range={range}");
                                        AddDebugMessage($"Calculated ratio: {relativePosition:F3}, New value: {newValue:F3}");
                                        
                                        // Set value immediately
                                        sliderControl.Value = newValue;
                                        
                                        // Raise mouse events for tracking
                                        sliderControl.RaiseEvent(previewArgs);
                                        // The mouse events are raised after Value is already set,
                                        // so handlers see the new value.
                                        sliderControl.RaiseEvent(directArgs);
                                        
                                        // Start mouse capture for potential dragging
                                        Mouse.Capture(sliderControl, CaptureMode.Element);
                                    }
                                }
                                else if (IsToggleButtonOrChild(hitElement, hitParent, out System.Windows.Controls.Primitives.ToggleButton toggleButtonTarget))
                                {
                                    // A ToggleButton only gets the press events here. Its
                                    // IsChecked is flipped and its Click raised on the matching
                                    // left-button release.
                                    AddDebugMessage("Handling ToggleButton mouse down");
                                    toggleButtonTarget.RaiseEvent(previewArgs);
                                    toggleButtonTarget.RaiseEvent(directArgs);
                                }
                                // Check for Rectangle before ancestor checks
                                else if (hitElement is System.Windows.Shapes.Rectangle rect)
                                {
                                    // Only a hit that is itself a Rectangle takes this branch;
                                    // there is no ancestor lookup. It returns before the focus
                                    // step.
                                    AddDebugMessage($"=== RECTANGLE CLICK DEBUG ===");
                                    AddDebugMessage($"Rectangle Name: {rect.Name}");
                                    AddDebugMessage($"Rectangle Tag: {rect.Tag}");
                                    AddDebugMessage($"Rectangle IsEnabled: {rect.IsEnabled}");
                                    AddDebugMessage($"Rectangle IsHitTestVisible: {rect.IsHitTestVisible}");

                                    rect.RaiseEvent(previewArgs);
                                    rect.RaiseEvent(directArgs);

                                    AddDebugMessage($"Mouse down events raised successfully for Rectangle");
                                    AddDebugMessage($"=== RECTANGLE CLICK COMPLETED ===");
                                    return;
                                }
                                else if (hitElement is System.Windows.Controls.TextBox || FindAncestorOfType<System.Windows.Controls.TextBox>(hitElement) != null)
                                {
                                    // TextBox is matched before the general TextBoxBase branch
                                    // below. Since TextBox derives from TextBoxBase, this keeps
                                    // text boxes out of it, and their presses get no events at
                                    // all.
                                    AddDebugMessage($"WARNING: TextBox click reached programmatic handler - should be in interaction mode");
                                    return; // Don't process TextBox clicks when we're the one handling events
                                }
                                else
                                {
                                    // RichTextBox is checked before the TextBoxBase branch, so it
                                    // gets its own log line. Both branches raise the events on the
                                    // text control, give it focus, and return.
                                    if (hitElement is System.Windows.Controls.RichTextBox || FindAncestorOfType<System.Windows.Controls.RichTextBox>(hitElement) != null)
                                    {
                                        System.Windows.Controls.RichTextBox rtb = hitElement as System.Windows.Controls.RichTextBox ?? FindAncestorOfType<System.Windows.Controls.RichTextBox>(hitElement);
                                        AddDebugMessage($"Handling RichTextBox click for {rtb.Name}");
                                        rtb.RaiseEvent(previewArgs);
                                        rtb.RaiseEvent(directArgs);
                                        rtb.Focus(); // Ensure focus is set to the RichTextBox
                                        // Focus() is followed by Keyboard.Focus so that typed keys
                                        // go to this control after the simulated click.
                                        Keyboard.Focus(rtb); // Explicitly set keyboard focus
                                        return;
                                    }
                                    else if (hitElement is System.Windows.Controls.Primitives.TextBoxBase || FindAncestorOfType<System.Windows.Controls.Primitives.TextBoxBase>(hitElement) != null)
                                    {
                                        System.Windows.Controls.Primitives.TextBoxBase tbBase = hitElement as System.Windows.Controls.Primitives.TextBoxBase ?? FindAncestorOfType<System.Windows.Controls.Primitives.TextBoxBase>(hitElement);
                                        AddDebugMessage($"Handling TextBoxBase click for {tbBase.Name}");
                                        tbBase.RaiseEvent(previewArgs);
                                        tbBase.RaiseEvent(directArgs);
                                        tbBase.Focus(); // Ensure focus is set for the text input
                                        // Same explicit keyboard focus as the RichTextBox case.
                                        Keyboard.Focus(tbBase); // Explicitly set keyboard focus for typing
                                        return;
                                    }
                                    else
                                    {
                                        // For regular clicks (non-TextBox)
                                        FrameworkElement targetElement = hitElement;
                                        
                                        // Don't override with Border ancestor if the hit element is already a button or button ancestor
                                        bool isButtonTarget = hitElement is System.Windows.Controls.Primitives.ButtonBase || 
                                                           FindAncestorOfType<System.Windows.Controls.Primitives.ButtonBase>(hitElement) != null;
                                        
                                        // For anything that is not a ButtonBase and has no
                                        // ButtonBase ancestor, the events go to a Border rather
                                        // than the raw hit: the hit itself if it is a Border,
                                        // otherwise its nearest Border ancestor.
                                        if (!isButtonTarget)
                                        {
                                            // If no Border is found, targetElement stays the raw
                                            // hit element.
                                            Border? borderAncestor = hitElement as System.Windows.Controls.Border ?? FindAncestorOfType<System.Windows.Controls.Border>(hitElement);
                                            if (borderAncestor != null)
                                            {
                                                // Special case: Prioritize message bubbles over generic borders for mouse events
                                                AddDebugMessage($"Found Border ancestor for mouse down event - using Border instead of {hitElement.GetType().Name}");
                                                // Starting at that Border itself, up to 15 visual
                                                // levels are scanned for a Border whose Tag's
                                                // runtime type is named ChatMessage. For example, a
                                                // TextBlock inside Border A, inside Border B tagged
                                                // with a ChatMessage, sends the events to B; with no
                                                // such Border within 15 levels, A is used.
                                                Border? chatMessageBorder = null;
                                                DependencyObject? traceParent = borderAncestor;
                                                // Trace up from the border ancestor to find the ChatMessage
                                                for (int i = 0; traceParent != null && i < 15; i++)
                                                {
                                                    // The match compares only the short type name of the
                                                    // Tag, so a type of that name from any namespace
                                                    // matches.
                                                    if (traceParent is Border b && b.Tag?.GetType().Name == "ChatMessage")
                                                    {
                                                        chatMessageBorder = b;
                                                        break;
                                                    }
                                                    // GetParent returns null at the root of the visual
                                                    // tree, which ends the scan early.
                                                    traceParent = VisualTreeHelper.GetParent(traceParent);
                                                }
                                                
                                                // Prioritize the ChatMessage border if found, otherwise use the generic border
                                                targetElement = chatMessageBorder ?? borderAncestor;
                                            }
                                        }
                                        else
                                        {
                                            AddDebugMessage("Element is a button - not overriding with Border ancestor");
                                        }

                                        // Raise the mouse events on the target element
                                        targetElement.RaiseEvent(previewArgs);
                                        // The Border substitution only changes where the events
                                        // are raised. Focus below is still decided from
                                        // hitElement.
                                        targetElement.RaiseEvent(directArgs);
                                    }
                                }

                                // Logic to set focus for input elements
                                if (hitElement.Focusable)
                                {
                                    // The focus step runs for the GridSplitter, track-click
                                    // Slider, thumb-drag Slider, ToggleButton and generic
                                    // branches. The Button, title-bar, Rectangle, TextBox and
                                    // text-input branches return before it.
                                    hitElement.Focus();
                                    AddDebugMessage($"Focus set to {hitElement.GetType().Name}");
                                }
                                else
                                {
                                    // A non-focusable hit hands focus to the first IInputElement
                                    // with Focusable set, taken from the sequence
                                    // GetSelfAndVisualAncestors yields for the hit. If none
                                    // qualifies, focus is left unchanged.
                                    var focusableElement = VisualTreeHelperExtensions.GetSelfAndVisualAncestors(hitElement)
                                        .OfType<System.Windows.IInputElement>()
                                        .FirstOrDefault(e => e.Focusable);
                                    if (focusableElement != null)
                                    {
                                        focusableElement.Focus();
                                        AddDebugMessage($"Focus set to parent {focusableElement.GetType().Name}");
                                    }
                                }
                            }
                        }
                        else if (!isDown)
                        {
                            // MouseUp
                            if (hitElement is System.Windows.Controls.TextBox || FindAncestorOfType<System.Windows.Controls.TextBox>(hitElement) != null)
                            {
                                // A release over a TextBox returns before the capture release and
                                // GridSplitter cleanup below.
                                AddDebugMessage($"WARNING: TextBox mouse up reached programmatic handler");
                                return; // Don't process TextBox mouse up when we're the one handling events
                            }
                            // Special handling for GridSplitter mouse up to complete drag operation
                            var capturedElement = Mouse.Captured as System.Windows.Controls.GridSplitter;
                            // A captured GridSplitter means a splitter drag started on a press is
                            // in progress. The release completes it wherever the cursor now is,
                            // whatever element was hit.
                            if (capturedElement != null)
                            {
                                try
                                {
                                    // Ensure mouse is properly captured for GridSplitter operation
                                    if (Mouse.Captured != capturedElement)
                                    {
                                        Mouse.Capture(capturedElement, CaptureMode.Element);
                                    }
                                    
                                    // Use proper mouse event args for GridSplitter
                                    var gridSplitterMouseUpArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                                    {
                                        RoutedEvent = Mouse.MouseUpEvent,
                                        Source = capturedElement
                                    };
                                    // The generic Mouse.MouseUpEvent is raised on the splitter
                                    // with the Left button, whichever button was actually
                                    // released.
                                    capturedElement.RaiseEvent(gridSplitterMouseUpArgs);
                                    
                                    // Also raise DragCompleted event to properly complete the drag
                                    var splitterThumb = (capturedElement.Template?.FindName("PART_Thumb", capturedElement) as System.Windows.Controls.Primitives.Thumb);
                                    // DragCompleted is raised on the splitter's PART_Thumb only
                                    // while that thumb reports IsDragging. It carries
                                    // _lastDragDelta as the horizontal and vertical change, with
                                    // canceled set to false.
                                    if (splitterThumb != null && splitterThumb.IsDragging)
                                    {
                                        splitterThumb.RaiseEvent(new System.Windows.Controls.Primitives.DragCompletedEventArgs(_lastDragDelta.X, _lastDragDelta.Y, false));
                                    }
                                    
                                    // The return still runs the finally block, so the drag fields
                                    // are reset even after this early exit.
                                    return; // Exit early for GridSplitter handling
                                }
                                finally
                                {
                                    // Always clean up drag state regardless of errors
                                    _isDragging = false;
                                    // The finally clears every field the splitter drag used, on
                                    // success or on an exception, so the next press starts with no
                                    // drag in progress.
                                    _dragTargetInfo = null;
                                    _currentCursorType = CursorType.Default;
                                    _gridSplitterAccumulatedDelta = new Point(0, 0);
                                    _dragStartPosition = new Point();
                                    _lastDragDelta = new Point();
                                    _accumulatedDelta = new Point();
                                    // _suppressMouseWarp is set to false as part of the same
                                    // reset.
                                    _suppressMouseWarp = false; // Re-enable mouse warping
                                    
                                    // Release mouse capture and show system cursor
                                    try 
                                    {
                                        // Failures in releasing capture or in ShowSystemCursor are
                                        // swallowed, so the reset above is never undone by them.
                                        capturedElement.ReleaseMouseCapture();
                                        ShowSystemCursor();
                                    }
                                    catch {}
                                    
                                    // InvalidateVisual redraws the cursor with the Default shape
                                    // set above.
                                    InvalidateVisual();
                                    AddDebugMessage("GridSplitter drag completed and cleaned up");
                                }
                            }
                            
                            // Check for context menu item first
                            var menuItemForUp = hitElement as System.Windows.Controls.MenuItem
                                               ?? FindAncestorOfType<System.Windows.Controls.MenuItem>(hitElement);
                            // The menu item action runs on release, and only when a context menu
                            // was open at the start of this call.
                            if (menuItemForUp != null && isContextMenuOpen)
                            {
                                AddDebugMessage($"Handling MenuItem mouse up for {menuItemForUp.Header}");
                                
                                // Raise the mouse up events first
                                menuItemForUp.RaiseEvent(previewArgs);
                                // The release events are raised before the action runs, so item
                                // handlers see the mouse-up first.
                                menuItemForUp.RaiseEvent(directArgs);
                                
                                // Now execute the menu item action
                                bool actionExecuted = false;
                                try
                                {
                                    // Execute the command first if available
                                    if (menuItemForUp.Command != null)
                                    {
                                        AddDebugMessage($"Executing command for menu item: {menuItemForUp.Header}");
                                        // A bound Command takes precedence. If CanExecute is false
                                        // nothing runs, actionExecuted stays false, and the menu
                                        // stays open.
                                        if (menuItemForUp.Command.CanExecute(menuItemForUp.CommandParameter))
                                        {
                                            menuItemForUp.Command.Execute(menuItemForUp.CommandParameter);
                                            AddDebugMessage($"Command executed successfully for: {menuItemForUp.Header}");
                                            actionExecuted = true;
                                        }
                                        else
                                        {
                                            AddDebugMessage($"Command cannot execute for: {menuItemForUp.Header}");
                                        }
                                    }
                                    else
                                    {
                                        // Raise the Click event which should trigger the context menu handler
                                        AddDebugMessage($"Triggering Click event for menu item: {menuItemForUp.Header}");
                                        // Without a Command, the routed MenuItem Click event is
                                        // raised with the item as source, which reaches Click
                                        // handlers on the item and its ancestors.
                                        menuItemForUp.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent, menuItemForUp));
                                        AddDebugMessage($"Click event raised for: {menuItemForUp.Header}");
                                        actionExecuted = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // After an exception actionExecuted may still be false, in
                                    // which case the context menu stays open.
                                    AddDebugMessage($"Error executing menu item action: {ex.Message}");
                                }

                                // Explicitly close the parent ContextMenu once the menu item action has run
                                if (actionExecuted)
                                {
                                    // The menu is only closed after a successful action, and only
                                    // if FindAncestorOfType yields a ContextMenu for the item.
                                    var parentContextMenu = FindAncestorOfType<System.Windows.Controls.ContextMenu>(menuItemForUp);
                                    if (parentContextMenu != null)
                                    {
                                        AddDebugMessage($"Closing context menu after menu item action");
                                        parentContextMenu.IsOpen = false;
                                    }
                                }

                                // Menu item releases skip the capture release, Border targeting
                                // and Click raising below.
                                return; // Exit early for menu item processing
                            }

                            // Regular mouse up handling for other elements

                            // Special case for Rectangle - route mouse events directly without CanExecute checks
                            if (hitElement is System.Windows.Shapes.Rectangle rect2)
                            {
                                // A Rectangle release clears any mouse capture and raises the
                                // release events directly on the Rectangle, then returns without
                                // the Button or ToggleButton Click logic.
                                AddDebugMessage($"=== RECTANGLE MOUSE UP DEBUG ===");
                                AddDebugMessage($"Rectangle Name: {rect2.Name}");
                                AddDebugMessage($"Rectangle Tag: {rect2.Tag}");

                                // Clear mouse capture to prevent releasing it when rectangle becomes enabled
                                if (Mouse.Captured != null)
                                {
                                    // Capture(null) releases whatever element currently holds the
                                    // mouse.
                                    Mouse.Capture(null);
                                }

                                // Raise the mouse up events directly without additional checks
                                rect2.RaiseEvent(previewArgs);
                                rect2.RaiseEvent(directArgs);

                                AddDebugMessage($"Mouse up events raised successfully for Rectangle");
                                AddDebugMessage($"=== RECTANGLE MOUSE UP COMPLETED ===");
                                return;
                            }

                            // Clear mouse capture for regular mouse up handling too
                            if (Mouse.Captured != null)
                            {
                                // Every other release clears capture too, which ends captures
                                // taken by slider and title-bar presses. _isDragging and the other
                                // drag fields are not reset on this path.
                                Mouse.Capture(null);
                            }

                            // The target rule is the same as on press: ButtonBase hits keep the
                            // raw element, everything else prefers a ChatMessage-tagged Border,
                            // then the nearest Border.
                            var targetElement = hitElement;

                            // Don't override with Border ancestor if the hit element is already a button or button ancestor
                            bool isButtonForMouseUp = hitElement is System.Windows.Controls.Primitives.ButtonBase ||
                                                      FindAncestorOfType<System.Windows.Controls.Primitives.ButtonBase>(hitElement) != null;

                            if (!isButtonForMouseUp)
                            {
                                // The hit element counts if it is a Border itself, otherwise its
                                // nearest Border ancestor is used.
                                Border? borderAncestor = hitElement as System.Windows.Controls.Border ?? FindAncestorOfType<System.Windows.Controls.Border>(hitElement);
                                if (borderAncestor != null)
                                {
                                    // Special case: Prioritize message bubbles over generic borders for mouse events  
                                    AddDebugMessage($"Found Border ancestor for mouse up event - using Border instead of {hitElement.GetType().Name}");
                                    Border? chatMessageBorder = null;
                                    DependencyObject? traceParent = borderAncestor;
                                    // Trace up from the border ancestor to find the ChatMessage
                                    for (int i = 0; traceParent != null && i < 15; i++)
                                    {
                                        // The same 15-level scan from the Border upward, matching
                                        // the Tag's short type name.
                                        if (traceParent is Border b && b.Tag?.GetType().Name == "ChatMessage")
                                        {
                                            chatMessageBorder = b;
                                            break;
                                        }
                                        // The scan ends early at the visual root, where GetParent
                                        // returns null.
                                        traceParent = VisualTreeHelper.GetParent(traceParent);
                                    }
                                    
                                    // Prioritize the ChatMessage border if found, otherwise use the generic border
                                    targetElement = chatMessageBorder ?? borderAncestor;
                                }
                            }
                            else
                            {
                                AddDebugMessage("Element is a button - not overriding with Border ancestor");
                            }

                            targetElement.RaiseEvent(previewArgs);
                            // The release events always go to the chosen target, for any button,
                            // before the left-button-only Click logic below.
                            targetElement.RaiseEvent(directArgs);

                            // Only a left button release clicks a button
                            if (button != MouseButton.Left)
                            {
                                // Right and middle releases end here, so they never raise Click or
                                // change IsChecked.
                                return;
                            }

                            // Manually raise Click event on Button or ToggleButton to ensure they trigger their Click handlers
                            var plainButton = hitElement as System.Windows.Controls.Button ?? FindAncestorOfType<System.Windows.Controls.Button>(hitElement);
                            // The routed Click event is raised on the Button found as the hit or
                            // its ancestor, with the button as source, so its Click handlers run.
                            if (plainButton != null)
                            {
                                // Create and raise the Click event
                                plainButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, plainButton));
                                AddDebugMessage($"Raised Click event on regular Button: {plainButton.Content}");
                            }
                            else
                            {
                                var genericButton = hitElement as System.Windows.Controls.Button ?? FindAncestorOfType<System.Windows.Controls.Button>(hitElement);
                                if (genericButton != null)
                                {
                                    genericButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, genericButton));
                                }
                            }

                            // ToggleButton is handled separately from Button, and CheckBox and
                            // RadioButton derive from it, so they are matched here too.
                            var toggleButton = hitElement as System.Windows.Controls.Primitives.ToggleButton ?? FindAncestorOfType<System.Windows.Controls.Primitives.ToggleButton>(hitElement);
                            if (toggleButton != null)
                            {
                                // A RadioButton is always set to checked. Other toggle buttons
                                // flip, with null treated as unchecked: null becomes true, true
                                // becomes false, false becomes true. Click is raised after the
                                // state change.
                                toggleButton.IsChecked = toggleButton is System.Windows.Controls.RadioButton || !(toggleButton.IsChecked ?? false);
                                toggleButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, toggleButton));
                            }
                        }
                    }
                    else
                    {
                        // With no element hit, nothing is raised and neither capture nor drag
                        // state is touched, even on a button-up.
                        AddDebugMessage("No element hit at cursor position");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the handling ends the click here, after being logged.
                AddDebugMessage($"Error processing click: {ex.Message}");
                // The stack trace is logged alongside the message.
                AddDebugMessage($"Stack trace: {ex.StackTrace}");
            }
        }
    }
}
