/*
 * Read-only view of one log entry, plus a static registry that turns arbitrary objects into log
 * items. Register stores one mapper per type. CreateItemsFrom matches the object's runtime type or
 * a base class and returns that mapper's items, or an empty list. JsonDerivedType lets
 * System.Text.Json write a LogItem discriminator when serializing through this interface.
 */
using Splat;
using System.Text.Json.Serialization;
using ReactiveUI;
using System.Collections.ObjectModel;

namespace Core;

[JsonDerivedType(typeof(LogItem), "LogItem")]
public interface ILogItem : IReactiveObject, IEnableLogger
{
	/// <summary>
	/// Shared by every implementation. The dictionary is not synchronized.
	/// </summary>
	private static Dictionary<Type, Func<object, IEnumerable<ILogItem>>> ResultMapper = new Dictionary<Type, Func<object, IEnumerable<ILogItem>>>();

	public LogType LogType { get; }
	public DateTime? Timestamp { get; }
	public string? Tag { get; }
	public string? ModuleName { get; }
	public string? FileName { get; }
	public string? MethodName { get; }
	public int? LineNumber { get; }
	public string? Message { get; }
	public List<ILogItem> SubMessages { get; set; }
	[JsonIgnore]
	public ObservableCollection<ILogItem> SubMessagesObservable { get; set; }

	/// <summary>
	/// Dictionary.Add throws if the same type is registered twice.
	/// </summary>
	public static void Register<T>(Func<object, IEnumerable<ILogItem>> mapper)
	{
		ResultMapper.Add(typeof(T), mapper);
	}

	/// <summary>
	/// Walks only the base-class chain and never interfaces; a mapper registered for Exception also
	/// matches an IOException.
	/// </summary>
	private static bool TryFindMapper(Type t, out Func<object, IEnumerable<ILogItem>>? f)
	{
		var current = t;

		while (current != null)
		{
			if (ResultMapper.TryGetValue(current, out f))
				return true;

			current = current.BaseType;
		}

		f = null;
		return false;
	}

	/// <summary>
	/// Both null and an unmapped type return a new empty list.
	/// </summary>
	public static IEnumerable<ILogItem> CreateItemsFrom(object? o)
	{
		if (o != null && TryFindMapper(o.GetType(), out var exFunc))
			return exFunc(o);

		return new List<ILogItem>();
	}
}
