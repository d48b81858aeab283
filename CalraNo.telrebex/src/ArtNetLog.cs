#nullable enable
namespace CalraNo.telrebex;

public sealed class ArtNetLogEventArgs(
	ArtNetLogLevel level,
	string source,
	string message,
	Exception? exception = null) : EventArgs
{
	/// <summary>
	/// Local time taken at construction, which is the moment Write raises the event.
	/// </summary>
	public DateTimeOffset Timestamp { get; } = DateTimeOffset.Now;

	public ArtNetLogLevel Level { get; } = level;

	public string Source { get; } = source;

	public string Message { get; } = message;

	public Exception? Exception { get; } = exception;
}

public static class ArtNetLog
{
	public static event EventHandler<ArtNetLogEventArgs>? MessageLogged;

	/// <summary>
	/// True only while at least one handler is subscribed, so callers can skip building a message
	/// nobody receives.
	/// </summary>
	public static bool IsEnabled => MessageLogged is not null;

	/// <summary>
	/// When enabled, the stack logs a summary of every received and sent packet. Off by default, since
	/// on a busy network this produces a large volume of messages. Set it to true while investigating a
	/// communication problem.
	/// </summary>
	public static bool PacketTraceEnabled { get; set; }

	/// <summary>
	/// Tracing needs both the flag and a subscriber, so trace text is never formatted when nothing
	/// listens.
	/// </summary>
	public static bool IsPacketTraceEnabled => PacketTraceEnabled && MessageLogged is not null;

	public static void Debug(string source, string message) =>
		Write(ArtNetLogLevel.Debug, source, message);

	public static void Info(string source, string message) =>
		Write(ArtNetLogLevel.Info, source, message);

	public static void Warning(string source, string message) =>
		Write(ArtNetLogLevel.Warning, source, message);

	public static void Error(string source, string message, Exception? exception = null) =>
		Write(ArtNetLogLevel.Error, source, message, exception);

	/// <summary>
	/// Handlers run synchronously on the calling thread with a null sender, and an exception thrown
	/// by a handler propagates to the logging caller.
	/// </summary>
	public static void Write(ArtNetLogLevel level, string source, string message, Exception? exception = null) =>
		MessageLogged?.Invoke(null, new ArtNetLogEventArgs(level, source, message, exception));
}
