using CalraNo.telrebex.RDM;

namespace LanteTra.Dialogs;

/// <summary>
/// Firmware dialog for the mobile layout: the content of <see cref="UpdateFirmwareDialog"/>,
/// sized to the screen instead of the fixed desktop size.
/// </summary>
public class UpdateFirmwareDialogMobile : UpdateFirmwareDialog
{
    public UpdateFirmwareDialogMobile(RdmUid uid, string modelDescription)
        : base(uid, modelDescription)
    {
        Width = double.NaN;
        Height = double.NaN;
    }
}
