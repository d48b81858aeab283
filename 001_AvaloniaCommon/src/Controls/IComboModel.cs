using System.Collections;
using System.Collections.Generic;
using Core;
using DynamicData;

namespace AvaloniaCommon.Controls;

/// <summary>
/// Exposes the choices both as strings and as an IList.
/// </summary>
public interface IComboModel : IPropertyBag, IList
{
    IEnumerable<string> Options { get; }
    int SelectedIndex { get; set; }
    /// <summary>
    /// Observable handle for SelectedIndex, for bindings that watch it.
    /// </summary>
    IProperty SelectedIndexProperty { get; }
}
