/*
 * Base for inspectors that render a property as a name label in grid column 0, a value control
 * from the subclass's CreateValueControl in column 1, and, on request, a sync checkbox in column
 * 2. The caller places the returned controls into one grid row. Subscriptions made here are added
 * to the shared Disposables set, which subclasses also use, and Dispose releases them together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Core;
using Core.Ext;
using Core.Misc;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Disposables.Fluent;

namespace AvaloniaCommon.Controls;

public abstract class LabelledPropertyInspector : PropertyInspector, IDisposable
{
    public abstract Control CreateValueControl(IProperty p, bool compact = false);

    public static TextBlock CreatePropertyLabel(IProperty p)
    {
        // The text is the display name followed by a colon, so a display name of Gain gives
        // "Gain:"; a non-null description becomes a tooltip with font size 18.
        TextBlock label = new()
        {
            Text = p.DisplayName + ":",
            Classes= { "grey_text" },
            Margin = ObjectInspector.CELL_MARGIN,
            HorizontalAlignment= Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        if (p.Description != null)
        {
            ToolTip.SetTip(label, new TextBlock { Text = p.Description, FontSize = 18 });
        }

        return label;
    }

    public override IEnumerable<Control> CreateControls(IProperty p, bool forceReadOnly = false, bool compact = false, uint level = 0, bool createCheckbox = false, ObjectInspector? inspector = null)
    {
        List<Control> result = new();
        TextBlock label = CreatePropertyLabel(p);
        Control valueControl = CreateValueControl(p, compact);
        valueControl.Margin = ObjectInspector.CELL_MARGIN;
        valueControl.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        valueControl.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
        Grid.SetColumn(label, 0);

        // The label and the value control follow the property's visibility together, so hiding a
        // property hides both halves of its row; the two assignments below set the starting state
        // directly.
        p.IsVisibleChanged.Subscribe(isVisible => 
        {
            label.IsVisible = isVisible;
            valueControl.IsVisible = isVisible;
        }).DisposeWith(Disposables);

        label.IsVisible = p.IsVisible;
        valueControl.IsVisible= p.IsVisible;

        result.Add(label);
        Grid.SetColumn(valueControl, 1);
        result.Add(valueControl);

        // Properties whose type is assignable to CAction get no checkbox, even when one is
        // requested.
        if (createCheckbox && !p.ValueType.IsAssignableTo(typeof(CAction)))
        {
            CheckBox chkBox = new()
            {
            };

            // This flag stops feedback: while MarkedForSync is being copied into the box, the
            // box's own change handler must not write the same value back to the property.
            bool isUpdatingCheckBox = false;
            chkBox.IsChecked = p.MarkedForSync;

            p.WhenAnyValue(x => x.MarkedForSync)
                .DistinctUntilChanged()
                .Subscribe(marked =>
                {
                    isUpdatingCheckBox = true;
                    chkBox.IsChecked = marked;
                    isUpdatingCheckBox = false;
                })
                .DisposeWith(Disposables);

            // Skip(1) drops the current value that the Avalonia observable emits on subscribe, so
            // only later toggles reach the property; an indeterminate null state is stored as
            // false.
            chkBox.GetObservable(ToggleButton.IsCheckedProperty)
                .Skip(1)
                .Subscribe(chk =>
                {
                    if (isUpdatingCheckBox)
                        return;
                    p.MarkedForSync = chk ?? false;
                })
                .DisposeWith(Disposables);

            Grid.SetColumn(chkBox, 2);
            result.Add(chkBox);
        }

        return result;
    }

    public void Dispose() => Disposables.Dispose();
}
