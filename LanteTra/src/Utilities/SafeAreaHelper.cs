using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Platform;
using LanteTra.Services;

namespace LanteTra.Utilities
{
    /// <summary>
    /// Static utility that subscribes a TemplatedControl host to the TopLevel's insets manager
    /// and applies the reported safe area (status bar, cutouts) as the host's Padding.
    /// </summary>
    public static class SafeAreaHelper
    {
        /// <summary>
        /// Hooks the TemplatedControl to the TopLevel's insets manager once it is attached
        /// to the visual tree.  No-op when the TopLevel exposes no insets manager.
        /// </summary>
        public static void ApplySafeAreaPadding(TemplatedControl host)
        {
            // The TopLevel and its insets manager can only be found once the host is in the visual
            // tree, so the lookup waits for attachment.
            host.AttachedToVisualTree += (_, _) => Attach(host);
        }

        private static void Attach(TemplatedControl host)
        {
            try
            {
                var topLevel    = TopLevel.GetTopLevel(host);
                var insetsManager = topLevel?.InsetsManager;
                if (insetsManager is null) return;

                // Ask for edge-to-edge inset reporting.
                insetsManager.DisplayEdgeToEdgePreference = true;

                // Later changes to the safe area, such as rotation or the status bar showing,
                // update the padding again.
                System.EventHandler<SafeAreaChangedArgs> onSafeAreaChanged = (_, e) =>
                {
                    host.Padding = e.SafeAreaPadding;
                };
                insetsManager.SafeAreaChanged += onSafeAreaChanged;

                // The subscription ends when the host leaves the visual tree; the next attach subscribes again.
                System.EventHandler<VisualTreeAttachmentEventArgs>? onDetached = null;
                onDetached = (_, _) =>
                {
                    insetsManager.SafeAreaChanged -= onSafeAreaChanged;
                    host.DetachedFromVisualTree -= onDetached;
                };
                host.DetachedFromVisualTree += onDetached;

                // The current value is applied at once, because the event above only reports later
                // changes.
                host.Padding = insetsManager.SafeAreaPadding;
                LogService.Instance.Info("SafeArea",
                    $"Safe area padding applied: {host.Padding}");
            }
            catch (System.Exception ex)
            {
                // A failure is logged and not rethrown, so the page still loads without safe-area
                // padding.
                LogService.Instance.Warning("SafeArea",
                    $"Safe area handling failed: {ex.Message}");
            }
        }
    }
}
