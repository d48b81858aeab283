using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteTra.ViewModels;
using System;
using System.Diagnostics.CodeAnalysis;

namespace LanteTra.Views
{
    public partial class DevicesView : ViewBase<DevicesViewModel>
    {
        public DevicesView()
        {
            InitializeComponent();
            // The device rows of every node are built by BuildDeviceRow (DevicesView.DeviceRow).
            DataTemplates.Add(new Avalonia.Controls.Templates.FuncDataTemplate(typeof(RdmDeviceItemViewModel), (_, _) => BuildDeviceRow()));
        }

        private void OnDeviceRowPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Rows whose DataContext is not a device view model are ignored.
            if (sender is not Control { DataContext: RdmDeviceItemViewModel device })
                return;

            // Don't interfere with the button clicks (pin / scroll / selection checkbox).
            // A Button/TextBox/ComboBox would set e.Source to its own element if it handled it.
            if (e.Source is Control { } source)
            {
                // includeSelf plus the ancestor search also catches presses on text or icons
                // inside these controls, not just the control itself.
                if (source.FindAncestorOfType<Button>(includeSelf: true) is not null
                    || source.FindAncestorOfType<TextBox>(includeSelf: true) is not null
                    || source.FindAncestorOfType<ComboBox>(includeSelf: true) is not null)
                    return;
            }

            if (DataContext is not DevicesViewModel vm)
                return;

            // With Ctrl held the device is added to the selection; without it the call is given
            // false.
            var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            vm.SelectDevice(device, ctrl);
        }

        /// <summary>
        /// Attached to each inline-rename TextBox in the device row template.
        /// Observes the row's device view model for as long as the TextBox
        /// is in the visual tree.
        /// </summary>
        private void OnLabelEditorAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            if (sender is not TextBox editor)
                return;

            // Shared by the local functions below, so each attached editor tracks at most one
            // device at a time.
            RdmDeviceItemViewModel? observed = null;

            // Wire the existing VM (row was already realised with a DataContext).
            ObserveDevice(editor.DataContext as RdmDeviceItemViewModel);

            // Keep tracking when the TextBox is repointed to a different VM row.
            // Unsubscribe the previous VM before observing the new one so the
            // PropertyChanged handler doesn't fire on a stale device.
            editor.DataContextChanged += OnEditorDataContextChanged;
            editor.DetachedFromVisualTree += OnEditorDetachedFromVisualTree;
            return;

            void OnEditorDataContextChanged(object? msender, EventArgs _) =>
                ObserveDevice(editor.DataContext as RdmDeviceItemViewModel);

            void OnEditorDetachedFromVisualTree(object? msender, VisualTreeAttachmentEventArgs __)
            {
                // Passing null removes the handler from whichever device is currently observed
                // before the editor's own events are dropped.
                ObserveDevice(null);
                // Unsubscribe so the handlers (which capture editor + observed) don't leak.
                editor.DataContextChanged -= OnEditorDataContextChanged;
                editor.DetachedFromVisualTree -= OnEditorDetachedFromVisualTree;
            }

            void ObserveDevice(RdmDeviceItemViewModel? d)
            {
                // Re-setting the same view model returns early, so the handler is never added
                // twice to one device.
                if (ReferenceEquals(observed, d))
                    return;
                // Unhook the old device before replacing the reference; otherwise it stays
                // subscribed and unreachable from here.
                if (observed is not null)
                    observed.PropertyChanged -= OnDevicePropertyChanged;
                observed = d;
                if (observed is not null)
                    observed.PropertyChanged += OnDevicePropertyChanged;
            }

            void OnDevicePropertyChanged(object? msender, System.ComponentModel.PropertyChangedEventArgs args)
            {
                // Entering label editing moves the focus into the editor with its text selected;
                // posted because the editor only becomes visible with this change.
                if (args.PropertyName == nameof(RdmDeviceItemViewModel.IsEditingLabel) && observed?.IsEditingLabel == true)
                    Dispatcher.UIThread.Post(() => { editor.Focus(); editor.SelectAll(); });
            }
        }

        private void OnNodeRowPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Control { DataContext: RdmNodeItemViewModel node })
                return;
            // Don't swallow the expander toggle click.
            if (e.Source is Control { } source
                && source.FindAncestorOfType<Avalonia.Controls.Primitives.ToggleButton>(includeSelf: true) is not null)
                return;
            // Node selection takes no Ctrl flag, so a node click always goes through the
            // single-argument SelectNode.
            if (DataContext is not DevicesViewModel vm)
                return;
            vm.SelectNode(node);
        }
    }
}
