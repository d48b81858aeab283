// Stands in for Core's own Metalama aspects (Core/src/Generator/*.cs, left out of the build: they run only
// inside the Metalama compiler). Callers only place these attributes; without the weaver they mark and do nothing.
namespace Core.Generator;

/// <summary>Stand-in for the aspect that fills the global short-name cache at compile time.</summary>
public class BuildShortNameMeta : Attribute { }

/// <summary>Stand-in for the aspect that writes the inheritance map as comments at compile time.</summary>
public class BuildInheritanceMeta : Attribute { }

/// <summary>Stand-in for the property-bag aspect (its templates only proceed).</summary>
public class PropertyBagAttribute : Attribute { }

/// <summary>Tells the property-bag aspect to skip a member.</summary>
public class PropertyIgnoreAttribute : Attribute { }
