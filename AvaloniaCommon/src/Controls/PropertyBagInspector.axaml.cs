/*
 * Renders a property whose value is a property bag as a collapsible section with the bag's name in
 * upper case, holding a nested ObjectInspector for the bag's properties. The section hides itself
 * whenever no property in the bag is both visible and in every active category filter. It
 * re-checks this when the property switches to another bag and when the parent inspector's
 * category filter changes, replacing the previous count subscription each time.
 */
using Avalonia;
using Avalonia.Controls;
using Core;
using Core.Ext;
using Core.Misc;
using DynamicData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;

namespace AvaloniaCommon.Controls;

[HandlesTypes(typeof(IPropertyBag))]
public class PropertyBagInspector : PropertyInspector
{
    public override bool UseDefaultReadOnlyControl => false;

    public override IEnumerable<Control> CreateControls(IProperty p, bool forceReadOnly = false, bool compact = false, uint level = 0, bool createCheckbox = false, ObjectInspector? inspector = null)
    {
        List<Control> result = new();

        IPropertyBag? currentBag = p.Value as IPropertyBag;
        // Without a parent inspector no filter is set, and every property passes.
        HashSet<string> categoryFilters = inspector?.CategoryFilters ?? new HashSet<string>();

        TextBlock headline = new()
        {
            Classes = { nameof(headline) },
            Text = (currentBag?.Name ?? p.DisplayName ?? p.Name ?? string.Empty).ToUpper()
        };
        IDisposable? countSub = null;

        CollapsiblePanel collapsible = new()
        {
            Classes = { "white_icon" },
            HeaderContent = headline,
            IsExpanded = true,
            Margin = new Thickness(0, 5, 0, 0),
            Intendation = level
        };

        // The child inspector is ungrouped and takes the caller's read-only, compact, checkbox and
        // nesting settings along with the same filter set.
        ObjectInspector child_inspector = new()
        {
            ShowGrouped = false,
            ForceReadOnly = forceReadOnly,
            Compact = compact,
            UseCheckbox = createCheckbox,
            Level = level,
            CategoryFilters = categoryFilters,
            ViewModel = currentBag
        };
        collapsible.ContentPane = child_inspector;
        Grid.SetColumnSpan(collapsible, 2);

        // Disposes the previous count subscription first so that an old bag can no longer toggle
        // visibility, then sets visibility from the current count and follows later count changes
        // on the UI thread. A null bag hides the section.
        void updateCollapsibleVisibility(IPropertyBag? currentBag)
        {
            countSub?.Dispose();
            countSub = null;

            if (currentBag == null)
            {
                collapsible.IsVisible = false;
                return;
            }

            var visibleList = currentBag.Properties.Connect()
                .RemoveKey()
                .Filter(p => p.IsVisible)
                .Filter(p => MatchesFilters(p, categoryFilters))
                .AsObservableList();

            collapsible.IsVisible = visibleList.Count > 0;

            countSub = visibleList.CountChanged
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(count =>
                {
                    collapsible.IsVisible = count > 0;
                });
        }

        // Swapping the bag updates the child inspector before visibility is recomputed for the new
        // bag.
        p.Changed.Subscribe(prop =>
        {
            var bag = prop.Value as IPropertyBag;
            child_inspector.ViewModel = bag;
            updateCollapsibleVisibility(bag);
        }).DisposeWith(Disposables);

        if (inspector != null)
        {
            // A filter change recomputes visibility against whatever bag the child inspector
            // currently shows.
            inspector.GetObservable(ObjectInspector.CategoryFilterProperty)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => updateCollapsibleVisibility(child_inspector.ViewModel))
                .DisposeWith(Disposables);
        }

        updateCollapsibleVisibility(currentBag);

        result.Add(collapsible);
        return result;
    }

    /// <summary>
    /// A property matches only if it carries every filter category, so filters {A, B} reject a
    /// property that has only A.
    /// </summary>
    private static bool MatchesFilters(IProperty property, HashSet<string> categoryFilters)
    {
        // An empty set matches every property.
        return categoryFilters.All(c => property.Categories.Contains(c));
    }
}
