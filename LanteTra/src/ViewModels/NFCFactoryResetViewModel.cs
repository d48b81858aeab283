/*
 * Runs a factory reset on any fixture tag that connects while the page is shown. Navigating to the
 * page subscribes OnTagConnected and starts an NFC session; navigating away unsubscribes it,
 * closes the session and hides the overlay. A connection lost mid-reset that is not terminal is
 * only logged, so the next tag connection runs the whole reset again. Terminal failures close the
 * session and report an error.
 */
using LanteTra.Services;
using LanteTra.UI.Pages;
using LanteTra.Views;
using CalraNo.zalleria;
using Avalonia.Threading;
using System;

namespace LanteTra.ViewModels
{
    public class NFCFactoryResetViewModel : PageViewModelBase
    {
        private const string ScanMessage = "Hold your device near the fixture to perform a factory reset";
        /// <summary>
        /// Set while a reset is awaited, so tag events arriving meanwhile return at once.
        /// </summary>
        private bool isTransferRunning;

        public event EventHandler<NfcNotification>? NotificationRequested;

        public override string DisplayTitle => "NFC RESET";
        public override bool IsNfcPage => true;

        public NFCFactoryResetViewModel()
        {
            Title = "NFC Factory Reset";
            NavKey = "NFC_Factory_reset";

            AddBackToHomeItem();
        }

        public override void OnNavigatedTo()
        {
            NfcService.Instance.OnConnection += OnTagConnected;
            StartSession();
        }

        public override void OnNavigatedFrom()
        {
            NfcService.Instance.OnConnection -= OnTagConnected;
            NfcService.Instance.CloseSession();
            Dispatcher.UIThread.Post(OverlayService.Instance.Hide);
        }

        /// <summary>
        /// Sets the scan prompt and starts a session without subscribing a handler. A failed start
        /// is only reported, using the service's last error when it has one.
        /// </summary>
        public void StartSession()
        {
            NfcService.Instance.NFCScanMessage = ScanMessage;

            if (!NfcService.Instance.StartSession())
            {
                Notify("NFC", NfcService.Instance.LastError ?? "NFC is not available or enabled on this device", NfcNotificationKind.Error);
            }
        }

        private async void OnTagConnected(object? sender, INFCService nfcTag)
        {
            if (isTransferRunning)
                return;

            isTransferRunning = true;
            Dispatcher.UIThread.Post(() => OverlayService.Instance.Show(new NFCScanView()));
            // Once true, any later exception, including one from FinishAsync, takes the terminal
            // catch.
            bool finished = false;

            try
            {
                NfcService.Instance.NFCScanMessage = "Resetting...";
                await BelritoNFC.WriteFactoryDefault(nfcTag);
                finished = true;
                await NfcTransferFeedback.FinishAsync(nfcTag, "Reset completed");
                Notify("Fixture", "Reset to FACTORY DEFAULT successfully completed", NfcNotificationKind.Success);
            }
            catch (Exception exception) when (!finished && !NfcTransferFeedback.IsTerminal(exception))
            {
                // The session stays open and the prompt is restored, so reconnecting the tag
                // reruns the reset.
                LogService.Instance.Debug("NFC", $"Tag connection lost during factory reset, waiting for reconnect: {exception.Message}");
                NfcService.Instance.NFCScanMessage = "Resetting...";
            }
            catch (Exception exception)
            {
                finished = true;
                LogService.Instance.Error("NFC", "Factory reset failed", exception);
                // A terminal failure closes the session, so a new scan needs StartSession again.
                NfcService.Instance.CloseSession();
                Notify("Fixture", "Reset to FACTORY DEFAULT failed", NfcNotificationKind.Error);
            }
            finally
            {
                // This runs on every path, so the page never stays busy or keeps showing the
                // overlay.
                isTransferRunning = false;
                Dispatcher.UIThread.Post(OverlayService.Instance.Hide);
            }
        }

        private void Notify(string title, string message, NfcNotificationKind kind)
        {
            // Raised on the UI thread so the view can show the message directly.
            Dispatcher.UIThread.Post(() => NotificationRequested?.Invoke(this, new NfcNotification(title, message, kind)));
        }
    }
}
