using System;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using LanteTra.Interfaces;

namespace LanteTra.Services
{
    /// <summary>
    /// Desktop implementation of IShareService.
    /// A desktop has no share sheet: an e-mail's attachment is saved where the user chooses and the
    /// mail program is opened on a mailto: link, where the user attaches the saved file; text is
    /// copied to the clipboard. Pages share from the NFC reader's thread, so the clipboard, the
    /// dialog and the mail program are reached on the UI thread.
    /// </summary>
    public class ShareServiceDesktop : IShareService
    {
        private const string LogSource = "Share";

        /// <summary>
        /// Copies the text to the main window's clipboard; the type is not kept.
        /// </summary>
        public Task ShareText(string text, string type = "text/plain") => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var appLifetime = Avalonia.Application.Current?.ApplicationLifetime;

            if (appLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow.Clipboard: { } clipboard })
            {
                await clipboard.SetTextAsync(text);
                LogService.Instance.Info(LogSource, "Text copied to the clipboard.");
            }
            else
            {
                LogService.Instance.Warning(LogSource, "The clipboard is not available.");
            }
        });

        /// <summary>
        /// Saves the text as the attachment, UTF-8 encoded.
        /// </summary>
        public Task ShareEMail(string subject, string body, string receiver, string attachmentFileName, string attachmentContent)
            => ShareEMail(subject, body, receiver, attachmentFileName, Encoding.UTF8.GetBytes(attachmentContent));

        /// <summary>
        /// A cancelled save dialog shares nothing, and the mail program is not opened.
        /// </summary>
        public Task ShareEMail(string subject, string body, string receiver, string attachmentFileName, byte[] attachmentContent)
            => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var file = await FileDialogService.Shared.SaveFileAsync(null, "Save the e-mail attachment", attachmentFileName);
            if (file is null)
            {
                LogService.Instance.Info(LogSource, $"Sharing '{attachmentFileName}' was cancelled.");
                return;
            }

            await using (var stream = await file.OpenWriteAsync())
            {
                await stream.WriteAsync(attachmentContent);
            }
            LogService.Instance.Info(LogSource, $"'{attachmentFileName}' saved as '{file.Name}' to attach to the e-mail.");

            // Line breaks become %0D%0A as RFC 6068 asks; the address keeps its '@'.
            string mailto = $"mailto:{Uri.EscapeDataString(receiver).Replace("%40", "@")}"
                + $"?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
            if (!await UriLauncherService.Shared.OpenAsync(mailto))
            {
                LogService.Instance.Warning(LogSource, $"The mail program could not be opened for '{receiver}'.");
            }
        });
    }
}
