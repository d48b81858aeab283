/*
 * Attaches a double RowProgress value, defaulting to 0, to TreeDataGridRow elements, with static
 * helpers that set and read it on a given row.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace AvaloniaCommon.Controls;

public static class RowExtensions
{
    // Attached property for Progress
    public static readonly AttachedProperty<double> RowProgressProperty =
        AvaloniaProperty.RegisterAttached<TreeDataGridRow, double>(
            "RowProgress",
            typeof(RowExtensions),
            defaultValue: 0);

    // Helper methods for convenience
    public static void SetRowProgress(TreeDataGridRow element, double value)
        => element.SetValue(RowProgressProperty, value);

    /// <summary>
    /// A row that was never given a progress value reads back as 0, the registered default.
    /// </summary>
    public static double GetRowProgress(TreeDataGridRow element)
        => element.GetValue(RowProgressProperty);
}
