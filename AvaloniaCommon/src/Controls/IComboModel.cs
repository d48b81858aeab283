using System.Collections;
using System.Collections.Generic;
using Core;
using DynamicData;

namespace AvaloniaCommon.Controls;

/// <summary>
/// Exposes the choices as strings and the index of the chosen one.
/// </summary>
public interface IComboModel : IPropertyBag
{
    IEnumerable<string> Options { get; }
    int SelectedIndex { get; set; }
    /// <summary>
    /// Observable handle for SelectedIndex, for bindings that watch it.
    /// </summary>
    IProperty SelectedIndexProperty { get; }
}
