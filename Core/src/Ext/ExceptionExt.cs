/*
 * Flattens an exception and its InnerException chain into text, one message per line, outermost
 * first; stack traces are not included.
 */
using System.Text;

namespace Core.Ext;

public static class ExceptionExt
{
    public static string FullString(this Exception ex)
    {
        var sb = new StringBuilder();
        // A null exception yields an empty string.
        while (ex is not null)
        {
            sb.AppendLine(ex.Message);
            ex = ex.InnerException;
        }

        return sb.ToString();
    }

}
