using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanteTra.UserControls;

/// <summary>
/// A horizontal reference line drawn on a chart.
/// </summary>
public sealed partial class PlotReferenceLine : ObservableObject
{
    /// <summary>
    /// Position on the value axis; the line is horizontal, so this single number places it.
    /// </summary>
    [ObservableProperty] private double value;
    [ObservableProperty] private string label;

    /// <summary>Stroke for the line.</summary>
    [ObservableProperty] private IBrush? stroke;

    [ObservableProperty] private bool isVisible = true;

    /// <summary>
    /// Leaves label null until set; use the other constructor when a label is needed at creation.
    /// </summary>
    public PlotReferenceLine()
    {
    }

    public PlotReferenceLine(double value, string label, IBrush? stroke = null)
    {
        // Assigns the backing fields directly, so no PropertyChanged is raised while constructing.
        this.value = value;
        this.label = label;
        this.stroke = stroke;
    }
}

/// <summary>
/// One line on a chart.
/// </summary>
public sealed partial class PlotSeries : ObservableObject
{
    [ObservableProperty] private string name = string.Empty;
    /// <summary>
    /// Defaults to an empty shared array so a new series is never null and draws nothing.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<Point> points = System.Array.Empty<Point>();

    /// <summary>Line stroke.</summary>
    [ObservableProperty] private IBrush? stroke;

    [ObservableProperty] private double strokeThickness = 1.5;
    [ObservableProperty] private bool isVisible = true;

    /// <summary>
    /// Opacity of the area fill beneath the curve.
    /// </summary>
    [ObservableProperty] private double fillOpacity;

    /// <summary>
    /// Whether a marker is drawn at the most recent sample.
    /// </summary>
    [ObservableProperty] private bool showEndMarker;

    /// <summary>
    /// Whether newly appended points are animated.
    /// </summary>
    [ObservableProperty] private bool animateAppend;

    public PlotSeries()
    {
    }

    public PlotSeries(string name, IReadOnlyList<Point> points, IBrush? stroke = null)
    {
        this.name = name;
        // The list is stored as given; replace Points with a new list to raise a change
        // notification.
        this.points = points;
        this.stroke = stroke;
    }
}
