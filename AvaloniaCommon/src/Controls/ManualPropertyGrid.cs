/*
 * Lays out controls in rows of a two-column grid whose columns share the width equally, adding one
 * auto-height row per call.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Core;

namespace AvaloniaCommon.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Core.Ext;


public class ManualPropertyGrid : Grid
{



    protected int currentRow = 0;

    public ManualPropertyGrid()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;

        ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
    }

    public void AddRow(IEnumerable<Control> controls)
    {
        RowDefinitions.Add(new()
        {
            Height = GridLength.Auto
        });

        foreach (var c in controls)
        {

            // Only the row is set, so each control keeps whatever column it already carries,
            // column 0 by default; currentRow stays equal to the row count only while rows are
            // added through AddRow.
            SetRow(c, currentRow);
            Children.Add(c);
        }

        currentRow ++;
    }

    public void AddProperty(IProperty p)
    {
        AddRow(PropertyInspector.Create(p));

    }
}
