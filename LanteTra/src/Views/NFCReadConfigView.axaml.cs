/*
 * Code-behind for the NFC configuration-reading screen. After initialization it shows an error
 * when NFC is unavailable. On iOS only, it reveals a retry button whose click sets the scan prompt
 * and starts a new NFC session.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using LanteTra.Services;

namespace LanteTra.Views;

public partial class NFCReadConfigView : UserControl
{
	public NFCReadConfigView()
	{
		InitializeComponent();
	}
	
	protected override void OnInitialized()
	{
		base.OnInitialized();
		
		if (!NfcService.Instance.IsNfcAvailable)
        {
            NotificationService.Shared.ShowError(this, "NFC", "NFC is not available or enabled on this device");
        }

		if (!OperatingSystem.IsIOS())
		{
			return;
		}

		var button = this.FindControl<Button>("btnRetry");
		
		// Without a control named btnRetry, the iOS retry path is skipped silently.
		if (button == null)
		{
			return;
		}

		button.IsVisible = true;
		
		button.Click += (_, _) =>
		{
			NfcService.Instance.NFCScanMessage = "Hold your device near the fixture to read configuration";
			
			if (!NfcService.Instance.StartSession())
			{
				// Uses the service's last error, or the generic message when that is null.
				NotificationService.Shared.ShowError(this, "NFC", NfcService.Instance.LastError ?? "NFC is not available or enabled on this device");
			}
		};
	}
}
