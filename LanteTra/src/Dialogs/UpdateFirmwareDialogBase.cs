/*
 * Shows a firmware-update dialog for one RDM device and returns the chosen firmware image, or
 * null. Initialize builds the view model and passes it Close so it can end the dialog. Loading
 * starts once the view has loaded.
 */
using CalraNo.telrebex.RDM;
using Avalonia.Controls;
using Avalonia.Data;
using AvaloniaDialogs.Views;
using LanteTra.Models.Firmware;
using LanteTra.Services;
using LanteTra.ViewModels;
using System;
using System.Threading.Tasks;

namespace LanteTra.Dialogs
{
    public abstract class UpdateFirmwareDialogBase : BaseDialog<FirmwareImage>
    {
        /// <summary>
        /// Stays null until Initialize runs, so OnLoaded and ShowForFormFactorAsync both check it
        /// before use.
        /// </summary>
        private UpdateFirmwareDialogViewModel? viewModel;

        protected void Initialize(RdmUid uid, string modelDescription)
        {
            viewModel = new UpdateFirmwareDialogViewModel(uid, modelDescription, Close);
            DataContext = viewModel;
        }

        protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            base.OnLoaded(e);
            viewModel?.LoadAsync();
        }

        public static async Task<FirmwareImage?> ShowForFormFactorAsync(RdmUid uid, string modelDescription, string confirmButtonText = "Update", bool localFileOnly = false)
        {
            UpdateFirmwareDialogBase dlg = FormFactorService.IsMobile
                ? new UpdateFirmwareDialogMobile(uid, modelDescription)
                : new UpdateFirmwareDialog(uid, modelDescription);

            // The options are applied only if Initialize has created the view model, and they are
            // set before the dialog is shown.
            if (dlg.viewModel != null)
            {
                dlg.viewModel.ConfirmButtonText = confirmButtonText;
                dlg.viewModel.IsLocalFileOnly   = localFileOnly;
            }

            Optional<FirmwareImage> result = await dlg.ShowAsync();
            // An empty Optional means the dialog closed without an image, and this returns it to
            // the caller as null.
            return result.HasValue ? result.Value : null;
        }
    }
}
