/*
 * Edits string properties with a TextBox bound both ways: every non-null text change is written to
 * the property, and property changes replace the text on the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Core;
using Core.Misc;
using ReactiveUI;
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables.Fluent;

namespace AvaloniaCommon.Controls;

[HandlesTypes(typeof(string))]
public class StringInspector : LabelledPropertyInspector
{
    public override Control CreateValueControl(IProperty p, bool compact = false)
    {
        TextBox stringEditor = new();
        stringEditor.GetObservable(TextBox.TextProperty)
            .Where(v => v != null)
            .Subscribe(v =>
            {
                p.Value = v;
            }).DisposeWith(Disposables);

        p.Changed
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(a =>
            {
                stringEditor.Text = a.ToString(); ;
            }).DisposeWith(Disposables);

        // The starting text comes from the property's ToString rather than from its Value.
        stringEditor.Text = p.ToString();
        return stringEditor;
    }
}
