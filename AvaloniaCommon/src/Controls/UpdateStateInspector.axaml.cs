/*
 * Shows an UpdateState property with an UpdateStateIndicator, and because
 * UseDefaultReadOnlyControl is false, read-only properties keep this view as well.
 */
using Avalonia.Controls;
using Core;
using Core.Avalonia;
using Core.Misc;
using ReactiveUI;
using RDM;
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables.Fluent;

namespace AvaloniaCommon.Controls;

[HandlesTypes(typeof(UpdateState))]
public class UpdateStateInspector : LabelledPropertyInspector
{
    public override bool UseDefaultReadOnlyControl => false;

    public override Control CreateValueControl(IProperty p, bool compact = false)
    {
        UpdateStateIndicator indicator = new();
        // The state is set now and on each change only when the value really is an UpdateState;
        // any other value, null included, leaves the indicator at its last state.
        if (p.Value is UpdateState state)
        {
            indicator.State = state;
        }

        p.Changed
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ =>
            {
                if (p.Value is UpdateState state)
                {
                    indicator.State = state;
                }
            })
            .DisposeWith(Disposables);

        return indicator;
    }
}
