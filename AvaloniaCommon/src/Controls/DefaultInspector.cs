#region

using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Controls;
using Core;
using Core.Misc;
using ReactiveUI;

#endregion

namespace AvaloniaCommon.Controls;

/// <summary>
///     The default <see cref="LabelledPropertyInspector" />, if a specific
///     inspector is not defined for something. May display non-writable content.
/// </summary>
[HandlesTypes()]
public class DefaultInspector : LabelledPropertyInspector
{
    /// <inheritdoc />
    public override Control CreateValueControl(IProperty p, bool compact = false)
    {
        TextBlock label = new TextBlock { Classes = { "text" } };

        // Each change event's payload is shown through ToString on the UI thread. The text stays
        // empty until the first change arrives.
        p.Changed.ObserveOn(RxApp.MainThreadScheduler).Subscribe(a => { label.Text = a.ToString(); })
            .DisposeWith(Disposables);

        return label;
    }
}
