using System.Net;
using System.Reactive.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks.Dataflow;
using Core.Ext;

namespace Core;

public static class JsonLogger
{
	/// <summary>
	/// Relative to AppDirectory; change it before Init to take effect.
	/// </summary>
	public static string BaseLogDirectory = "Logs";
	private static StreamWriter LogWriter;
	static BufferBlock<IEnumerable<string>> JsonLogQueue = new BufferBlock<IEnumerable<string>>();
	static string LogFilePath;
	static IDisposable Subscription;
	static CancellationTokenSource Shutdown = new CancellationTokenSource();
	public static void Init()
	{
		// 1. Prepare Directory: <AppDirectory>/<BaseLogDirectory>/<Date>
		var logDir = Path.Combine(ICApplication.Instance.AppDirectory, BaseLogDirectory);
		// Local date and time are read separately, so a start at midnight can pair one day's
		// folder with the next day's time.
		var today = DateTime.Now.ToString("yyyy-MM-dd");
		logDir = Path.Combine(logDir, today);

		if (!Directory.Exists(logDir))
			Directory.CreateDirectory(logDir);

		// 2. Prepare Filename: <HostName>_<Time>.json
		var hostName = Dns.GetHostName();
		// File names have second precision; two starts in the same second append to one file
		// because the mode is Append.
		var timeStr = DateTime.Now.ToString("HH_mm_ss");
		var fileName = $"{hostName}_{timeStr}.json";
		var fullPath = Path.Combine(logDir, fileName);

		// 3. Open File Stream for Append (Flush immediately to prevent data loss on crash)
		LogWriter = new StreamWriter(
			new FileStream(fullPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
			System.Text.Encoding.UTF8)
		{
			AutoFlush = true
		};
		// Batches up to 5 entries or every 500 ms, whichever comes first; empty timer batches are
		// dropped. Stream replays, so entries logged before Init are also written.
		Subscription = Log.Stream
				.Select(ToJson)
				.Buffer(TimeSpan.FromMilliseconds(500), 5)
				.Where(buffer => buffer.Count > 0)
				.Subscribe(buffer => JsonLogQueue.Post(buffer));

		// The write loop runs detached; the token is checked only between batches, so a waiting
		// receive is not stopped by cancellation.
		WriteConsumer(Shutdown.Token).InvokeTask();
		// Ends the subscription on exit; batches still queued may not reach the file.
		AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
		{
			Dispose();
		};
	}
	/// <summary>
	/// Batches are written one at a time, keeping file order equal to posting order.
	/// </summary>
	private static async Task WriteConsumer(CancellationToken c = default)
	{
		while (true)
		{
			c.ThrowIfCancellationRequested();
			var buffer = await JsonLogQueue.ReceiveAsync();
			try
			{
				await WriteToDisk(buffer);
			}
			catch (Exception)
			{
				// Already reported to stderr by WriteToDisk; keep writing later batches.
			}
		}
	}
	private static string ToJson(ILogItem item)
	{
		// One JSON object per line, camelCase names; options are rebuilt for every entry.
		var options = new JsonSerializerOptions
		{
			WriteIndented = false,
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		};
		return JsonSerializer.Serialize(item, options);
	}
	private static async Task WriteToDisk(IEnumerable<string> lines)
	{
		try
		{
			foreach (var line in lines)
			{
				await LogWriter.WriteLineAsync(line);
			}
		}
		catch (Exception ex)
		{
			// Fallback to stderr if disk write fails
			Console.Error.WriteLine($"Error writing to log file: {ex}");
			// Rethrowing passes the error to WriteConsumer, which drops this batch and goes on
			// with later ones.
			throw;
		}
	}
	public static void Dispose()
	{
		Shutdown.Cancel();
		Subscription?.Dispose();
	}
}
