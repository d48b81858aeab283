/*
 * Bridges a presets view model to its Avalonia view: model events become toast notifications or
 * list scrolling, taps on library rows open that item, and presses on the drawer backdrop close
 * the detail panel. Event subscriptions follow DataContext, so the model's events reach this view
 * only while it is set as DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteTra.Services;
using LanteTra.ViewModels;

namespace LanteTra.Views;

public partial class IpTesterPresetsView : ViewBase<IpTesterPresetsViewModel> {
    private readonly ListBox libraryList;
    private IpTesterPresetsViewModel? viewModel;

    public IpTesterPresetsView() {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        var root = this.FindControl<Border>("DrawerBackdrop");

        if (root is not null) {
            root.PointerPressed += OnBackdropPressed;
        }

        libraryList = this.FindControl<ListBox>("LibraryList");
        // Direct plus Bubble lets taps raised inside a row's template reach this handler on the
        // list.
        libraryList?.AddHandler(InputElement.TappedEvent, OnLibraryTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e) {
        // Handlers are detached from the previous model first, so a replaced DataContext stops
        // driving this view and repeated changes never stack duplicate subscriptions.
        if (this.viewModel is not null) {
            this.viewModel.NotificationRequested -= this.OnNotificationRequested;
            this.viewModel.ScrollIntoViewRequested -= this.OnScrollIntoViewRequested;
        }

        this.viewModel = DataContext as IpTesterPresetsViewModel;

        if (this.viewModel is not null) {
            this.viewModel.NotificationRequested += this.OnNotificationRequested;
            this.viewModel.ScrollIntoViewRequested += this.OnScrollIntoViewRequested;
        }
    }

    private void OnNotificationRequested(
        object? sender,
        IpTesterNotification notification) {
        NotificationService.Shared.Show(
            this,
            notification.Title,
            notification.Message,
            notification.Kind switch {
                IpTesterNotificationKind.Success => NotificationType.Success,
                IpTesterNotificationKind.Warning => NotificationType.Warning,
                IpTesterNotificationKind.Error => NotificationType.Error,
                _ => NotificationType.Information
            });
    }

    private void OnScrollIntoViewRequested(
        object? sender,
        IpTesterPresetItem item) {
        // Posting at Background priority defers the scroll until pending layout work has run, such
        // as creating the container for a newly added item.
        Dispatcher.UIThread.Post(() => {
            this.libraryList?.ScrollIntoView(item);
        }, DispatcherPriority.Background);
    }

    private void OnLibraryTapped(object? sender, TappedEventArgs e) {
        // Taps on or inside a CheckBox are ignored so ticking a row does not also open it; passing
        // true also matches when the source is the CheckBox itself.
        if (this.viewModel is null ||
            e.Source is not Visual source ||
            source.FindAncestorOfType<CheckBox>(true) is not null) {
            return;
        }

        if (source.FindAncestorOfType<ListBoxItem>(true)?.DataContext is IpTesterPresetItem item) {
            this.viewModel.OpenLibraryItem(item);
        }
    }

    private void OnBackdropPressed(object? sender, PointerPressedEventArgs e) {
        this.viewModel?.CloseDetailCommand.Execute(null);
        // Marking the press handled stops it bubbling further up the tree after the drawer is
        // closed.
        e.Handled = true;
    }
}
