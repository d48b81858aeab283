/*
 * Turns failed parameter writes from the device-properties view model into on-screen error
 * notifications. Each data context change moves the event subscription from the old view model to
 * the new one, and the handler shows the error on the UI thread.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using LanteTra.ViewModels;
using LanteTra.Services;

namespace LanteTra.Views
{
    public partial class DevicePropertiesView : UserControl
    {
        private DevicePropertiesViewModel? viewModel;

        public DevicePropertiesView()
        {
            InitializeComponent();
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);

            // Detaching the previous view model first keeps a replaced one from still reaching
            // this view.
            if (viewModel is not null)
            {
                viewModel.ParameterWriteFailed -= OnParameterWriteFailed;
            }

            // A null or different context type leaves nothing subscribed.
            viewModel = DataContext as DevicePropertiesViewModel;

            if (viewModel is not null)
            {
                viewModel.ParameterWriteFailed += OnParameterWriteFailed;
            }
        }

        private void OnParameterWriteFailed(string message)
        {
            // Posting runs the notification on the UI thread, whichever thread raised the event.
            Dispatcher.UIThread.Post(() => NotificationService.Shared.ShowError(this, "Parameter not applied", message));
        }
    }
}
