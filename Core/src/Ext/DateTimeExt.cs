/*
 * Formats a nullable DateTime with the 12-hour pattern "hh:mm:ss:ff", so 14:05:09.123 gives
 * "02:05:09:12", and null gives an empty string.
 */
namespace Core.Ext;

public static class DateTimeExt
{
    public static string ConvertToString(this DateTime? timestamp) => timestamp.HasValue
                ? timestamp?.ToString("hh:mm:ss:ff")
                : string.Empty;
}
