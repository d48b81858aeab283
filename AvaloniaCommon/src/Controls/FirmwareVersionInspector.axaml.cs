/*
 * Shows a FirmwareVersion property as read-only text beside an UpdateIndicator bound to the same
 * property, laid out in a three-column grid. The static Create builds the view so it can be called
 * without an instance, and CreateValueControl forwards to it. Because UseDefaultReadOnlyControl is
 * false, read-only properties keep this view instead of the default one.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Core;
using Core.Avalonia;
using Core.Misc;
using RDM;
using RDM.DeviceMapper;
using System;
using System.Reactive.Linq;

namespace AvaloniaCommon.Controls;

[HandlesTypes(typeof(FirmwareVersion))]
public class FirmwareVersionInspector : LabelledPropertyInspector
{
    public override bool UseDefaultReadOnlyControl => false;

    public static Control Create(IProperty p, bool compact = false)
    {
        // Any property not typed as FirmwareVersion makes Create throw, because the text
        // subscription below needs the typed Changed stream.
        if (p is not IProperty<FirmwareVersion> ap)
        {
            throw new Exception($"{nameof(FirmwareVersionInspector)} can only be used with properties of type {nameof(FirmwareVersion)}.");
        }

        UpdateIndicator indicator = new()
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            SoftwareVersionProperty = p
        };

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition(1.0, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // Leftover width is split by star weights 1.0 to 0.1, so the label column gets ten
        // elevenths of it, the indicator keeps its natural width, and the third column stays empty
        // as right-hand padding.
        grid.ColumnDefinitions.Add(new ColumnDefinition(0.1, GridUnitType.Star));

        TextBlock label = new() { Classes = { "text" }, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        
        ap.Changed
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(a => label.Text = a.ToString() ?? "<unknown>");

        Grid.SetColumn(label, 0);
        Grid.SetColumn(indicator, 1);
        grid.Children.Add(label);
        grid.Children.Add(indicator);
        return grid;
    }

    public override Control CreateValueControl(IProperty p, bool compact = false) => Create(p, compact);
}
