using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using LanteTra.Services;
using System;

namespace LanteTra.Views;

public partial class NFCWriteConfigView : UserControl
{
    /// <summary>
    /// Set by the creator of the view; invoked only when NFC is reported available at click time.
    /// Null means a retry click just does nothing after the availability check.
    /// </summary>
    public Action? RetryRequested { get; init; }

    public NFCWriteConfigView()
    {
        InitializeComponent();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Zeigt Hinweis, falls NFC-Funktion nicht vorhanden ist
        if (!NfcService.Instance.IsNfcAvailable)
        {
            NotificationService.Shared.ShowError(this, "NFC", "NFC is not available or enabled on this device");
        }

        // Ist das aufrufende Gerät ein Apple-Device
        if (OperatingSystem.IsIOS() == false)
        {
            return;
        }

        // Sucht den btnRetry
        Button? button = this.FindControl<Button>("btnRetry");
        // Prüft ob Button gefunden wurde
        if (button == null)
        {
            // Without a control named btnRetry there is nothing to show, so no retry is offered.
            return;
        }

        button.IsVisible = true;

        // Availability is checked again on each click because NFC can be switched off after the
        // page opened.
        button.Click += (_, _) =>
       {
           // Prüft ob NFC vorhanden und eingeschaltet ist
           if (!NfcService.Instance.IsNfcAvailable)
           {
               NotificationService.Shared.ShowError(this, "NFC", "NFC is not available or enabled on this device");
               return;
           }

           RetryRequested?.Invoke();
       };
    }

    private void OnRetryClick(object sender, RoutedEventArgs e)
    {
        // Prüft ob NFC vorhanden und eingeschaltet ist
        if (!NfcService.Instance.IsNfcAvailable)
        {
            NotificationService.Shared.ShowError(this, "NFC", "NFC is not available or enabled on this device");
            return;
        }

        RetryRequested?.Invoke();
    }
}
