/*
 * Wraps NotificationWindow dialogs behind one static entry point, choosing the button set, a
 * danger flag and optional confirm text for each kind of message. Every method resolves an owner
 * through GetOwnerWindow before showing, so a dialog attaches to the given window, else the active
 * one, else the main window. All methods but ShowInfoNonBlocking return the dialog's
 * MessageBoxResult.
 */
using System.Linq;
using System.Windows;
using BraroRix.CustomControls;

namespace BraroRix.Services;

/// <summary>
/// Provides centralized notification dialogs for the entire application
/// </summary>
public static class NotificationService
{
    /// <summary>
    /// ShowError, ShowWarning, ShowInfo and ShowSuccess pass identical arguments to
    /// NotificationWindow.Show with a single OK button and differ only in their default title.
    /// </summary>
    public static MessageBoxResult ShowError(string message, string title = "Error", Window? owner = null)
    {
        return NotificationWindow.Show(message, title, MessageBoxButton.OK, false, null, GetOwnerWindow(owner));
    }

    public static MessageBoxResult ShowWarning(string message, string title = "Warning", Window? owner = null)
    {
        return NotificationWindow.Show(message, title, MessageBoxButton.OK, false, null, GetOwnerWindow(owner));
    }

    public static MessageBoxResult ShowInfo(string message, string title = "Information", Window? owner = null)
    {
        return NotificationWindow.Show(message, title, MessageBoxButton.OK, false, null, GetOwnerWindow(owner));
    }

    public static MessageBoxResult ShowSuccess(string message, string title = "Success", Window? owner = null)
    {
        return NotificationWindow.Show(message, title, MessageBoxButton.OK, false, null, GetOwnerWindow(owner));
    }

    public static MessageBoxResult ShowQuestion(string message, string title = "Question", Window? owner = null)
    {
        return NotificationWindow.Show(message, title, MessageBoxButton.YesNo, false, null, GetOwnerWindow(owner));
    }
    
    /// <summary>
    /// The only method that passes true for the danger flag; a null confirmButtonText is forwarded
    /// unchanged.
    /// </summary>
    public static MessageBoxResult ShowDangerQuestion(string message, string title = "Warning", string? confirmButtonText = null, Window? owner = null)
    {
        return NotificationWindow.Show(message, title, MessageBoxButton.YesNo, true, confirmButtonText, GetOwnerWindow(owner));
    }

    public static MessageBoxResult ShowConfirmation(string message, string title = "Confirmation", Window? owner = null)
    {
        return NotificationWindow.Show(message, title, MessageBoxButton.OKCancel, false, null, GetOwnerWindow(owner));
    }

    /// <summary>
    /// Returns the window itself via ShowNonBlocking instead of a result, so the caller keeps a
    /// handle to it.
    /// </summary>
    public static NotificationWindow ShowInfoNonBlocking(string message, string title = "Information", Window? owner = null)
    {
        return NotificationWindow.ShowNonBlocking(message, title, MessageBoxButton.OK, false, null, GetOwnerWindow(owner));
    }

    private static Window? GetOwnerWindow(Window? explicitOwner)
    {
        // An explicit owner takes precedence over the active or main window.
        if (explicitOwner != null)
            return explicitOwner;

        // Get the currently active window
        var activeWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        // When no window is active, this falls back to MainWindow. Application.Current is null
        // when no WPF Application exists, so the owner passed to Show can be null.
        return activeWindow ?? Application.Current?.MainWindow;
    }
}
