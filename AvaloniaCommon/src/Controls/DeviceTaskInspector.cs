#region

using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Core;
using Core.Misc;
using RDM;
using ReactiveUI;

#endregion

namespace AvaloniaCommon.Controls;

/// <summary>
///     Inspects a DeviceTask <see cref="IProperty" />, displaying a user interface
///     for monitoring and controlling the task execution.
/// </summary>
[HandlesTypes(typeof(DeviceTask))]
public class DeviceTaskInspector : LabelledPropertyInspector
{
    /// <inheritdoc />
    public override bool UseDefaultReadOnlyControl => false;

    /// <inheritdoc />
    public override Control CreateValueControl(IProperty p, bool compact = false)
    {
        var presenter = new ContentPresenter();

        // The presenter shows the DeviceTask itself as content, so the task's view comes from
        // whatever template matches DeviceTask. A non-DeviceTask value clears it to null.
        p.Changed.ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ =>
            {
                // When the content changes, update the UI accordingly
                presenter.Content = p.Value as DeviceTask;
            })
            .DisposeWith(Disposables);

        return presenter;
    }
}
