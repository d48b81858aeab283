/*
 * Base class and dispatcher for property editors. The static constructor creates every concrete
 * subtype and registers it for each type in its HandlesTypes attribute, so inspectors are chosen
 * by a property's value type. Create first uses an inspector named by a UIHandler attribute, then
 * looks up the adapted value type, then the raw value type. It falls back to DefaultInspector when
 * none is found, or when a read-only property reaches an inspector that accepts the default
 * read-only control.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Core;
using Core.Avalonia;
using Core.Ext;
using Core.Misc;
using ReactiveUI;
using RDM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using Avalonia.Interactivity;
using System.Reactive.Disposables.Fluent;

namespace AvaloniaCommon.Controls;

public abstract class PropertyInspector
{
    public static Registry<PropertyInspector> Inspectors = new();
    public static HandlerRegistry<PropertyInspector> Handlers = new();

    public static DefaultInspector DefaultInspector = new DefaultInspector();

    protected static void Register(Type t, PropertyInspector inspector)
    {
        Handlers.Register(t, inspector);
        Inspectors.Add(inspector);
    }

    static PropertyInspector()
    {
        TypeExt.Subtypes(typeof(PropertyInspector))
            .Where(t => !t.IsAbstract)
            .Distinct()
            .Instantiate<PropertyInspector>()
            .ForEach(inspector =>
            {
                inspector.GetType().GetAttribute<HandlesTypes>(true).Types.ForEach(t =>
                {
                    Register(t, inspector);
                });
            });
    }

    /// <summary>
    /// Registered instances are reused for every property they handle, so this set collects
    /// subscriptions from all controls that one inspector has created.
    /// </summary>
    protected CompositeDisposable Disposables = new();

    protected PropertyInspector()
    {
    }

    public abstract IEnumerable<Control> CreateControls(IProperty p, bool forceReadOnly = false, bool compact = false, uint level = 0, bool createCheckbox = false, ObjectInspector? inspector = null);

    public static IEnumerable<Control> Create(IProperty p, bool forceReadOnly = false, bool compact = false, uint level = 0, bool createCheckbox = false, ObjectInspector? inspector = null)
    {
        IProperty adapted = p;
        // A UIHandler attribute on the property picks the inspector directly, skipping both
        // adaptation and type lookup.
        PropertyInspector? inspector_widgetHint = Inspectors.GetFirstOrDefault<PropertyInspector>(p.Attributes.GetFirstOrDefault<UIHandler>()?.Handler);
        PropertyInspector? result;
        if (inspector_widgetHint == null)
        {
            // The adapted property is kept only when its type has a handler; otherwise lookup
            // retries with the original type and the unadapted property is passed on.
            IProperty adaptedTemp = PropertyAdapter.ApplyAdapter(p);
            result = Handlers.GetHandler(adaptedTemp.ValueType);
            if (result == null)
            {
                result = Handlers.GetHandler(p.ValueType);
            }
            else
            {
                adapted = adaptedTemp;
            }
        }
        else
        {
            result = inspector_widgetHint;
        }

        // A read-only int property resolves to NumericInspector, whose UseDefaultReadOnlyControl
        // is true, so DefaultInspector is used; FirmwareVersionInspector returns false and keeps
        // its own view.
        if (result == null || ((forceReadOnly || p.IsReadOnly) && result.UseDefaultReadOnlyControl))
        {
            result = DefaultInspector;
            var controls = result.CreateControls(adapted, forceReadOnly, compact, level, createCheckbox, inspector);
            // Each default control gets its visibility set now and bound to the property's
            // IsVisible, with the subscription tied to DefaultInspector's Disposables.
            foreach (var c in controls)
            {
                c.IsVisible = p.IsVisible;
                p.WhenAnyValue(p => p.IsVisible)
                 .Subscribe(isVisible => c.IsVisible = isVisible)
                 .DisposeWith(result.Disposables);
            }
            return controls;
        }
        else
        {
            return result.CreateControls(adapted, forceReadOnly, compact, level, createCheckbox, inspector);
        }
    }

    public virtual bool UseDefaultReadOnlyControl { get => true; }

    public virtual bool HandlesWidgetHint(WidgetHint widgetHint) => false;
}
