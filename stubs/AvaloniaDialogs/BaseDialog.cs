// Stand-in for BaseDialog / BaseDialog<TResult> of the NuGet package AvaloniaDialogs, which is not
// served here. A dialog is a UserControl; ShowAsync lays it over the window through the
// DialogHost (stubs/DialogHost.Avalonia) and completes with the value handed to Close, or with
// no value when the dialog is closed without one.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.VisualTree;
using DialogHostAvalonia;

namespace AvaloniaDialogs.Views;

/// <summary>Non-generic root type for XAML files and the part shared by every result type.</summary>
public class BaseDialog : UserControl
{
    private DialogHost? openHost;

    /// <summary>True while the dialog is shown.</summary>
    public bool IsOpen => openHost is not null;

    /// <summary>
    /// Shows the dialog in the given host (a DialogHost, or a control inside one), otherwise in
    /// the DialogHost of the window shown last.
    /// </summary>
    protected void Open(object? host)
    {
        var dialogHost = host as DialogHost
            ?? (host as Visual)?.FindAncestorOfType<DialogHost>()
            ?? DialogHost.Current
            ?? throw new InvalidOperationException("No DialogHost is shown to hold the dialog.");
        openHost = dialogHost;
        dialogHost.Open(this);
    }

    /// <summary>Takes the dialog off the screen; false when it was not shown.</summary>
    protected bool Remove()
    {
        if (openHost is null)
            return false;
        openHost.Close(this);
        openHost = null;
        return true;
    }
}

/// <summary>A dialog that hands back a value of type TResult.</summary>
public class BaseDialog<TResult> : BaseDialog
{
    private TaskCompletionSource<Optional<TResult>>? completion;

    /// <summary>Shows the dialog and waits until it is closed.</summary>
    public Task<Optional<TResult>> ShowAsync(object? host = null)
    {
        completion = new TaskCompletionSource<Optional<TResult>>();
        Open(host);
        return completion.Task;
    }

    /// <summary>Closes the dialog with a result.</summary>
    public void Close(TResult result) => Finish(new Optional<TResult>(result));

    /// <summary>Closes the dialog without a result.</summary>
    public void Close() => Finish(Optional<TResult>.Empty);

    private void Finish(Optional<TResult> result)
    {
        Remove();
        completion?.TrySetResult(result);
        completion = null;
    }
}
