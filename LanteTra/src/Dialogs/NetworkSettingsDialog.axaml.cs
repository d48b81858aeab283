using AvaloniaDialogs.Views;
using LanteTra.ViewModels;
using System;
using System.Threading.Tasks;

using AvaloniaDialogs.Views;
using LanteTra.ViewModels;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;

namespace LanteTra.Dialogs
{
    public partial class NetworkSettingsDialog : BaseDialog<bool>
    {
        readonly NetworkSettingsDialogViewModel viewModel = new NetworkSettingsDialogViewModel();

        public NetworkSettingsDialog()
        {
            this.InitializeComponent();
            // The view model is created per dialog instance, so each opening starts from fresh
            // state.
            DataContext = viewModel;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Handlers are attached after base initialization, once the named buttons from the
            // markup exist.
            btnApply.Click += BtnApply_Click;
            btnCancel.Click += BtnCancel_Click;
        }

        /// <summary>
        /// Shows this modal dialog and returns <c>true</c> if the user applied a network
        /// interface selection, otherwise <c>false</c>.
        /// </summary>
        public static async Task<bool> ShowDialogAsync()
        {
            NetworkSettingsDialog dialog = new NetworkSettingsDialog();
            var result = await dialog.ShowAsync();
            // A dialog dismissed without calling Close yields no value, which counts as false
            // here.
            return result.HasValue && result.Value;
        }

        /// <summary>
        /// Handles the Apply button click: applies the selection through the view model.
        /// If that succeeds, closes the dialog with a <c>true</c> result.
        /// </summary>
        private async void BtnApply_Click(object? sender, RoutedEventArgs e)
        {
            // Apply closes the dialog only when ApplyAsync reports success; on failure the dialog
            // stays open so the view model's ErrorMessage, bound below the content, can be shown.
            bool ok = await viewModel.ApplyAsync();
            if (ok)
                Close(true);
        }

        /// <summary>
        /// Handles the Cancel button click: closes the dialog with a <c>false</c> result.
        /// </summary>
        private void BtnCancel_Click(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }
    }
}
