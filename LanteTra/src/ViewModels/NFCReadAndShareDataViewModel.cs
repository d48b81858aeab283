/*
 * Reads a tag's NFC memory while this page is shown, resuming across dropped connections, then
 * offers the dump for sharing by email. Navigating to the page subscribes to the NFC service's
 * connection and log events and starts a session. Navigating away unsubscribes, closes the session
 * and resets the read. Each tag connection continues one shared resumable read and shows progress
 * in an overlay. A completed buffer is copied, parsed for fixture details that fill the mail
 * subject, body and attachment name, and handed to the share service.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;
using CalraNo.zalleria;
using LanteTra.Models;
using LanteTra.Services;
using LanteTra.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace LanteTra.ViewModels
{
    public class NFCReadAndShareDataViewModel : UI.Pages.PageViewModelBase
    {
        /// <summary>
        /// Collects the NFC service's log messages for the current session so a failed read can log
        /// them joined together; StartSession clears it.
        /// </summary>
        private readonly List<string> nfcLog = [];
        /// <summary>
        /// The lambda maps the tag header to the (start, length) areas to read, the config area
        /// then the log area, each length passed through NextMultipleOfFour.
        /// </summary>
        private readonly NfcResumableRead read = new(header =>
        [
            ((int)header.AreaConfigStart, BelritoNFC.NextMultipleOfFour((int)header.AreaConfigLength)),
            ((int)header.AreaLogStart, BelritoNFC.NextMultipleOfFour((int)header.AreaLogLength))
        ]);
        private const string ScanMessage = "Hold your device near the fixture to read the NFC memory.";
        private const string SupportAddress = "service@vendor.example";
        /// <summary>
        /// Set while a transfer runs so that a further connection event during it returns at once;
        /// the finally block clears it.
        /// </summary>
        private bool isTransferRunning = false;

        public override string DisplayTitle => "NFC SERVICE";

        public event EventHandler<NfcNotification>? NotificationRequested;
        public override bool IsNfcPage => true;

        public NFCReadAndShareDataViewModel()
        {
            Title = "NFC Read & Share";
            NavKey = "NFC_Read_and_Share_Data";
            AddBackToHomeItem();
        }

        public override void OnNavigatedTo()
        {
            // These subscriptions are removed in OnNavigatedFrom, so repeated visits do not stack
            // duplicate handlers.
            NfcService.Instance.OnConnection += OnTagConnected;
            NfcService.Instance.OnLog += OnNfcLog;
            StartSession();
        }

        public override void OnNavigatedFrom()
        {
            NfcService.Instance.OnConnection -= OnTagConnected;
            NfcService.Instance.OnLog -= OnNfcLog;
            NfcService.Instance.CloseSession();
            // Discards any partial buffer, so a later visit starts reading from the beginning.
            read.Reset();
            Avalonia.Threading.Dispatcher.UIThread.Post(OverlayService.Instance.Hide);
        }

        public void StartSession()
        {
            read.Reset();
            nfcLog.Clear();
            NfcService.Instance.NFCScanMessage = ScanMessage;
            if (!NfcService.Instance.StartSession())
            {
                Notify("NFC", NfcService.Instance.LastError ?? "NFC is not available or enabled on this device", NfcNotificationKind.Error);
            }
        }

        private void OnNfcLog(object? sender, string message)
        {
            nfcLog.Add(message);
        }

        /// <summary>
        /// As an async void event handler it must not let exceptions escape, so every path ends in
        /// one of the catch blocks.
        /// </summary>
        private async void OnTagConnected(object? sender, INFCService nfcTag)
        {
            if (isTransferRunning)
                return;

            isTransferRunning = true;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => OverlayService.Instance.Show(new NFCScanView()));
            // Marks that the read itself completed, so an exception thrown later during feedback
            // or sharing skips the interruption branch and reaches the general handler.
            var finished = false;
            try
            {
                await read.ContinueAsync(nfcTag, percent => NfcTransferFeedback.ShowProgress("Reading", percent));
                finished = true;
                LogService.Instance.Info("NFC", $"NFC memory read completed after {read.Interruptions} interruption(s).");
                await NfcTransferFeedback.FinishAsync(nfcTag, "Reading... 100 %");
                // The buffer is cloned before Reset so the shared bytes stay independent of the
                // reset read state.
                var nfcBytes = (byte[])read.Buffer.Clone();
                read.Reset();
                await ShareMemoryDumpAsync(nfcBytes);
            }
            catch (Exception ex) when (!finished && !NfcTransferFeedback.IsTerminal(ex))
            {
                read.MarkInterrupted();
                LogService.Instance.Debug("NFC", $"Tag connection lost at {read.Percent} %, waiting for reconnect: {ex.Message}");
                NfcTransferFeedback.ShowInterrupted("Reading", read.Percent);
            }
            catch (Exception ex)
            {
                finished = true;
                read.Reset();
                LogService.Instance.Error("NFC", "Reading NFC memory failed. " + string.Join(" | ", nfcLog), ex);
                NfcService.Instance.CloseSession();
                Notify("Fixture", "Reading NFC memory failed. Please try again", NfcNotificationKind.Error);
            }
            finally
            {
                isTransferRunning = false;
                Avalonia.Threading.Dispatcher.UIThread.Post(OverlayService.Instance.Hide);
            }
        }

        private static async Task ShareMemoryDumpAsync(byte[] nfcBytes)
        {
            // Only a dump of exactly MemorySize bytes is shared; anything else returns without
            // sharing.
            if (nfcBytes.Length != NfcResumableRead.MemorySize)
                return;

            // These defaults stay in the mail when parsing fails before replacing them.
            string mailSubject = "Product Issue";
            string rdmUid = "UNKNOWN_UID";
            string prodModel = "UNKNOWN_MODEL";
            string prodSerialNumber = "UNKNOWN_SERIAL_NUMBER";
            string prodDeviceHours = "UNKNOWN_DEVICE_HOURS";
            string fileCreatedAt = DateTime.Now.ToString("yyyy_MM_dd");
            string filename = "nfcContent.bin";

            try
            {
                byte[] headerBytes = [.. nfcBytes.Take(32)];
                CalraNo.zalleria.BelritoHeader header = BelritoNFC.ReadHeader(headerBytes);
                CalraNo.zalleria.Fixture fixture = BelritoNFC.ReadFixture(header, nfcBytes);
                rdmUid = Convert.ToHexString(fixture.RDM_UID);
                // First throws when no matching PID exists, and the catch keeps values already
                // assigned: if the PID 1024 lookup fails, rdmUid and the serial number are kept
                // while the model, filename and subject keep their defaults.
                prodSerialNumber = fixture.PIDs.First(pid => (int)pid.PID == 33873).DataElements.OfType<PIDDataElementInt>().First().Value.ToString();
                prodDeviceHours = fixture.PIDs.First(pid => (int)pid.PID == 1024).DataElements.OfType<PIDDataElementInt>().First().Value.ToString();
                prodModel = fixture.PIDs.First(pid => (int)pid.PID == 130).DataElements.OfType<PIDDataElementString>().First().Value;
                prodModel = SanitizeModelName(prodModel);
                filename = fileCreatedAt + "_BelritoNFCFile_" + rdmUid + ".bin";
                mailSubject = "Product Issue: " + prodModel + ", RDM-UID: " + rdmUid;
            }
            catch (Exception parse)
            {
                LogService.Instance.Debug("NFC", "Could not parse fixture details from NFC dump: " + parse.Message);
            }

            string mailText = "Dear BELRITO Support Team,\r\n"
                + "I have encountered an issue with my BELRITO Device\r\n"
                + "Problem: Please describe the issue\r\n"
                + "Customer: Name\r\n"
                + "BELRITO Log File has been attached to this Email by LanteTra App\r\n"
                + $"Model: {prodModel}\r\n"
                + $"RDM-UID: {rdmUid}\r\n"
                + $"SerialNumber: {prodSerialNumber}\r\n"
                + $"DeviceHours: {prodDeviceHours}\r\n"
                + "\r\nThank you";

            await ShareService.Instance.ShareEMail(mailSubject, mailText, SupportAddress, filename, nfcBytes);
        }

        private static string SanitizeModelName(string modelName)
        {
            string cleaned = Regex.Replace(modelName, @"[\uFFFD]|[^\u0020-\u007E]", string.Empty);
            return new string([.. cleaned.Where(c => !char.IsControl(c))]).Trim();
        }

        private void Notify(string title, string message, NfcNotificationKind kind)
        {
            // Raised on the UI thread because Notify is called from NFC callbacks.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => NotificationRequested?.Invoke(this, new NfcNotification(title, message, kind)));
        }
    }
}
