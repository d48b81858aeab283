/*
 * Runs one command session with the attached IP Tester: it opens a client on the validated port,
 * sends commands one at a time, polls the device status, and downloads presets and result samples.
 * OpenSessionAsync holds the poll gate while the client opens, then starts status polling. Every
 * device command goes through ExecuteAsync, which holds the command gate and turns most failures
 * into the caller's fallback value. A lost connection found there closes the session and forgets
 * the port in the background. UpdateFirmwareAsync stops polling, runs the transfer, and then
 * either hands the port to the restart wait or closes the session and forgets the device.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalraNo.solmelor;
using CalraNo.solmelor.Models;
using LanteTra.Models.IpTester;

namespace LanteTra.Services;

// Session handling belongs to one device, the watcher stays in IpTesterService.cs.
partial class IpTesterService
{
    /// <summary>
    /// Block size for result downloads, also passed to the firmware transfer as its block length. A
    /// result of 2500 samples is fetched as 1024, 1024 and 452.
    /// </summary>
    const ushort DataBlockLength = 1024;

    static readonly TimeSpan ConnectScreenTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// CloseSessionAsync also waits on this gate, so a client is never disposed while a command
    /// still uses it.
    /// </summary>
    readonly SemaphoreSlim commandGate = new(1, 1);

    /// <summary>
    /// Non-null exactly while a session is open; IsSessionOpen and SessionPortName both derive from
    /// it.
    /// </summary>
    IpTesterClient? client;
    CancellationTokenSource? statusCancellation;
    DeviceStatusSnapshot? lastStatus;

    public event EventHandler<IpTesterStatusEventArgs>? StatusChanged;

    public event EventHandler? SessionChanged;

    public bool IsSessionOpen
    {
        get { lock (stateLock) return client is not null; }
    }

    public string? SessionPortName
    {
        get { lock (stateLock) return client?.PortName; }
    }

    public DeviceStatusSnapshot? LastStatus
    {
        get { lock (stateLock) return lastStatus; }
    }

    /// <summary>Opens a session on the attached IP Tester.</summary>
    public async Task<bool> OpenSessionAsync()
    {
        if (IsSessionOpen)
            return true;

        // A session opens only on the port the watcher validated; null means no device was found.
        var portName = ConnectedPortName;
        if (portName is null)
        {
            LogService.Instance.Warning(LogSource, "Cannot open a session, no IP Tester is attached.");
            return false;
        }

        // The poll gate keeps a probe from using the port while it is opened.
        await pollGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var device = new IpTesterClient(portName);
            // If Open throws, client is never assigned, so the session stays closed and false is
            // returned.
            device.Open();

            // Assigned only after Open succeeded, so IsSessionOpen never reports a half-opened
            // client.
            lock (stateLock)
                client = device;

            LogService.Instance.Info(LogSource, $"Session opened on '{portName}'.");
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, $"Failed to open a session on '{portName}'.", ex);
            return false;
        }
        finally
        {
            pollGate.Release();
        }

        // Switching to the connect screen first, best effort.
        await ShowConnectScreenAsync().ConfigureAwait(false);

        // Polling and SessionChanged follow only a successful open; a failed open returns before
        // either.
        StartStatusPolling();
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Rejected or unanswered commands turn into false inside the lambda. ExecuteAsync rethrows
    /// cancellation, so the catch below sees the one-second token expire, whether it expires while
    /// waiting for the gate or during the command.
    /// </summary>
    async Task ShowConnectScreenAsync()
    {
        // The timeout stays short, an unanswered command must not hold up the session.
        using var timeout = new CancellationTokenSource(ConnectScreenTimeout);
        try
        {
            var shown = await ExecuteAsync(async (device, token) =>
            {
                try
                {
                    await device.ShowConnectScreenAsync(token).ConfigureAwait(false);
                    return true;
                }
                catch (Exception ex) when (ex is IpTesterProtocolException or IpTesterTimeoutException)
                {
                    LogService.Instance.Warning(LogSource, $"The IP Tester did not accept the connect screen command, its firmware may be older: {ex.Message}");
                    return false;
                }
            }, fallback: false, timeout.Token).ConfigureAwait(false);

            // False also comes from the fallback, when there is no session or ExecuteAsync
            // swallowed a failure; only a confirmed screen is logged.
            if (shown)
                LogService.Instance.Info(LogSource, "Connect screen shown on the IP Tester.");
        }
        catch (OperationCanceledException)
        {
            LogService.Instance.Warning(LogSource, $"The IP Tester did not confirm the connect screen within {ConnectScreenTimeout.TotalSeconds:0} s, its firmware may be older.");
        }
    }

    public async Task CloseSessionAsync()
    {
        // Stops the loop that would keep sending status commands to the client being closed.
        StopStatusPolling();

        IpTesterClient? toDispose;
        // The swap happens under the lock, so later ExecuteAsync calls find no session and return
        // their fallback. A second close finds null and returns early.
        lock (stateLock)
        {
            toDispose = client;
            client = null;
            lastStatus = null;
        }

        if (toDispose is null)
            return;

        SessionChanged?.Invoke(this, EventArgs.Empty);

        // Lets a command already running on the old client finish before the client is disposed.
        await commandGate.WaitAsync().ConfigureAwait(false);
        try
        {
            toDispose.Dispose();
            LogService.Instance.Info(LogSource, "Session closed.");
        }
        catch (Exception ex)
        {
            LogService.Instance.Warning(LogSource, $"Closing the session failed: {ex.Message}");
        }
        finally
        {
            commandGate.Release();
        }

        // A null status tells listeners that no status is available anymore. It is raised only
        // when a session was actually closed.
        StatusChanged?.Invoke(this, new IpTesterStatusEventArgs(null));
    }

    /// <summary>
    /// Runs <paramref name="command"/> with the open client while holding the command gate, serializing all commands.
    /// Returns <paramref name="fallback"/> without calling the command if no session is open.
    /// </summary>
    public async Task<T> ExecuteAsync<T>(Func<IpTesterClient, CancellationToken, Task<T>> command, T fallback = default!, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);

        // Commands against the device are always serialized.
        await commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Declared outside the try so the connection-lost filter can hand the failing client to
        // DropLostSessionAsync.
        IpTesterClient? current = null;
        try
        {
            lock (stateLock)
                current = client;

            if (current is null)
                return fallback;

            return await command(current, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller, unlike the other failures, which return the
            // fallback.
            throw;
        }
        catch (IpTesterFirmwareUpdateUnconfirmedException)
        {
            // Not a fault, the caller handles it.
            throw;
        }
        catch (IpTesterConnectionException ex) when (current is not null)
        {
            // The device is gone, the session is closed.
            LogService.Instance.Warning(LogSource, $"The connection to the IP Tester was lost: {ex.Message}");
            // Not awaited: DropLostSessionAsync calls CloseSessionAsync, which waits for the
            // command gate this method holds until its finally, so awaiting here would never
            // finish.
            _ = DropLostSessionAsync(current);
            return fallback;
        }
        catch (Exception ex)
        {
            // Logged and swallowed, so a caller cannot tell a failed command from the no-session
            // fallback.
            LogService.Instance.Error(LogSource, "An IP Tester command failed.", ex);
            return fallback;
        }
        finally
        {
            commandGate.Release();
        }
    }

    /// <summary>Loads every stored preset, <paramref name="progress"/> reports loaded and total presets.</summary>
    public async Task<IReadOnlyList<IpTesterStoredPreset>> LoadPresetsAsync(IProgress<(int Loaded, int Total)>? progress = null, CancellationToken cancellationToken = default)
    {
        var presets = new List<IpTesterStoredPreset>();

        // Zero comes back when no session is open or the query failed. The loop is then skipped
        // and an empty list is returned.
        var count = await ExecuteAsync((device, token) => device.GetPresetCountAsync(token), fallback: (byte)0, cancellationToken).ConfigureAwait(false);

        progress?.Report((0, count));

        // count is a byte of at most 255, so id reaches at most count and the increment never
        // wraps.
        for (byte id = 0; id < count; id++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var preset = id;
            var data = await ExecuteAsync((device, token) => device.GetPresetAsync(preset, token), fallback: null, cancellationToken).ConfigureAwait(false);
            // A preset that fails to load is skipped, but progress still advances. With 20 presets
            // and one failure, progress reports (20, 20) and 19 presets are returned.
            if (data is not null)
                presets.Add(new IpTesterStoredPreset(id, data));

            progress?.Report((id + 1, count));
        }

        LogService.Instance.Info(LogSource, $"Loaded {presets.Count} of {count} presets from the device.");
        return presets;
    }

    public async Task<IReadOnlyList<MeasurementSample>> DownloadResultSamplesAsync(byte resultId, ushort totalSampleCount, IProgress<(int Received, int Total)>? progress = null, CancellationToken cancellationToken = default)
    {
        var samples = new List<MeasurementSample>(totalSampleCount);
        progress?.Report((0, totalSampleCount));

        while (samples.Count < totalSampleCount)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The offset is the number of samples already received. For 2500 samples, the requests
            // run at offsets 0, 1024 and 2048.
            var offset = (ushort)samples.Count;
            // Both casts fit in a ushort, because samples.Count stays below totalSampleCount
            // inside the loop.
            var requested = (ushort)Math.Min(DataBlockLength, totalSampleCount - samples.Count);

            // Null is the fallback of a severed connection, ending the download (the saved result is partial).
            IReadOnlyList<MeasurementSample>? block = await ExecuteAsync(
                (device, token) => device.GetResultDataAsync(resultId, offset, requested, token),
                fallback: null,
                cancellationToken).ConfigureAwait(false);

            // A null or empty block ends the download; otherwise the same offset would be
            // requested forever.
            if (block?.Count is not > 0)
            {
                LogService.Instance.Warning(LogSource, $"The device returned no samples at offset {offset} of result {resultId}.");
                break;
            }

            // A block shorter than requested is fine, because the next offset is derived from the
            // new count.
            samples.AddRange(block);
            progress?.Report((samples.Count, totalSampleCount));
        }

        LogService.Instance.Info(LogSource, $"Downloaded {samples.Count} of {totalSampleCount} samples of result {resultId}.");
        return samples;
    }

    /// <summary>
    /// Transfers <paramref name="image"/> and tells the device to install it. An update the device did
    /// not confirm raises <see cref="IpTesterFirmwareUpdateUnconfirmedException"/> and is treated as restarting.
    /// </summary>
    public async Task<FirmwareUpdateResult?> UpdateFirmwareAsync(ReadOnlyMemory<byte> image, IProgress<FirmwareUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The status poll must not touch the port while the update runs.
        StopStatusPolling();

        // Captured before the update, the session is closed at the end.
        var portName = SessionPortName;
        // Decides what the finally does: wait for a restart, or close and forget the device.
        var restarting = false;
        try
        {
            // Null when no session is open or the transfer failed; restarting then stays false.
            var result = await ExecuteAsync((device, token) =>
                device.UpdateFirmwareAsync(image, FirmwareApplyMode.ApplyAndRestart, DataBlockLength, progress, token), fallback: null, cancellationToken).ConfigureAwait(false);

            if (result is not null)
            {
                LogService.Instance.Info(LogSource, $"Firmware update finished with status '{result.Status}', update status '{result.UpdateStatus}' and error '{result.Error}'.");
                // Only Success with no error counts as installing. Any other result, for example
                // Success carrying an error, leads to close and forget.
                restarting = result.Status == ReceiveStatus.Success && result.Error == FirmwareUpdateError.None;
            }

            return result;
        }
        catch (IpTesterFirmwareUpdateUnconfirmedException ex)
        {
            LogService.Instance.Warning(LogSource, $"Firmware update transferred, but the device did not confirm the finish request ({ex.InnerException?.Message}).");
            // An unconfirmed finish is treated as a restart; the exception still reaches the
            // caller after the finally has run.
            restarting = true;
            throw;
        }
        finally
        {
            // Skipped when the session is already gone, for example after a lost connection was
            // dropped.
            if (portName is not null && IsSessionOpen)
            {
                if (restarting)
                {
                    // The restart state is set before the session closes, so a watcher poll that
                    // finds no session still sees IsDeviceRestarting and does not probe.
                    BeginRestart(portName);
                    await CloseSessionAsync().ConfigureAwait(false);
                }
                else
                {
                    await CloseSessionAsync().ConfigureAwait(false);
                    // Removing the port from known ports lets the next watcher poll probe it again
                    // as a new port.
                    await ForgetDeviceAsync(portName).ConfigureAwait(false);
                }
            }
        }
    }

    async Task DropLostSessionAsync(IpTesterClient lostClient)
    {
        try
        {
            var portName = lostClient.PortName;
            lock (stateLock)
            {
                // Compares against the client that failed, so a newer session, or one closed on
                // purpose, is left alone.
                if (!ReferenceEquals(client, lostClient))
                    return; // Already replaced or closed on purpose.
            }

            await CloseSessionAsync().ConfigureAwait(false);
            await ForgetDeviceAsync(portName).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Dropping the lost IP Tester session failed.", ex);
        }
    }

    void StartStatusPolling()
    {
        CancellationTokenSource token;
        lock (stateLock)
        {
            // Cancels any previous loop before storing the new source, so a stopped loop cannot
            // keep polling alongside the new one.
            statusCancellation?.Cancel();
            statusCancellation?.Dispose();
            token = statusCancellation = new CancellationTokenSource();
        }

        _ = PollStatusAsync(token.Token);
    }

    void StopStatusPolling()
    {
        CancellationTokenSource? token;
        lock (stateLock)
        {
            token = statusCancellation;
            statusCancellation = null;
        }

        // Cancelled outside the lock; the loop then ends through its OperationCanceledException
        // catch.
        token?.Cancel();
        token?.Dispose();
    }

    async Task PollStatusAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(StatusPollInterval);
            // The first status read comes one interval (500 ms) after start, not right away.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                // A null fallback means no session or a failed command. It is skipped, so
                // lastStatus keeps the previous snapshot and listeners only receive real
                // snapshots.
                var status = await ExecuteAsync((device, token) => device.GetStatusAsync(token), fallback: null, cancellationToken).ConfigureAwait(false);
                if (status is not null)
                {
                    lock (stateLock)
                        lastStatus = status;

                    StatusChanged?.Invoke(this, new IpTesterStatusEventArgs(status));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Polling stopped, session closing or a firmware update.
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Status polling stopped unexpectedly.", ex);
        }
    }
}
