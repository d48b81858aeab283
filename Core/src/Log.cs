/*
 * Static logging front end: each helper builds or fills an ILogItem with time, calling assembly
 * name, file name, member name and line number, then pushes it onto one shared Stream. Caller
 * details come from the compiler's CallerFilePath, CallerMemberName and CallerLineNumber
 * attributes, so callers pass only the message and an optional tag. Handlers such as the console
 * writers take an ILogItem and format it, which lets them be attached to Stream as subscribers.
 */
using System.IO;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.CompilerServices;
using Core.Ext;

namespace Core;

public static class Log
{
	/// <summary>
	/// ReplaySubject with no size or time limit keeps every item it has received. A subscriber that
	/// attaches late first receives all earlier messages, then new ones.
	/// </summary>
	public static ReplaySubject<ILogItem> Stream = new ReplaySubject<ILogItem>();
	/// <summary>
	/// Path.GetFileName keeps only the file name from the compile-time caller path, so
	/// "src/Net/A.cs" is recorded as "A.cs".
	/// </summary>
	public static void Warning(string msg, string? tag = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
		=> Stream.OnNext(new LogItem(LogType.Warning, DateTime.Now, Assembly.GetCallingAssembly().GetName().Name,
			Path.GetFileName(filePath), memberName, lineNumber, msg, tag));


	public static void Debug(LogItem msg, string? tag = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
	{
	}

	/// <summary>
	/// Mutates the passed item in place and pushes that same instance, replacing any timestamp or
	/// caller fields already set. Tag becomes null when no tag argument is given.
	/// </summary>
	public static void Write(LogItem msg, string? tag = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
	{
		msg.Timestamp = DateTime.Now;
		msg.Tag = tag;
		msg.ModuleName = Assembly.GetCallingAssembly().GetName().Name;
		msg.FileName = Path.GetFileName(filePath);
		msg.MethodName = memberName;
		msg.LineNumber = lineNumber;
		Stream.OnNext(msg);
	}

	public static void Write(string msg, string? tag = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
		=> Stream.OnNext(new LogItem(LogType.Log, DateTime.Now, Assembly.GetCallingAssembly().GetName().Name,
			Path.GetFileName(filePath), memberName, lineNumber, msg, tag));
	public static void Error(string msg, string? tag = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
		=> Stream.OnNext(new LogItem(LogType.Error, DateTime.Now, Assembly.GetCallingAssembly().GetName().Name,
			Path.GetFileName(filePath), memberName, lineNumber, msg, tag));
	public static void Assert(string msg, string? tag = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
		=> Stream.OnNext(new LogItem(LogType.Assert, DateTime.Now, Assembly.GetCallingAssembly().GetName().Name,
			Path.GetFileName(filePath), memberName, lineNumber, msg, tag));
	public static void Debug(string msg, string? tag = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
	{
	}
	public static void Highlight(string msg, string? tag = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
		=> Stream.OnNext(new LogItem(LogType.Highlight, DateTime.Now, Assembly.GetCallingAssembly().GetName().Name,
			Path.GetFileName(filePath), memberName, lineNumber, msg, tag));
	/// <summary>
	/// A null exception is ignored. An AggregateException is not logged itself; each inner
	/// exception is logged as its own item with the same caller details, and nested aggregates
	/// recurse. For example, an aggregate of two exceptions yields two items.
	/// </summary>
	public static void Exception(Exception e, string? tag = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
	{
		if (e == null)
			return;
		if (e is AggregateException ae)
		{
			foreach (var exc in ae.InnerExceptions)
				Exception(exc, tag, filePath, memberName, lineNumber);
		}
		else
		{
			// Caller fields set by LogItem.Create are overwritten just below with this call's
			// values.
			var item = LogItem.Create(e);
			item.Timestamp = DateTime.Now;
			item.Tag = tag;
			item.ModuleName = Assembly.GetCallingAssembly().GetName().Name;
			item.FileName = Path.GetFileName(filePath);
			item.MethodName = memberName;
			item.LineNumber = lineNumber;
			Stream.OnNext(item);
		}
	}

	/// <summary>
	/// This handler will write the log message to the console, colored by its log type.
	/// </summary>
	public static void ColorConsoleHandler(ILogItem msg)
	{
		// Set color based on log level
		Console.ForegroundColor = LogLevelColor(msg.LogType);

		// Format tag
		string tag = string.IsNullOrEmpty(msg.Tag) ? "" : $"[{msg.Tag}] ";

		// Write to console
		Console.WriteLine($"{msg.Timestamp.ConvertToString()} {tag}{msg.FileName}.{msg.MethodName}:{msg.LineNumber}: {msg.Message}");
	}

	public static void MonochromeConsoleHandler(ILogItem msg)
	{
		// Format tag
		string tag = string.IsNullOrEmpty(msg.Tag) ? "" : $"[{msg.Tag}] ";

		// Write to console
		Console.WriteLine($"{msg.Timestamp.ConvertToString()} {tag}{msg.FileName}.{msg.MethodName}:{msg.LineNumber}: {msg.Message}");
	}

	public static void DiagnosticsHandler(ILogItem msg)
	{
		var tag = string.IsNullOrEmpty(msg.Tag) ? "" : $"[{msg.Tag}] ";
	}

	// Map LogType to ConsoleColor
	private static ConsoleColor LogLevelColor(LogType level)
	{
		// LogType.Log and any other unlisted value fall through to White.
		return level switch
		{
			LogType.Debug => ConsoleColor.Gray,
			LogType.Warning => ConsoleColor.Yellow,
			LogType.Error => ConsoleColor.Red,
			LogType.Exception => ConsoleColor.Cyan,
			LogType.Assert => ConsoleColor.Green,
			LogType.Highlight => ConsoleColor.Magenta,
			_ => ConsoleColor.White
		};
	}

}
