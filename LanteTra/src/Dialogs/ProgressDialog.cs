using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaDialogs.Views;

namespace LanteTra.Dialogs;

/// <summary>
/// A plain progress indicator dialog. Owns its <see cref="CancellationToken"/> - the cancellable
/// operation watches <see cref="CancellationToken"/> and this dialog exposes progress to it through
/// <see cref="ReportProgress"/>. Close it via <see cref="CompleteDialog"/> once the operation finished.
/// </summary>
public partial class ProgressDialog : BaseDialog<bool>
{
    /// <summary>
    /// Cancelled only by the cancel button; the dialog never disposes it, so the token stays valid
    /// after the dialog closes.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();

    public ProgressDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the named controls exist before they are set.
    /// </summary>
    public ProgressDialog(string title, string cancelText = "Cancel", bool useSpinner = false) : this()
    {
        tbTitle.Text = title;
        btnCancel.Content = cancelText;

        // Exactly one of bar and spinner is visible; the bar is the default.
        pbProgress.IsVisible = !useSpinner;
        imgSpinner.IsVisible = useSpinner;
    }

    /// <summary>
    /// Token of this dialog. Cancelled when the user presses the cancel button.
    /// </summary>
    public CancellationToken CancellationToken => cancellation.Token;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Wired in OnInitialized rather than the constructor, so both constructors get the handler
        // once.
        btnCancel.Click += BtnCancel_Click;
    }

    /// <summary>
    /// Shows the current progress of the cancellable operation. <paramref name="total"/> = 0 gives
    /// an indeterminate bar. May be called from any thread.
    /// </summary>
    public void ReportProgress(int completed, int total, string status = null)
    {
        // Posted to the UI thread because callers report from worker threads; updates run in
        // posting order.
        Dispatcher.UIThread.Post(() =>
        {
            if (total <= 0)
            {
                pbProgress.IsIndeterminate = true;
            }
            else
            {
                pbProgress.IsIndeterminate = false;
                // Scales to the bar's fixed 0-100 range, e.g. 3 of 12 gives 25; the clamp keeps
                // completed > total or negative counts in range.
                pbProgress.Value = Math.Clamp(completed * 100.0 / total, 0, 100);
            }
            tbStatus.Text = status ?? (total > 0 ? $"{completed} / {total}" : string.Empty);
        });
    }

    /// <summary>
    /// Closes and removes the dialog once the operation has finished.
    /// </summary>
    public void CompleteDialog()
    {
        // Posted so a worker thread can close the dialog; true is the result.
        Dispatcher.UIThread.Post(() => Close(true));
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        cancellation.Cancel();
        // Disabling stops repeat clicks; the dialog stays open until CompleteDialog is called.
        btnCancel.IsEnabled = false;
        tbStatus.Text = "Cancelling...";
    }
}
