// Stands in for Metalama.Patterns.Memoization ([Memoize]; the weaver that adds the caching is not served here).
// The attribute only marks; where the code relies on the cache, the property caches by itself (field ??=).
namespace Metalama.Patterns.Memoization;

/// <summary>Marks a property or parameterless method whose result is meant to be computed once.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
public sealed class MemoizeAttribute : Attribute
{
}
