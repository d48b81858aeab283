/*
 * Builds the editor for bool properties and keeps it in two-way sync with the property. In normal
 * mode the widget hint picks a toggle button, a check box or a switch. In compact mode a tinted
 * icon toggle is used instead. In both modes, property change notifications push the value into
 * the control on the UI thread, and the control's IsChecked stream writes back into the property.
 * Every subscription is tied to the inspector's Disposables. The property value must be a non-null
 * bool, since it is cast directly.
 */
using System;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Core;
using Core.Avalonia;
using Core.Misc;
using ReactiveUI;

namespace AvaloniaCommon.Controls;

[HandlesTypes(typeof(bool))]
public class BooleanInspector : LabelledPropertyInspector
{
    public BooleanInspector() : base() { }
    
    public override Control CreateValueControl(IProperty p, bool compact = false)
    {
        if (compact) return CreateTintToggle(p);
        
        // ToggleButton shows an icon toggle button, Checkbox a check box, and any other hint a switch.
        ToggleButton booleanEditor = p.WidgetHint switch
        {
            WidgetHint.ToggleButton => new ToggleButton
            {
                Classes = { "sidebar" },
                Content = new IconLabel()
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Icon = p.IconSet?["default"],
                    Text = compact ? null : p.DisplayName,
                }
            },
            WidgetHint.Checkbox => new CheckBox(),
            _ => new ToggleSwitch(),
        };

        p.Changed
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe((_) =>
             {
                 // Reads p.Value rather than the notification payload, so the control shows the
                 // property's current value.
                 booleanEditor.IsChecked = (bool)p.Value;
             })
            .DisposeWith(Disposables);

        // Every IsChecked change, including user clicks, is written back into the property.
        booleanEditor
            .GetObservable(ToggleButton.IsCheckedProperty)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe((value) =>
            {
                p.Value = value;
            })
            .DisposeWith(Disposables);

        // Sets the starting state from the property once both directions are wired.
        booleanEditor.IsChecked = (bool)p.Value;
        
        return booleanEditor;
    }

    public Control CreateTintToggle(IProperty p)
    {
        // With a transparent background, on and off show only as a white or dark gray icon tint.
        TintToggle tintToggle = new TintToggle
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Padding = new Thickness(12, 0, 12, 0),
            Icon = p.IconSet?["default"],
            Background = Brushes.Transparent,
            OnTint = Brushes.White,
            OffTint = Brushes.DarkGray
        };

        // Set before the subscriptions below, so the first IsChecked value that the observable
        // reports already matches the property.
        tintToggle.IsChecked = (bool)p.Value;        

        p.Changed
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe((_) =>
             {
                 tintToggle.IsChecked = (bool)p.Value;
             })
            .DisposeWith(Disposables);

        tintToggle
            .GetObservable(TintToggle.IsCheckedProperty)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe((value) =>
            {
                p.Value = value;
            })
            .DisposeWith(Disposables);

        return tintToggle;
    }
}
