/*
 * Keeps the registry of modules and defines the base class each module derives from. Initialize
 * runs the static constructors of the given types and registers component injections. It then
 * awaits each registered module's Initialize one after another, in registry order. CModule<T> owns
 * a settings object of type T, created with new T(). It also builds two lookup tables over its own
 * assembly on first use: simple type names, and each base type or interface mapped to its direct
 * subtypes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Core.Ext;
using Core.Generator;
using Core.Misc;

namespace Core;

public static class CModules
{
    static Registry<ICModule> ModuleRegistry = new();

    public static async Task Initialize(params Type[] moduleTypes)
    {
        foreach (var t in moduleTypes)
        {
            // The runtime runs a static constructor at most once, so a type whose constructor has
            // already run is skipped without effect.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }

        CObject.RegisterComponentInjections();

        // Each module's Initialize is awaited before the next one starts, so a module can rely on
        // the ones registered before it.
        foreach (var m in Modules)
        {
            await m.Initialize();
        }
    }

    public static void RegisterModule(ICModule module)
    {
        ModuleRegistry.Add(module);
        Log.Assert("Module registered " + module.GetType().Name);
    }

    public static IEnumerable<ICModule> Modules => ModuleRegistry.Items;

    public static ICModule? Get(Type moduleType)
        => ModuleRegistry.GetFirstOrDefault<ICModule>(moduleType);

    public static T? Get<T>() where T : ICModule
        => ModuleRegistry.GetFirstOrDefault<T>();
}

public abstract class CModule<T> : CObject, ICModule where T : Settings, new()
{
    [Internal]
    public IProperty<T> SettingsProperty;

    public T Settings
    {
        get => SettingsProperty.Value;
        set => SettingsProperty.Value = value;
    }

    public Type SettingsType => typeof(T);

    Settings ICModule.Settings
    
        {
        get => Settings;
        // A value that is not a T throws InvalidCastException.
        set => Settings = (T)value;
    } 

    public virtual async Task Initialize()
    {
    }
    public virtual void Start()
    {
    }
    public virtual void Stop()
    {
    }

    public CModule(string name = "") : base(name)
    {
#pragma warning disable CSSTLX0001 // CompileTimeProperty<CObject> is experimental.
        // Each module starts with its own new T(); loaded settings can replace it later through
        // the Settings property.
        SettingsProperty = this.AddCompileTimeProperty<T>("Settings", new());
#pragma warning restore CSSTLX0001 // CompileTimeProperty<CObject> is experimental.
    }

    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Unless a module sets or overrides it: the simple name of each type in the module's assembly
    /// (the name PrettyName writes); of two types with one name the first is kept.
    /// </summary>
    [PropertyIgnore]
    protected virtual Dictionary<string, Type> ShortNameCache
    {
        get => field ??= GetType().Assembly.GetTypes().Where(t => !t.Name.Contains('<'))
            .DistinctBy(t => t.Name).ToDictionary(t => t.Name);
        set;
    }

    [PropertyIgnore]
    protected virtual Dictionary<Type, List<Type>> SubTypeMap
    {
        get => field ??= BuildSubTypeMap(GetType().Assembly);
        set;
    }

    /// <summary>
    /// Maps each base class and each interface a type adds (and, for a constructed generic one, its
    /// generic definition) to the types of the assembly directly below it.
    /// </summary>
    protected static Dictionary<Type, List<Type>> BuildSubTypeMap(System.Reflection.Assembly assembly)
    {
        var map = new Dictionary<Type, List<Type>>();
        // Names containing '<' mark compiler-generated types and are skipped. For a class B : A,
        // IX where A implements IY, B is listed under A and IX but not IY, because IY is already
        // on A. A base Foo<int> lists B under both Foo<int> and Foo<>. A null BaseType, as on
        // interfaces, is dropped by OfType.
        foreach (var t in assembly.GetTypes().Where(t => !t.Name.Contains('<')))
            foreach (var p in t.GetInterfaces().Except(t.BaseType?.GetInterfaces() ?? []).Prepend(t.BaseType).OfType<Type>())
                foreach (var key in p.IsConstructedGenericType ? [p, p.GetGenericTypeDefinition()] : new[] { p })
                    (map.TryGetValue(key, out var list) ? list : map[key] = new List<Type>()).Add(t);
        return map;
    }

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a name not in the assembly;
    /// TryGetType returns false instead.
    /// </summary>
    public Type GetType(string shortName)
        => ShortNameCache[shortName];



    public bool TryGetType(string shortName, out Type? type)
        => ShortNameCache.TryGetValue(shortName, out type);

    public IList<Type> SubTypes(Type parentType)
        => SubTypeMap.Get(parentType);

    /// <summary>
    /// Returns false when no type in this module's assembly derives directly from parentType.
    /// </summary>
    public bool TryGetSubTypes(Type parentType, out List<Type>? subtypes)
        => SubTypeMap.TryGetValue(parentType, out subtypes);
}
