/*
 * Defines the data a firmware-selection dialog hands back, and a shared ReactiveUI interaction
 * that takes a CGroupProxy and awaits that result.
 */
using CalraNo.evvera;
using ReactiveUI;

namespace DeviceModel
{
    public class UpdateFirmwareDialogResult
    {
        public RequestedAction RequestedAction { get; set; }

        public FirmwareInfo? SelectedFirmware { get; set; }

        public string? LocalFilePath { get; set; }
    }

    public static class Interactions
    {
        public static Interaction<Model.CGroupProxy, UpdateFirmwareDialogResult> SelectFirmwareInteraction { get; } = new();
    }
}
