/*
 * Adds a string extension that fills a composite format string with the given arguments through
 * string.Format.
 */
namespace Disc2Device.Controls
{
    public static class Extensions
    {
        public static string FormatWith(this string s, params object[] args)
        {
            return string.Format(s, args);
        }
    }
}
