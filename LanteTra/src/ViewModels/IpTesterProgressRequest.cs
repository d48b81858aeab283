using System;
using System.Threading;

namespace LanteTra.ViewModels;

/// <summary>
/// A long read a section asks its view to show in a progress dialog. The section reports through
/// <see cref="Progress"/>, watches <see cref="CancellationToken"/> and calls <see cref="Complete"/>
/// at the end; the view follows <see cref="ProgressChanged"/> and <see cref="Completed"/> and calls
/// <see cref="Cancel"/> when the user cancels.
/// </summary>
public sealed class IpTesterProgressRequest
{
    private readonly CancellationTokenSource cancellation = new();

    public IpTesterProgressRequest(string title)
    {
        Title = title;
        // Created on the section's thread (the UI thread), so reports are raised there.
        Progress = new Progress<(int, int)>(value => ProgressChanged?.Invoke(this, value));
    }

    public string Title { get; }

    /// <summary>Done and total count of the read.</summary>
    public IProgress<(int, int)> Progress { get; }

    public CancellationToken CancellationToken => cancellation.Token;

    public event EventHandler<(int, int)>? ProgressChanged;

    public event EventHandler? Completed;

    public void Cancel() => cancellation.Cancel();

    public void Complete() => Completed?.Invoke(this, EventArgs.Empty);
}
