/*
 * Edits byte, ushort, short, uint and int properties with a NumericUpDown that shows whole numbers
 * through the format "0". Property changes are pushed into the box on the UI thread, and any
 * non-null box value is written back to the property.
 */
using Core;
using Core.Misc;
using System.Reactive.Linq;
using System;
using Avalonia;
using ReactiveUI;
using Avalonia.Controls;
using System.Reactive.Disposables.Fluent;

namespace AvaloniaCommon.Controls;

[HandlesTypes(typeof(byte), typeof(ushort), typeof(short), typeof(uint), typeof(int))]
public class NumericInspector : LabelledPropertyInspector
{
    public override Control CreateValueControl(IProperty p, bool compact = false)
    {
        NumericUpDown numericEditor = new() { FormatString = "0" };
        p.Changed
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(a =>
            {
                // For an IsVarious change the box is emptied and its watermark reads <various>
                // instead of showing a number.
                if (a.IsVarious)
                {
                    numericEditor.Value = null;
                    numericEditor.Watermark = "<various>";
                }
                else
                {
                    numericEditor.Value = Convert.ToDecimal(a.Value);
                }
            }).DisposeWith(Disposables);

        // Null values are filtered out, so clearing the box or entering the <various> state never
        // writes null into the property; the nullable decimal itself is assigned.
        numericEditor.GetObservable(NumericUpDown.ValueProperty)
            .Where(v => v.HasValue)
            .Subscribe(v =>
            {
                p.Value = v;
            }).DisposeWith(Disposables);

        // Also runs on every change, after the handler above, so for non-mixed values its
        // c.As<decimal>() result is what the box ends up showing.
        p.Changed.ObserveOn(RxApp.MainThreadScheduler).Subscribe(c =>
        {
            if (!c.IsVarious)
                numericEditor.Value = c.As<decimal>();
        }).DisposeWith(Disposables);

        return numericEditor;
    }
}
