/*
 * Drives the NFC configuration page as a state machine with four states: choosing a source,
 * reading a fixture over NFC, editing the configuration, and writing it back. ChangeState first
 * stops any running NFC session, then replaces the sub-view and footer toolbar, and in the read
 * and write states starts a session with the matching tag handler. The read handler resumes a
 * partial read across tag reconnects through the shared NfcResumableRead, parses the fixture,
 * finds its product and opens the editor. The write handler keeps its built PID list in
 * pendingWrite, so a reconnect retries that same list. Messages reach the view through
 * NotificationRequested on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Threading;
using LanteTra.Dialogs;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Services;
using LanteTra.UI.Common.Toolbar;
using LanteTra.UI.Pages;
using LanteTra.Views;
using CalraNo.zalleria;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanteTra.ViewModels
{
    /// <summary>
    /// Title, text and kind of a message that the page raises for its view to display.
    /// </summary>
    public sealed record NfcNotification(string Title, string Message, NfcNotificationKind Kind);

    public class NFCConfigAndTemplatesViewModel : PageViewModelBase
    {
        private NFCConfigAndTemplatesState currentState;
        private object? currentSubView;
        private DeviceConfigurationViewModel? editor;
        /// <summary>
        /// The delegate currently subscribed to NfcService.OnConnection, kept so that StopSession
        /// can remove exactly that handler.
        /// </summary>
        private EventHandler<INFCService>? activeHandler;
        /// <summary>
        /// Set while a tag transfer is awaited, so tag events that arrive meanwhile return at once.
        /// The read and write handlers share it.
        /// </summary>
        private bool isTransferRunning;
        /// <summary>
        /// PIDs of a write that started but did not complete, kept across reconnects so a retry
        /// sends the same list instead of rebuilding it from the editor. StartSession, StopSession,
        /// a successful write and a terminal failure all clear it.
        /// </summary>
        private List<GenericPID>? pendingWrite;

        /// <summary>
        /// Smallest number of bytes read from the change area whenever that area is not empty.
        /// </summary>
        private const int ChangeAreaReadLength = 40;

        /// <summary>
        /// Maps a tag header to three (start, length) ranges: config, change and log. The config
        /// and log lengths go through NextMultipleOfFour. The change length is raised to at least
        /// 40 unless it is zero: a length of 12 reads 40 bytes, a length of 64 reads 64, and a
        /// length of 0 skips the area.
        /// </summary>
        private readonly NfcResumableRead read = new(header => new[]
        {
            ((int)header.AreaConfigStart, BelritoNFC.NextMultipleOfFour((int)header.AreaConfigLength)),
            ((int)header.AreaChangeStart, header.AreaChangeLength > 0 ? Math.Max(ChangeAreaReadLength, (int)header.AreaChangeLength) : 0),
            ((int)header.AreaLogStart, BelritoNFC.NextMultipleOfFour((int)header.AreaLogLength))
        });

        public event EventHandler<NfcNotification>? NotificationRequested;

        public override string DisplayTitle => "NFC CONFIG";
        public override bool IsNfcPage => true;

        public NFCConfigAndTemplatesState CurrentState
        {
            get => currentState;
            private set => SetProperty(ref currentState, value);
        }

        public object? CurrentSubView
        {
            get => currentSubView;
            private set => SetProperty(ref currentSubView, value);
        }

        public NFCConfigAndTemplatesViewModel()
        {
            Title = "NFC Config & Templates";
            NavKey = "NFC_Config_and_Templates";

            // Entering the selection state here also calls StopSession, which closes any NFC
            // session left open.
            ChangeState(NFCConfigAndTemplatesState.SourceSelection);
        }

        public override void OnNavigatedTo()
        {
            // The page always starts at fixture selection, because leaving it drops the editor.
            ChangeState(NFCConfigAndTemplatesState.SourceSelection);
        }

        public override void OnNavigatedFrom()
        {
            StopSession();
            // Without an editor, the ConfigAndWrite state shows no sub-view until a product is
            // chosen or a fixture is read.
            editor = null;
        }

        private void ChangeState(NFCConfigAndTemplatesState state)
        {
            // Stopping first ensures the previous tag handler is unsubscribed before the new state
            // may start a session with a different one.
            StopSession();
            CurrentState = state;
            // Each state rebuilds its own footer buttons from scratch.
            FooterToolBarItems.Clear();

            switch (state)
            {
                case NFCConfigAndTemplatesState.SourceSelection:
                    CurrentSubView = new NFCConfigAndTemplatesSelectionView
                    {
                        DataContext = new NFCConfigAndTemplatesSelectionViewModel(OnProductSelected, () => ChangeState(NFCConfigAndTemplatesState.ReadConfig))
                    };
                    AddBackToHomeItem();
                    break;

                case NFCConfigAndTemplatesState.ReadConfig:
                    CurrentSubView = new NFCReadConfigView();
                    AddBackItem();
                    StartReadSession();
                    break;

                case NFCConfigAndTemplatesState.ConfigAndWrite:
                    CurrentSubView = editor is null ? null : new DeviceConfigurationView { DataContext = editor };
                    AddSelectItem();
                    AddReadItem();
                    AddTemplatesItem();
                    break;

                case NFCConfigAndTemplatesState.WriteConfig:
                    // The view's retry action restarts only the scan, without passing through
                    // ChangeState. StartSession still clears pendingWrite, so a retry rebuilds the
                    // PID list from the editor.
                    CurrentSubView = new NFCWriteConfigView { RetryRequested = StartWriteScan };
                    AddCancelWriteItem();
                    StartWriteScan();
                    break;
            }
        }

        private void AddBackItem()
        {
            FooterToolBarItems.Add(new ToolbarItemViewModel("Back", BackIconPath, new CommunityToolkit.Mvvm.Input.RelayCommand(GoBack)));
        }

        private void AddSelectItem()
        {
            FooterToolBarItems.Add(new ToolbarItemViewModel("Select", "/Assets/Gfx/Icon_Fixture.svg",
                new CommunityToolkit.Mvvm.Input.RelayCommand(() => LeaveEditor(NFCConfigAndTemplatesState.SourceSelection))));
        }

        private void AddReadItem()
        {
            FooterToolBarItems.Add(new ToolbarItemViewModel("Read", "/Assets/Gfx/Icon_Fixture_NFC.svg",
                new CommunityToolkit.Mvvm.Input.RelayCommand(() => LeaveEditor(NFCConfigAndTemplatesState.ReadConfig))));
        }

        private void AddTemplatesItem()
        {
            FooterToolBarItems.Add(new ToolbarItemViewModel("Templates", "/Assets/Gfx/Icon_Templates_Toolbar.svg",
                new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(ShowTemplatesAsync)));
        }

        private async Task ShowTemplatesAsync()
        {
            // The editor is captured before the await, so the template goes to the configuration
            // that was open when the dialog started.
            var current = editor;
            if (current is null)
                return;

            var dialog = new TemplateDialog(current.Configuration);
            Optional<DeviceTemplateEntry?> result = await dialog.ShowAsync();

            // The template is applied only when the dialog returned a value and that value is a
            // non-null entry.
            if (result.HasValue && result.Value is { } entry)
                TemplateService.Instance.Apply(entry, current.Configuration);
        }

        private void AddCancelWriteItem()
        {
            FooterToolBarItems.Add(new ToolbarItemViewModel("Back", BackIconPath,
                new CommunityToolkit.Mvvm.Input.RelayCommand(() => ChangeState(NFCConfigAndTemplatesState.ConfigAndWrite))));
        }

        private void LeaveEditor(NFCConfigAndTemplatesState state)
        {
            StopSession();
            editor = null;
            ChangeState(state);
        }

        private void GoBack()
        {
            StopSession();
            editor = null;
            ChangeState(NFCConfigAndTemplatesState.SourceSelection);
        }

        private void OnProductSelected(ProductInfo product)
        {
            // The new editor receives StartWriteSession as its write callback, which moves the
            // page into the WriteConfig state.
            editor = new DeviceConfigurationViewModel(DeviceConfiguration.CreateDefault(product), StartWriteSession);
            ChangeState(NFCConfigAndTemplatesState.ConfigAndWrite);
        }

        private void StartReadSession()
        {
            StartSession(OnTagRead, "Hold your device near the fixture to read its configuration");
        }

        private void StartWriteSession()
        {
            ChangeState(NFCConfigAndTemplatesState.WriteConfig);
        }

        private void StartWriteScan()
        {
            StartSession(OnTagWrite, "Hold your device near the fixture to write the configuration");
        }

        private void StartSession(EventHandler<INFCService> handler, string scanMessage)
        {
            // When NFC is unavailable, the method returns after notifying and touches neither the
            // handler nor the read state.
            if (!NfcService.Instance.IsNfcAvailable)
            {
                Notify("NFC", "NFC is not available or enabled on this device", NfcNotificationKind.Error);
                return;
            }

            // The old handler is removed, progress is reset and the new handler is subscribed
            // before the session starts. If StartSession then fails, StopSession undoes that
            // subscription.
            StopSession();
            activeHandler = handler;
            read.Reset();
            pendingWrite = null;
            NfcService.Instance.OnConnection += handler;
            NfcService.Instance.NFCScanMessage = scanMessage;

            if (!NfcService.Instance.StartSession())
            {
                StopSession();
                Notify("NFC", NfcService.Instance.LastError ?? "NFC is not available or enabled on this device", NfcNotificationKind.Error);
            }
        }

        private void StopSession()
        {
            if (activeHandler is not null)
            {
                NfcService.Instance.OnConnection -= activeHandler;
                activeHandler = null;
            }

            // CloseSession runs even when no handler was subscribed. Dropping the read progress
            // and any pending write means the next session starts from scratch.
            NfcService.Instance.CloseSession();
            read.Reset();
            pendingWrite = null;
            Dispatcher.UIThread.Post(OverlayService.Instance.Hide);
        }

        /// <summary>
        /// As an async void event handler, it catches its exceptions itself. The finally block
        /// always clears the busy flag and hides the overlay.
        /// </summary>
        private async void OnTagRead(object? sender, INFCService nfcTag)
        {
            if (isTransferRunning)
                return;

            isTransferRunning = true;
            Dispatcher.UIThread.Post(() => OverlayService.Instance.Show(new NFCScanView()));
            // Once true, later exceptions are no longer treated as reconnectable interruptions and
            // go to the terminal catch.
            bool finished = false;

            try
            {
                // The call continues from the point an earlier interrupted attempt reached and
                // reports the percentage to the progress overlay.
                await read.ContinueAsync(nfcTag, percent => NfcTransferFeedback.ShowProgress("Reading", percent));
                finished = true;

                var header = read.Header!;
                // The interruption count is read before the finally block below calls Reset.
                int interruptions = read.Interruptions;
                Fixture fixture;
                try
                {
                    fixture = BelritoNFC.ReadFixture(header, read.Buffer);
                }
                catch (Exception exception)
                {
                    // Parse errors are wrapped and, because finished is already true, reach the
                    // terminal catch. Reset runs either way, so a later tap starts a fresh read.
                    throw new NfcDataException("The fixture configuration could not be parsed", exception);
                }
                finally
                {
                    read.Reset();
                }

                await NfcTransferFeedback.FinishAsync(nfcTag, "Reading... 100 %");

                LogService.Instance.Info("NFC", $"Read fixture {Convert.ToHexString(fixture.RDM_UID)} after {interruptions} interruption(s): {fixture.PIDs.Count} known PIDs [{string.Join(", ", fixture.PIDs.Select(p => p.PID))}], {fixture.UnknownPIDs.Count} unknown.");

                ProductInfo? product = ProductInfoService.Instance.FindByRdmUid(fixture.RDM_UID);
                // An unknown fixture is logged and reported without a state change, so the page
                // stays in the read state.
                if (product is null)
                {
                    LogService.Instance.Warning("NFC", $"Unknown fixture with RDM UID {Convert.ToHexString(fixture.RDM_UID)}.");
                    Notify("Fixture", "This fixture model is not supported", NfcNotificationKind.Error);
                    return;
                }

                // The read PIDs and the RDM UID are applied on top of the product's default
                // configuration.
                var configuration = DeviceConfiguration.CreateDefault(product);
                configuration.RdmUid = fixture.RDM_UID;
                NfcConfigurationCodec.ApplyToConfiguration(configuration, fixture.PIDs);
                // The editor and the state are replaced on the UI thread.
                Dispatcher.UIThread.Post(() =>
                {
                    editor = new DeviceConfigurationViewModel(configuration, StartWriteSession);
                    ChangeState(NFCConfigAndTemplatesState.ConfigAndWrite);
                });
            }
            catch (Exception exception) when (!finished && !NfcTransferFeedback.IsTerminal(exception))
            {
                // Only failures before the transfer finished, and not terminal ones, land here.
                // MarkInterrupted keeps the partial data and the session stays open, so the next
                // connection resumes the read.
                read.MarkInterrupted();
                LogService.Instance.Debug("NFC", $"Tag connection lost at {read.Percent} %, waiting for reconnect: {exception.Message}");
                NfcTransferFeedback.ShowInterrupted("Reading", read.Percent);
            }
            catch (Exception exception)
            {
                // Terminal or post-transfer failures drop the read progress, close the session and
                // report an error.
                finished = true;
                read.Reset();
                LogService.Instance.Error("NFC", "Reading the fixture configuration failed", exception);
                NfcService.Instance.CloseSession();
                Notify("Fixture", "Reading the configuration failed", NfcNotificationKind.Error);
            }
            finally
            {
                isTransferRunning = false;
                Dispatcher.UIThread.Post(OverlayService.Instance.Hide);
            }
        }

        private async void OnTagWrite(object? sender, INFCService nfcTag)
        {
            // The editor is captured once, so the whole write uses one configuration even if the
            // editor field changes meanwhile.
            var current = editor;
            if (current is null || isTransferRunning)
                return;

            isTransferRunning = true;
            Dispatcher.UIThread.Post(() => OverlayService.Instance.Show(new NFCScanView()));
            bool finished = false;

            try
            {
                // Only the first attempt applies the start address and builds the PIDs. A retry
                // after a reconnect finds pendingWrite set and skips both steps.
                if (pendingWrite is null)
                {
                    current.ApplyStartAddress();
                    List<GenericPID> pids = NfcConfigurationCodec.BuildWritePids(current.Configuration);
                    if (pids.Count == 0)
                    {
                        // An empty selection counts as finished, so the finally block returns to
                        // the editor. LastCommand is sent to the tag before the error is shown.
                        finished = true;
                        nfcTag.LastCommand();
                        Notify("Fixture", "No parameters selected for writing", NfcNotificationKind.Error);
                        return;
                    }

                    pendingWrite = pids.ToList();
                }

                NfcService.Instance.NFCScanMessage = "Writing...";
                // After a reconnect, the same pendingWrite list is passed again.
                await BelritoNFC.WriteBelritoChanges(pendingWrite, nfcTag);
                finished = true;
                pendingWrite = null;

                await NfcTransferFeedback.FinishAsync(nfcTag, "Configuration written");
                // The start address advances only after a successful write, and on the UI thread.
                Dispatcher.UIThread.Post(current.AdvanceStartAddress);
                Notify("Fixture", "Configuration written successfully", NfcNotificationKind.Success);
            }
            catch (Exception exception) when (!finished && !NfcTransferFeedback.IsTerminal(exception))
            {
                // The pending list and the session are kept, so the next tag connection retries
                // the write.
                LogService.Instance.Debug("NFC", $"Tag connection lost while writing, waiting for reconnect: {exception.Message}");
                NfcService.Instance.NFCScanMessage = "Writing...";
            }
            catch (Exception exception)
            {
                finished = true;
                pendingWrite = null;
                LogService.Instance.Error("NFC", "Writing the fixture configuration failed", exception);
                NfcService.Instance.CloseSession();
                Notify("Fixture", "Writing the configuration failed", NfcNotificationKind.Error);
            }
            finally
            {
                isTransferRunning = false;
                Dispatcher.UIThread.Post(() =>
                {
                    OverlayService.Instance.Hide();
                    // The page returns to the editor only after a finished attempt, and only if it
                    // is still in the write state. An interrupted write stays in WriteConfig, and
                    // a page the user has left is not moved.
                    if (finished && CurrentState == NFCConfigAndTemplatesState.WriteConfig)
                        ChangeState(NFCConfigAndTemplatesState.ConfigAndWrite);
                });
            }
        }

        private void Notify(string title, string message, NfcNotificationKind kind)
        {
            // Posting to the UI thread lets tag handlers on any thread raise notifications safely
            // for the view.
            Dispatcher.UIThread.Post(() => NotificationRequested?.Invoke(this, new NfcNotification(title, message, kind)));
        }
    }
}
