/*
 * Builds the value control for an action-typed property: a full-width rounded button, labelled
 * with the property's default icon and its action name (or its display name when the action name
 * is empty), inside a border. Pressing the button logs the click and awaits the property's current
 * action. The button is disabled while the action runs, and any exception is logged. The border's
 * tooltip follows changes to the action's CanExecuteReasonProperty.
 */
#region

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Core;
using Core.Misc;
using ReactiveUI;

#endregion

namespace AvaloniaCommon.Controls;

/// <summary>
///     Displays a <see cref="CAction" /> as a <see cref="Button" />, which executes the action when pressed.
/// </summary>
[HandlesTypes(typeof(CAction))]
public class CActionInspector : LabelledPropertyInspector
{
    /// <inheritdoc />
    public override Control CreateValueControl(IProperty p, bool compact = false)
    {
        IProperty<CAction>? ap = p as IProperty<CAction>;

        var actionTrigger = new Button()
        {
            Classes =
            {
                "primary",
                "sidebar"
            },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(16),
            Content = new IconLabel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Icon = p.IconSet?["default"],
                Text = string.IsNullOrEmpty(p.ActionName) ? p.DisplayName : p.ActionName,
            }
        };

        Border actionTriggerBorder = new Border() { HorizontalAlignment = HorizontalAlignment.Stretch, Child = actionTrigger };
        // The subscription is bound to the action held when the control is built. If the property
        // holds no action, no subscription is made and the border never gets a tooltip. Replacing
        // the action later is not tracked.
        ap.Value?.CanExecuteReasonProperty.Changed.Subscribe(e => ToolTip.SetTip(actionTriggerBorder, e.Value));
        
        actionTrigger.Click += async (_, _) =>
        {
            Core.Log.Write(ap.Name + " clicked.");
            if (ap.Value is not null)
            {
                // Disabling before the await stops repeated clicks from starting overlapping
                // executions. The finally block re-enables the button even when the action throws.
                actionTrigger.IsEnabled = false;
                try
                {
                    await ap.Value.Execute();
                }
                catch (System.Exception ex)
                {
                    // Exceptions are logged and swallowed so they do not escape the async event
                    // handler.
                    Core.Log.Write(ap.Name + " failed: " + ex);
                }
                finally
                {
                    actionTrigger.IsEnabled = true;
                }
            }
        };

        return actionTriggerBorder;
    }
}
