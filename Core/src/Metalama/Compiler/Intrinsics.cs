/*
 * Declares three methods that look up a runtime method, field or type handle from a documentation
 * ID. As compiled here, each one only throws InvalidOperationException, whose message says the
 * calling code has to be compiled by the Metalama compiler.
 */
using System;

namespace Metalama.Compiler;

/// <summary>
/// Some Metalama-specific intrinsic helper methods.
/// </summary>
internal static class Intrinsics
{
    public static unsafe RuntimeMethodHandle GetRuntimeMethodHandle(string documentationId)
        => throw new InvalidOperationException("Code calling this method has to be compiled by the Metalama compiler.");

    public static unsafe RuntimeFieldHandle GetRuntimeFieldHandle(string documentationId)
        => throw new InvalidOperationException("Code calling this method has to be compiled by the Metalama compiler.");

    public static unsafe RuntimeTypeHandle GetRuntimeTypeHandle(string documentationId)
        => throw new InvalidOperationException("Code calling this method has to be compiled by the Metalama compiler.");
}
