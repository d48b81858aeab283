using System;
using System.Collections.Generic;
using System.Threading;
using CalraNo.telrebex;

namespace LanteTra.Services;

/// <summary>
/// One log record.
/// </summary>
public sealed class LogEntry
{
    public LogEntry(DateTimeOffset timestamp, LogLevel level, string source, string message)
    {
        Timestamp = timestamp;
        Level = level;
        Source = source;
        Message = message;
        // Formatted once at construction so list bindings do not reformat on every redraw.
        TimestampText = timestamp.ToString("HH:mm:ss.fff");
        // Any level other than the three named ones, including Error, shows as ERR.
        LevelText = level switch
        {
            LogLevel.Debug => "DBG",
            LogLevel.Info => "INF",
            LogLevel.Warning => "WRN",
            _ => "ERR"
        };
    }

    public DateTimeOffset Timestamp { get; }

    public LogLevel Level { get; }

    /// <summary>
    /// Where the message comes from, e.g. <c>NFC</c> or <c>NetworkMonitor</c>.
    /// </summary>
    public string Source { get; }

    public string Message { get; }

    public string TimestampText { get; }

    public string LevelText { get; }

    /// <summary>
    /// Formatted as a complete line.
    /// </summary>
    public string ToLine()
    {
        return $"{Timestamp:yyyy-MM-dd HH:mm:ss.fff}\t{LevelText}\t{Source}\t{Message}";
    }
}

/// <summary>
/// Central logging.
/// 
/// Logging is off by default. While it's off nothing is stored.
/// 
/// While it's on, records go into a bounded ring buffer and are raised as events for the log window.
/// </summary>
public sealed class LogService
{
    public static LogService Instance { get; } = new();

    public event EventHandler<LogEntry>? EntryAdded;

    public event EventHandler? Cleared;

    /// <summary>
    /// Fixed capacity of the ring buffer. Chosen for a realistic session, not as a hard limit —
    /// the user can copy and clear whenever he likes.
    /// </summary>
    private const int Capacity = 20000;

    /// <summary>
    /// Used only while the stored setting is null, i.e. before the user ever chose.
    /// </summary>
    private const bool DefaultEnabled = false;

    private readonly Lock _sync = new();

    private readonly LogEntry?[] _buffer = new LogEntry?[Capacity];
    private int _count;
    private int _head;

    private LogService()
    {
        ArtNetLog.MessageLogged += OnLibraryMessageLogged;
    }

    public void Debug(string source, string message) => Write(LogLevel.Debug, source, message);

    public void Info(string source, string message) => Write(LogLevel.Info, source, message);

    public void Warning(string source, string message) => Write(LogLevel.Warning, source, message);

    public void Error(string source, string message, Exception? exception = null)
    {
        Write(LogLevel.Error, source, exception == null ? message : $"{message} ({exception.GetType().Name}: {exception.Message})");
    }

    /// <summary>
    /// Turning logging off also stops collecting — <see cref="Write"/> returns before a record is built.
    /// </summary>
    public bool IsEnabled
    {
        get => SettingsService.Instance.Settings.LoggingEnabled ?? DefaultEnabled;
        set
        {
            // The second check makes an explicit save happen when the setting is still null but
            // the effective value already matches.
            if (IsEnabled == value && SettingsService.Instance.Settings.LoggingEnabled == value)
            {
                return;
            }

            SettingsService.Instance.Settings.LoggingEnabled = value;
            SettingsService.Instance.Save();
        }
    }

    public void Write(LogLevel level, string source, string message)
    {
        if (!IsEnabled)
        {
            return;
        }

        // Built outside the lock; a null message is stored as empty so ToLine never has to handle
        // null.
        var entry = new LogEntry(DateTimeOffset.Now, level, source, message ?? string.Empty);

        lock (_sync)
        {
            _buffer[_head] = entry;
            // Head always points at the next slot to overwrite; once full, that slot holds the
            // oldest entry. With Capacity 20000 and head 5, the 20000th write lands on slot 4.
            _head = (_head + 1) % Capacity;
            if (_count < Capacity)
            {
                _count++;
            }
        }

        // Raised outside the lock, so a handler calling GetSnapshot cannot deadlock; it may run on
        // any writing thread.
        EntryAdded?.Invoke(this, entry);
    }

    /// <summary>
    /// All records currently held, oldest first.
    /// </summary>
    public IReadOnlyList<LogEntry> GetSnapshot()
    {
        lock (_sync)
        {
            var result = new LogEntry[_count];
            // Oldest index: with head 3 and count 20000, start is (3 - 20000 + 20000) % 20000 = 3;
            // with head 3 and count 3, start is 0.
            int start = (_head - _count + Capacity) % Capacity;
            for (int i = 0; i < _count; i++)
            {
                result[i] = _buffer[(start + i) % Capacity]!;
            }

            return result;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            // Releases the references so cleared entries can be collected, not just hidden by the
            // counters.
            Array.Clear(_buffer);
            _count = 0;
            _head = 0;
        }

        Cleared?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The library has its own logger. Forward anything it raises so it ends up in the same
    /// buffer as the app's own messages.
    /// </summary>
    private void OnLibraryMessageLogged(object? sender, ArtNetLogEventArgs e)
    {
        LogLevel level = e.Level switch
        {
            ArtNetLogLevel.Debug => LogLevel.Debug,
            ArtNetLogLevel.Info => LogLevel.Info,
            ArtNetLogLevel.Warning => LogLevel.Warning,
            _ => LogLevel.Error
        };

        // Only the exception type name is appended here, unlike Error, which also adds its
        // message.
        string message = e.Exception == null ? e.Message : $"{e.Message} ({e.Exception.GetType().Name})";
        Write(level, e.Source, message);
    }
}
