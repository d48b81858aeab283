/*
 * Makes the application wait on EULA acceptance, keeping the accepted flag in the shared settings.
 * When the flag is unset, EnsureAcceptedAsync waits for the UI thread to finish loading and then
 * shows the agreement dialog. Acceptance saves the flag, and declining shuts the application down.
 * ResetAcceptance clears and saves the flag, so the next EnsureAcceptedAsync call shows the dialog
 * again.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using LanteTra.Dialogs;

namespace LanteTra.Services
{
    public sealed class EulaService
    {
        public static EulaService Instance { get; } = new();

        private const string LogSource = "EULA";
        /// <summary>
        /// Stops a second EnsureAcceptedAsync call from opening another dialog while the first is
        /// still awaiting; reset in the finally block.
        /// </summary>
        private bool checkRunning;

        private EulaService()
        {
        }

        public bool IsAccepted => SettingsService.Instance.Settings.EulaAccepted;

        public async Task EnsureAcceptedAsync()
        {
            if (checkRunning || IsAccepted)
            {
                return;
            }

            checkRunning = true;
            try
            {
                // Awaiting an empty action at Loaded priority lets the dispatcher finish
                // higher-priority work such as layout first, so the dialog opens after that.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                var accepted = await new EULADialog(EULAWindowMode.Agreement).ShowAsync();
                // A null result, for example when the dialog is closed without a choice, is
                // treated the same as declining.
                if (accepted.HasValue && accepted.Value)
                {
                    SettingsService.Instance.Settings.EulaAccepted = true;
                    SettingsService.Instance.Save();
                    LogService.Instance.Info(LogSource, "EULA accepted.");
                    return;
                }

                LogService.Instance.Info(LogSource, "EULA declined, exiting application.");
                Exit();
            }
            catch (Exception ex)
            {
                // The error is logged but not rethrown, so the app keeps running with the flag
                // unset and a later call shows the dialog again.
                LogService.Instance.Error(LogSource, $"Failed to show EULA dialog: {ex.Message}");
            }
            finally
            {
                checkRunning = false;
            }
        }

        /// <summary>Forces the EULA to be shown again on the next check.</summary>
        public void ResetAcceptance()
        {
            SettingsService.Instance.Settings.EulaAccepted = false;
            SettingsService.Instance.Save();
            LogService.Instance.Info(LogSource, "EULA acceptance reset.");
        }

        private static void Exit()
        {
            // Prefers shutting down through the desktop lifetime, then any controlled lifetime,
            // and ends the process with code 0 only when neither is available.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown(0);
            }
            else if (Application.Current?.ApplicationLifetime is IControlledApplicationLifetime controlled)
            {
                controlled.Shutdown(0);
            }
            else
            {
                Environment.Exit(0);
            }
        }
    }
}
