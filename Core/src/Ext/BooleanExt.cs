/*
 * Guard helpers that throw when a bool is false. They throw InvalidOperationException with a
 * message, or a supplied exception; a null supplied exception falls back to
 * InvalidOperationException.
 */
namespace Core.Ext;

public static class BooleanExt
{
    public static void ThrowIfFalse(this bool condition, string message = "Condition was false.")
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    public static void ThrowIfFalse(this bool condition, Exception exceptionToThrow)
    {
        if (!condition)
            throw exceptionToThrow ?? new InvalidOperationException("Condition was false.");
    }
}
