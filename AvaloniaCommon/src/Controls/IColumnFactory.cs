/*
 * Declares how to build a TreeDataGrid template column over rows of type T.
 */
namespace AvaloniaCommon.Controls;

using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;

public interface IColumnFactory<T>
{
    TemplateColumn<T> CreateColumn(string propertyName, string displayName, GridLength? width = default, TemplateColumnOptions<T>? options = null);
}
