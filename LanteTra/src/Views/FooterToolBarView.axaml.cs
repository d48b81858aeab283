/*
 * Avalonia control that exposes a bindable sequence of toolbar item view models and a read-only
 * HasItems flag that is true only when the sequence is non-empty. Replacing Items moves the
 * subscription from the old collection to the new one if it raises change notifications, and then
 * recomputes the flag. Later changes to that collection recompute it too.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using LanteTra.UI.Common.Toolbar;
using Button = Avalonia.Controls.Button;
using LanteTra.Views;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Layout;
using System.Reflection.Emit;

namespace LanteTra.Views;

public partial class FooterToolBarView : UserControl
{
    public static readonly StyledProperty<IEnumerable<ToolbarItemViewModel>?> ItemsProperty =
        AvaloniaProperty.Register<FooterToolBarView, IEnumerable<ToolbarItemViewModel>?>(nameof(Items));

    /// <summary>
    /// Direct property backed by hasItems; only UpdateHasItems sets it, and SetAndRaise notifies
    /// bindings when the value changes.
    /// </summary>
    public static readonly DirectProperty<FooterToolBarView, bool> HasItemsProperty =
        AvaloniaProperty.RegisterDirect<FooterToolBarView, bool>(
            nameof(HasItems),
            o => o.HasItems);

    private bool hasItems;

    private INotifyCollectionChanged? observedItems;

    public IEnumerable<ToolbarItemViewModel>? Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public bool HasItems
    {
        get => hasItems;
        private set => SetAndRaise(HasItemsProperty, ref hasItems, value);
    }

    public FooterToolBarView()
    {
        InitializeComponent();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property != ItemsProperty)
            return;

        // Detach first so a replaced collection no longer calls back into this control or keeps a
        // reference to it.
        if (observedItems != null)
            observedItems.CollectionChanged -= OnItemsCollectionChanged;

        observedItems = Items as INotifyCollectionChanged;

        if (observedItems != null)
            observedItems.CollectionChanged += OnItemsCollectionChanged;

        UpdateHasItems();
    }

    private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateHasItems();
    }

    private void UpdateHasItems()
    {
        // A null Items or an empty sequence yields false.
        HasItems = Items?.Any() == true;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
