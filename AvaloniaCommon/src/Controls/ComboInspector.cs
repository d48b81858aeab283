#region

using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Core;
using Core.Misc;
using ReactiveUI;

#endregion

namespace AvaloniaCommon.Controls;

/// <summary>
///     Stores a list of options, and maintains the index of the last option selected by the user.
/// </summary>
public class ComboModel : PropertyBag, IComboModel
{
    /// <summary>
    ///     A List of options to display.
    /// </summary>
    [Internal] public IProperty<IEnumerable<string>?> OptionsProperty;

    /// <summary>
    ///     The index of the current choice in Options.
    /// </summary>
    [Internal] public IProperty<int> SelectedIndexProperty;

    /// <summary>
    ///     Constructor
    /// </summary>
    public ComboModel()
    {
        OptionsProperty = this.AddCompileTimeProperty<IEnumerable<string>?>(nameof(Options), null);
        SelectedIndexProperty = this.AddCompileTimeProperty(nameof(SelectedIndex), 0);
    }

    /// <summary>
    ///     A List of options to display.
    /// </summary>
    public IEnumerable<string>? Options
    {
        get => OptionsProperty.Value;
        set => OptionsProperty.Value = value;
    }

    /// <summary>
    ///     The index of the current choice in Options.
    /// </summary>
    public int SelectedIndex
    {
        get => SelectedIndexProperty.Value;
        set => SelectedIndexProperty.Value = value;
    }

    IProperty IComboModel.SelectedIndexProperty => SelectedIndexProperty;
}

/// <summary>
///     Inspects a <see cref="ComboModel" /> value, displayed as a ComboBox.
/// </summary>
[HandlesTypes(typeof(ComboModel))]
public class ComboInspector : LabelledPropertyInspector
{
    /// <inheritdoc />
    public override Control CreateValueControl(IProperty p, bool compact = false)
    {
        var comboEditor = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        var comboModel = (IComboModel) p.Value!;
        // Options is read once here, so a later change to the model's Options does not refresh the
        // list shown.
        comboEditor.ItemsSource = comboModel.Options;
        comboEditor.SelectedIndex = comboModel.SelectedIndex;

        // This pushes the editor's index into the model, and the next subscription pushes model
        // changes back. Both sides therefore hold the same index, and the loop settles once the
        // values match.
        comboEditor.GetObservable(SelectingItemsControl.SelectedIndexProperty)
            .Subscribe(index => { comboModel.SelectedIndex = index; })
            .DisposeWith(Disposables);

        // Model changes can arrive off the UI thread, so they are marshalled to the main scheduler
        // before touching the ComboBox.
        comboModel.SelectedIndexProperty.Changed.ObserveOn(RxApp.MainThreadScheduler).Subscribe(index => { comboEditor.SelectedIndex = index.As<int>(); })
            .DisposeWith(Disposables);

        // Preserve parent scroll position when drop-down opens/closes
        PreserveParentScrollOnDropDown(comboEditor);

        return comboEditor;
    }

    /// <summary>
    ///     Workaround for Avalonia's ComboBox scrolling its containing ScrollViewer to a 0 position. From:
    ///     https://stackoverflow.com/a/35874030/18308933
    /// </summary>
    /// <param name="comboBox">The ComboBox.</param>
    private void PreserveParentScrollOnDropDown(ComboBox comboBox)
    {
        ScrollViewer? scrollViewer = null;
        Vector savedOffset = default;

        // Capture scroll offset before the dropdown opens
        comboBox.AddHandler(InputElement.PointerPressedEvent, (_, _) =>
        {
            // The ScrollViewer is found lazily on the first press, because the control may not be
            // attached to its parent when it is created.
            scrollViewer ??= FindParentScrollViewer(comboBox);

            if (scrollViewer is not null)
            {
                // The press is handled on the tunnel phase so the offset is captured before the
                // drop-down opens and resets the scroll.
                savedOffset = scrollViewer.Offset;
            }
        }, RoutingStrategies.Tunnel);

        // Restore scroll offset after the dropdown state changes
        comboBox.GetObservable(ComboBox.IsDropDownOpenProperty)
            .Subscribe(_ =>
            {
                // If no press has happened yet, there is no saved offset to restore, so nothing is
                // done.
                if (scrollViewer is null)
                {
                    return;
                }

                // The offset is copied now, so a later press cannot change the value that the
                // posted restore uses.
                Vector offset = savedOffset;
                // Dispatch to run after the layout pass that resets the scroll
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (scrollViewer is not null)
                    {
                        scrollViewer.Offset = offset;
                    }
                }, Avalonia.Threading.DispatcherPriority.Normal);
            })
            .DisposeWith(Disposables);
    }

    /// <summary>
    ///     Finds the nearest parent ScrollViewer in the visual tree.
    /// </summary>
    private static ScrollViewer? FindParentScrollViewer(StyledElement control)
    {
        // This walks the logical Parent chain, so it returns the nearest ScrollViewer ancestor, or
        // null if there is none.
        StyledElement? parent = control.Parent;
        while (parent is not null)
        {
            if (parent is ScrollViewer sv)
            {
                return sv;
            }

            parent = parent.Parent;
        }

        return null;
    }
}
