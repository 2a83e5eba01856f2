/*
 * FormatWith runs string.Format on the receiver, and IsNullOrEmpty swaps a null, empty or, on
 * request, whitespace-only value for defaultValue.
 */
namespace Elvavex.Helpers
{
    public static class StringExtensions
    {
        public static string FormatWith(this string format, params object?[] args)
            => string.Format(format, args);

        public static string? IsNullOrEmpty(this string? value, string? defaultValue, bool whiteSpaceIsEmpty = false)
            => (whiteSpaceIsEmpty ? string.IsNullOrWhiteSpace(value) : string.IsNullOrEmpty(value)) ? defaultValue : value;
    }
}
