/*
 * Formats a stack frame as a single readable "at Type.Method in file:line:column" line.
 */
using System.Diagnostics;
using System.IO;

namespace Core.Ext
{
    public static class StackFrameExt
    {
        public static string ToPrettyString(this StackFrame frame)
        {
            if (frame == null)
                return string.Empty;

            var method = frame.GetMethod();
            // Only the bare file name is kept; without debug symbols the line and column are 0.
            var fileName = Path.GetFileName(frame.GetFileName()) ?? "unknown";
            int line = frame.GetFileLineNumber();
            int column = frame.GetFileColumnNumber();

            return $"   at {method?.DeclaringType?.FullName}.{method?.Name} " +
                   $"in {fileName}:{line}:{column}";
        }
    }
}
