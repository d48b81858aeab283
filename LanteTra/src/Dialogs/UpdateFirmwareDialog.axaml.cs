/*
 * Avalonia dialog that loads its XAML markup, then optionally passes an RDM UID and model
 * description to Initialize.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CalraNo.telrebex.RDM;
using LanteTra.ViewModels;
namespace LanteTra.Dialogs;

public partial class UpdateFirmwareDialog : UpdateFirmwareDialogBase
{
    public UpdateFirmwareDialog()
    {
        InitializeComponent();
    }

    public UpdateFirmwareDialog(RdmUid uid, string modelDescription)
        : this()
    {
        // The chained this() has already loaded the markup before this call.
        Initialize(uid, modelDescription);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
