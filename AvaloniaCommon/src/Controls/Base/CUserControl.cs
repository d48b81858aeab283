/*
 * Base user control that creates a bottom-right notification manager, capped at three visible
 * items, on the first ShowNotification call and reuses it for every later notification; it also
 * exposes an Application property initialised from ICApplication.Instance.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using Core;

namespace AvaloniaCommon.Controls.Base;

public class CUserControl : UserControl
{
    private WindowNotificationManager? notificationManager;
    
    protected async Task ShowNotification(string title, string message, NotificationType notificationType)
    {
        // Only the first call creates the manager and waits 100 ms; later calls show the
        // notification at once.
        if (notificationManager is null)
        {
            notificationManager = new WindowNotificationManager(TopLevel.GetTopLevel(this))
            {
                Position = NotificationPosition.BottomRight,
                MaxItems = 3
            };
            
            // Small delay to ensure manager is initialized
            await Task.Delay(100);
        }

        notificationManager?.Show(new Notification(
            title: title,
            message: message,
            type: notificationType));
    }

    public ICApplication Application { get; set; } = ICApplication.Instance;
}
