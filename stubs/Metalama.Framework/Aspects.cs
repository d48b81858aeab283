// Stands in for Metalama.Framework (aspect framework; its compile-time weaving engine is not served here).
// Only the attribute the code places is given; it marks a type and does nothing at run time.
namespace Metalama.Framework.Aspects;

/// <summary>Marks an aspect as inherited by derived types. Without the weaver it only marks.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public sealed class InheritableAttribute : Attribute
{
}
