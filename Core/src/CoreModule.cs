/*
 * Defines the Core module: the first use of the type registers one instance with CModules, and
 * that instance hands two lookup tables to its CModule<CoreSettings> base through protected
 * overrides. The first is a subtype map, keyed by type with a list of types per key. It is kept in
 * a compile-time property and starts with the map built from the Core assembly. The second is a
 * fixed table from short type names to Type objects across the Core namespaces. Initialize does no
 * setup and only emits a debug message naming the running application.
 */
using Core.Generator;
using Core.Net.Misc;
using Core.Reflection;
using Core.Services;
using Core.NewTest;
using Core.Serializer.Json;
using Core.Avalonia;
using Core.Avalonia.Converter;
using Core.Net;
using Core.Net.UDP;
using Core.Attributes;
using Core.Ext;
using Core.Helpers;
using Core.Misc;
using Core.Windows;

namespace Core;

[BuildShortNameMeta]
public class CoreModule : CModule<CoreSettings>
{
	/// <summary>
	/// Holds the subtype map that SubTypeMap reads and writes. The null! initializer only silences
	/// nullable warnings until the constructor assigns the real property.
	/// </summary>
	[Internal]
	public IProperty<Dictionary<Type, List<Type>>> SubTypeMapProperty = null!;

	/// <summary>
	/// The module passes an empty name to its base.
	/// </summary>
	public CoreModule()
		: base(string.Empty)
	{
		// Starts with the map of this assembly's types, so lookups find Core's subtypes.
		SubTypeMapProperty = AddCompileTimeProperty(nameof(SubTypeMap), BuildSubTypeMap(typeof(CoreModule).Assembly));
	}

	/// <summary>
	/// Runs once, when CoreModule is first touched, whether through a static member or by creating
	/// an instance. If nothing in the program ever references the type, the module is never
	/// registered.
	/// </summary>
	static CoreModule()
	{
		CModules.RegisterModule(Create<CoreModule>());
	}

	/// <summary>
	/// Contains no await, so the returned task is already complete. The interpolated message is
	/// built before Log.Debug is called, so ICApplication.Instance must already be set, or reading
	/// Name throws.
	/// </summary>
	public override async Task Initialize()
	{
		Log.Debug($"Initializing Core module for application {ICApplication.Instance.Name}.");
	}

	/// <summary>
	/// Both get and set go through SubTypeMapProperty, so assigning here replaces the property's
	/// value. It does not replace a separate field.
	/// </summary>
	protected override Dictionary<Type, List<Type>> SubTypeMap
	{
		get => SubTypeMapProperty.Value;
		set => SubTypeMapProperty.Value = value;
	}
	/// <summary>
	/// Keys are simple type names without a namespace, and nested types are written as Outer.Inner,
	/// as in JSerializer.Configuration. Lookups use the default ordinal comparer, so they are
	/// case-sensitive: "CRC16" finds Core.Net.Misc.CRC16 but "crc16" finds nothing. Because the
	/// initializer uses indexer assignment, a repeated key overwrites the earlier entry without an
	/// error. For the same reason, two types with the same simple name in different namespaces
	/// cannot both be listed.
	/// </summary>
	private Dictionary<string, Type> _shortNameCache = new Dictionary<string, Type>
	{
		["CRC16"] = typeof(Core.Net.Misc.CRC16),
		["FieldAccessor"] = typeof(Core.Reflection.FieldAccessor),
		["BuildShortNameMeta"] = typeof(Core.Generator.BuildShortNameMeta),
		["NetworkException"] = typeof(Core.Net.NetworkException),
		["FatalException"] = typeof(Core.Misc.FatalException),
		["IconSetAttribute"] = typeof(Core.IconSetAttribute),
		["Inject"] = typeof(Core.Inject),
		["CApplicationSettings"] = typeof(Core.CApplicationSettings),
		["Internal"] = typeof(Core.Internal),
		["TaskWrapper"] = typeof(Core.Misc.TaskWrapper),
		["CoreSettings"] = typeof(Core.CoreSettings),
		["LogItem"] = typeof(Core.LogItem),
		["CObject"] = typeof(Core.CObject),
		["UDPRawPacket"] = typeof(Core.Services.UDPRawPacket),
		["CProject"] = typeof(Core.CProject),
		["CAction"] = typeof(Core.CAction),
		["UIHandler"] = typeof(Core.UIHandler),
		["DisplayName"] = typeof(Core.DisplayName),
		["TestContainer"] = typeof(Core.NewTest.TestContainer),
		["DateTimeHandler"] = typeof(Core.Serializer.Json.DateTimeHandler),
		["LengthHint"] = typeof(Core.LengthHint),
		["PropertyType"] = typeof(Core.PropertyType),
		["SerialisationCloner"] = typeof(Core.SerialisationCloner),
		["PropertyAccessor"] = typeof(Core.Reflection.PropertyAccessor),
		["SingleSelect"] = typeof(Core.SingleSelect),
		["WidgetHint"] = typeof(Core.Avalonia.WidgetHint),
		["MessageBus"] = typeof(Core.Misc.MessageBus),
		["ReflectionCloner"] = typeof(Core.ReflectionCloner),
		["ByteData"] = typeof(Core.Net.Misc.ByteData),
		["ActionName"] = typeof(Core.ActionName),
		["TaskQueue"] = typeof(Core.TaskQueue),
		["JSerializer"] = typeof(Core.Serializer.Json.JSerializer),
		["JSerializer.Configuration"] = typeof(Core.Serializer.Json.JSerializer.Configuration),
		["GenericUDPInterface"] = typeof(Core.Services.GenericUDPInterface),
		["ModuleSettings"] = typeof(Core.ModuleSettings),
		["Description"] = typeof(Core.Description),
		["SemanticDescription"] = typeof(Core.SemanticDescription),
		["PropertyMeta"] = typeof(Core.PropertyMeta),
		["UDPInterfaceBase"] = typeof(Core.Services.UDPInterfaceBase),
		["BuildInheritanceMeta"] = typeof(Core.Generator.BuildInheritanceMeta),
		["MetaTable"] = typeof(Core.MetaTable),
		["ActionAwaiter"] = typeof(Core.Ext.ActionAwaiter),
		["DisposeAction"] = typeof(Core.Helpers.DisposeAction),
		["NetworkWriter"] = typeof(Core.Net.Misc.NetworkWriter),
		["VersionHandler"] = typeof(Core.Serializer.Json.VersionHandler),
		["ReadOnly"] = typeof(Core.ReadOnly),
		["TestBase"] = typeof(Core.NewTest.TestBase),
		["Aggregate"] = typeof(Core.Aggregate),
		["PriorityTaskQueue"] = typeof(Core.PriorityTaskQueue),
		["LogType"] = typeof(Core.LogType),
		["EMA"] = typeof(Core.Misc.EMA),
		["ChangedSource"] = typeof(Core.ChangedSource),
		["Semantic"] = typeof(Core.Semantic),
		["SourceCacheHandler"] = typeof(Core.Serializer.Json.SourceCacheHandler),
		["UIHide"] = typeof(Core.UIHide),
		["CancelOnDispose"] = typeof(Core.Ext.CancelOnDispose),
		["ISerializeAsValueHandler"] = typeof(Core.Serializer.Json.ISerializeAsValueHandler),
		["UDPParser"] = typeof(Core.Net.UDP.UDPParser),
		["UDPParser.Result"] = typeof(Core.Net.UDP.UDPParser.Result),
		["Packet"] = typeof(Core.Net.UDP.Packet),
		["UDPPacket"] = typeof(Core.Net.UDP.UDPPacket),
		["SerializerIgnore"] = typeof(Core.Serializer.SerializerIgnore),
		["PhysicalAddressHandler"] = typeof(Core.Serializer.Json.PhysicalAddressHandler),
		["MetaIgnore"] = typeof(Core.MetaIgnore),
		["CustomHandlerAttribute"] = typeof(Core.Serializer.Json.CustomHandlerAttribute),
		["ParallelTask"] = typeof(Core.Misc.ParallelTask),
		["IPEndPointHandler"] = typeof(Core.Serializer.Json.IPEndPointHandler),
		["DataObject"] = typeof(Core.Net.UDP.DataObject),
		["WidgetHintAttribute"] = typeof(Core.Avalonia.WidgetHintAttribute),
		["CThreadTimer"] = typeof(Core.Misc.CThreadTimer),
		["StatusType"] = typeof(Core.NewTest.StatusType),
		["EnumHandler"] = typeof(Core.Serializer.Json.EnumHandler),
		["ResourceHandle"] = typeof(Core.Misc.ResourceHandle),
		["UDPInterfaceDummy"] = typeof(Core.Services.UDPInterfaceDummy),
		["JsonFrame"] = typeof(Core.Serializer.Json.JsonFrame),
		["IconAttribute"] = typeof(Core.IconAttribute),
		["TypeRegistry"] = typeof(Core.Misc.TypeRegistry),
		["PropertyGroup"] = typeof(Core.PropertyGroup),
		["CComponent"] = typeof(Core.CComponent),
		["CoreModule"] = typeof(Core.CoreModule),
		["TaskProgress"] = typeof(Core.Misc.TaskProgress),
		["InterfaceWatcherBase"] = typeof(Core.Services.InterfaceWatcherBase),
		["Test"] = typeof(Core.NewTest.Test),
		["PropertyBagAttribute"] = typeof(Core.Generator.PropertyBagAttribute),
		["TypeConverter"] = typeof(Core.TypeConverter),
		["TypeConverter.ConverterType"] = typeof(Core.TypeConverter.ConverterType),
		["HandlesTypes"] = typeof(Core.Misc.HandlesTypes),
		["ViewModel"] = typeof(Core.ViewModel),
		["AppliesTo"] = typeof(Core.AppliesTo),
		["IconSet"] = typeof(Core.Avalonia.IconSet),
		["PropertyAdapter"] = typeof(Core.PropertyAdapter),
		["CTimer"] = typeof(Core.Misc.CTimer),
		["UDPSocketBase"] = typeof(Core.Services.UDPSocketBase),
		["ToUpperConverter"] = typeof(Core.Avalonia.Converter.ToUpperConverter),
		["NetworkReader"] = typeof(Core.Net.Misc.NetworkReader),
		["Status"] = typeof(Core.Misc.Status),
		["PropertyBag"] = typeof(Core.PropertyBag),
		["ReadException"] = typeof(Core.Serializer.Json.ReadException),
		["MulticastServiceNoOp"] = typeof(Core.Windows.MulticastServiceNoOp),
		["AttributeCache"] = typeof(Core.Attributes.AttributeCache),
		["CReactiveObject"] = typeof(Core.Misc.CReactiveObject),
		["Settings"] = typeof(Core.Settings),
		["Categories"] = typeof(Core.Categories),
		["IPAddressHandler"] = typeof(Core.Serializer.Json.IPAddressHandler),
		["ForegroundServiceNoOp"] = typeof(Core.Services.ForegroundServiceNoOp),
		["SourceListHandler"] = typeof(Core.Serializer.Json.SourceListHandler),
		["BroadcastInterface"] = typeof(Core.Net.BroadcastInterface),
	};
	/// <summary>
	/// The setter swaps in a whole new dictionary instance, and later lookups see only that
	/// instance.
	/// </summary>
	protected override Dictionary<string, Type> ShortNameCache
	{
		get => _shortNameCache;
		set => _shortNameCache = value;
	}
}
