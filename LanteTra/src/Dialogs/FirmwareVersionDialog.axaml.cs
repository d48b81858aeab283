/*
 * Modal dialog that asks which firmware version a named file installs, with a hint that updates as
 * the user types to show how the text is read. OK closes it with the parsed version id only when
 * the text parses, and Cancel closes it with null; the static helper builds the dialog, shows it
 * and returns that result.
 */
using Avalonia.Interactivity;
using AvaloniaDialogs.Views;
using LanteTra.Models.Firmware;
using System;
using System.Threading.Tasks;

namespace LanteTra.Dialogs;

public partial class FirmwareVersionDialog : BaseDialog<uint?>
{
    public FirmwareVersionDialog()
    {
        InitializeComponent();
    }

    public FirmwareVersionDialog(string fileName, uint initialVersionId = 0)
        : this()
    {
        tbFileName.Text = fileName;
        // The initial id, including the default 0, is shown in the same label form the parser
        // accepts.
        txtValue.Text = FirmwareVersion.Format(initialVersionId);
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        btnOk.Click += OnOkClick;
        btnCancel.Click += OnCancelClick;
        txtValue.TextChanged += (_, _) => UpdateHint();

        UpdateHint();
    }

    public static async Task<uint?> RequestVersionAsync(string fileName, uint initialVersionId = 0)
    {
        var result = await new FirmwareVersionDialog(fileName, initialVersionId).ShowAsync();

        return result.HasValue ? result.Value : null;
    }

    private void UpdateHint()
    {
        if (string.IsNullOrWhiteSpace(txtValue.Text))
        {
            tbHint.Text = "Enter the version the file installs, for example V1.1.3.";

            return;
        }

        // The parsed id is shown both as a formatted label and as eight hex digits.
        tbHint.Text = FirmwareVersion.TryParseLabel(txtValue.Text, out var id)
            ? $"Interpreted as {FirmwareVersion.Format(id)} (0x{id:X8})."
            : "The version could not be read. Use a format like V1.1.3.";
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Unreadable text leaves the dialog open and refreshes the hint so the error message is
        // shown.
        if (!FirmwareVersion.TryParseLabel(txtValue.Text, out var id))
        {
            UpdateHint();

            return;
        }

        Close(id);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Close(null);
    }
}
