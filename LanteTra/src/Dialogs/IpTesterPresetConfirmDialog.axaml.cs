using System.Collections.Generic;
using System.Linq;
using AvaloniaDialogs.Views;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace LanteTra.Dialogs;

/// <summary>
/// Themed replacement for AvaloniaDialogs MessageBox.Ask — renders the confirm
/// as a dialog card with an optional warning block and a capped item list.
/// </summary>
public partial class IpTesterPresetConfirmDialog : BaseDialog<bool>
{
    /// <summary>
    /// Cap on listed item lines before the remainder is summarised.
    /// </summary>
    private const int MaxListedItems = 40;

    public IpTesterPresetConfirmDialog()
    {
        InitializeComponent();
    }

    /// <param name="items">Item lines (printer names, subnets…); capped at 40 follow by "… and N more".</param>
    /// <param name="destructive">Tints the primary action with the danger style.</param>
    public IpTesterPresetConfirmDialog(string title,
                                       string message,
                                       IReadOnlyList<string> items,
                                       string confirmText,
                                       string? warningTitle = null,
                                       string? warning = null,
                                       bool destructive = false) : this()
    {
        tbTitle.Text = title;

        tbMessage.Text = message;
        tbMessage.IsVisible = !string.IsNullOrWhiteSpace(message);

        btnConfirm.Content = confirmText;
        // A non-blank warning forces the danger style even when destructive is false, so passing
        // only a warning still turns the confirm button red.
        btnConfirm.Classes.Set("confirm-danger", destructive || !string.IsNullOrWhiteSpace(warning));

        // Keep the warning block out of the dialog when the call has none.
        pnlWarning.IsVisible = !string.IsNullOrWhiteSpace(warning);
        // A null title falls back to "WARNING", but an empty string is shown as given.
        tbWarningTitle.Text = warningTitle ?? "WARNING";
        tbWarning.Text = warning;

        // With 45 items the list shows the first 40 plus "… and 5 more" (41 lines); with 40 or
        // fewer no summary line is added. An empty list hides the panel.
        var lines = items.Take(MaxListedItems).ToList();
        if (items.Count > MaxListedItems)
            lines.Add($"… and {items.Count - MaxListedItems} more");
        lstItems.ItemsSource = lines;
        pnlItems.IsVisible = lines.Count > 0;
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Handlers are attached here rather than in the constructor so both constructors get them.
        btnConfirm.Click += BtnConfirm_Click;
        btnCancel.Click += BtnCancel_Click;
    }

    private void BtnConfirm_Click(object? sender, RoutedEventArgs e) => Close(true);

    private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}
