/*
 * Builds the editor for AsyncAction properties: a rounded button showing the property's icon and
 * display name that awaits the property's current action when clicked. The button is disabled
 * while the action runs, so clicks cannot start overlapping runs. A null action makes a click only
 * log.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Core;
using Core.Avalonia;
using Core.Misc;
using ReactiveUI;

namespace AvaloniaCommon.Controls;

[HandlesTypes(typeof(AsyncAction))]
public class AsyncActionInspector : LabelledPropertyInspector
{
    public AsyncActionInspector() : base() { }
    public override Control CreateValueControl(IProperty p, bool compact = false)
    {
        var actionTrigger = new Button()
        {
            Classes = { "primary", "sidebar" },
            CornerRadius = new CornerRadius(16),
            Content = new IconLabel()
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Icon = p.IconSet?["default"],
                Text = p.DisplayName,
            }
        };
        
        actionTrigger.Click += async (sender, args) =>
        {
            // Returns early if a run is still in progress and has left the button disabled.
            if (actionTrigger.IsEnabled is false) return; 
            
            var propertyAsAction = p as IProperty<AsyncAction>;
            Log.Write($"{propertyAsAction.Name} clicked.");
            if (propertyAsAction!.Value is not null)
            {
                // Disabled before awaiting, so a second click during the run is ignored.
                actionTrigger.IsEnabled = false;
                // If the action throws, the error is logged and the button is re-enabled.
                try
                {
                    // Value is read at click time, so replacing the property's action later
                    // changes what the next click runs.
                    await propertyAsAction.Value();
                }
                catch (Exception e)
                {
                    Log.Write($"{propertyAsAction.Name} failed: {e}");
                }
                finally
                {
                    actionTrigger.IsEnabled = true;
                }
            }
        };

        return actionTrigger;
    }
}
