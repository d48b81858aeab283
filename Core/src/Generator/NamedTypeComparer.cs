using Metalama.Framework.Code;
using Metalama.Framework.Serialization;
using Metalama.Framework.Services;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Core.Generator;

/// <summary>
/// An <see cref="IEqualityComparer{T}"/> for the <see cref="INamedType"/> interface.
/// </summary>
public sealed class NamedTypeComparer : IEqualityComparer<INamedType>
{
    /// <summary>
    /// A singleton instance of the <see cref="NamedTypeComparer"/> class.
    /// </summary>
    public static readonly NamedTypeComparer Instance = new();

    /// <summary>
    /// Both members throw at run time; the comparer is usable only in compile-time code.
    /// </summary>
    public bool Equals(INamedType? x, INamedType? y)
        => throw new System.NotSupportedException( "Compile-time-only code cannot be called at run-time." );

    public int GetHashCode(INamedType? obj)
		=> throw new System.NotSupportedException( "Compile-time-only code cannot be called at run-time." );
	}
