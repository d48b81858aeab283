/*
 * Shows a toast in the window holding a visual: Show finds that window, creates its notification
 * manager on the first toast and reuses it afterwards, while the four helpers only pick the
 * NotificationType.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;

namespace LanteTra.Services;

/// <summary>
/// Shows toast notifications in the window of the given visual, through one
/// <see cref="WindowNotificationManager"/> per window.
/// </summary>
public sealed class NotificationService
{
    /// <summary>
    /// ConditionalWeakTable keys the managers by window without keeping a closed window alive; each
    /// entry goes once its TopLevel is collected.
    /// </summary>
    private readonly ConditionalWeakTable<TopLevel, WindowNotificationManager> managers = new();

    public static NotificationService Shared { get; } = new();

    private NotificationService()
    {
    }

    /// <summary>Does nothing while the visual is not shown in a window.</summary>
    public void Show(Visual visual, string title, string message, NotificationType type)
    {
        if (TopLevel.GetTopLevel(visual) is not { } topLevel)
        {
            return;
        }

        // The factory runs only for a window's first toast, so later toasts share one manager,
        // which shows at most three at a time.
        var manager = managers.GetValue(topLevel, host => new WindowNotificationManager(host)
        {
            Position = NotificationPosition.BottomRight,
            MaxItems = 3
        });
        manager.Show(new Notification(title, message, type));
    }

    public void ShowInfo(Visual visual, string title, string message) => Show(visual, title, message, NotificationType.Information);

    public void ShowSuccess(Visual visual, string title, string message) => Show(visual, title, message, NotificationType.Success);

    public void ShowWarning(Visual visual, string title, string message) => Show(visual, title, message, NotificationType.Warning);

    public void ShowError(Visual visual, string title, string message) => Show(visual, title, message, NotificationType.Error);
}
