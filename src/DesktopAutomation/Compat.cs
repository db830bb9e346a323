#if NETFRAMEWORK
using System.Globalization;

namespace DesktopAutomation;

/// <summary>
/// .NET 8 members that no package supplies for net48, so the session's code compiles as written.
/// This class sits in the callers' namespace, so its Split is chosen before Polyfill's, which hands
/// TrimEntries on to a runtime that rejects it.
/// </summary>
internal static class Compat
{
    private const StringSplitOptions Trim = (StringSplitOptions)2;

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => Trim;
    }

    extension(string value)
    {
        public string[] Split(char separator, StringSplitOptions options) => value.Split(separator, int.MaxValue, options);

        /// <summary>
        /// As .NET 8: empty entries are dropped after trimming, and the last of count entries
        /// holds the rest of the string.
        /// </summary>
        public string[] Split(char separator, int count, StringSplitOptions options)
        {
            if ((options & Trim) == 0) return value.Split([separator], count, options);
            ArgumentOutOfRangeException.ThrowIfNegative(count);
            var removeEmpty = (options & StringSplitOptions.RemoveEmptyEntries) != 0;
            var parts = new List<string>();
            for (var start = 0; parts.Count < count;)
            {
                var end = parts.Count == count - 1 ? -1 : value.IndexOf(separator, start);
                var part = (end < 0 ? value[start..] : value[start..end]).Trim();
                if (!removeEmpty || part.Length > 0) parts.Add(part);
                if (end < 0) break;
                start = end + 1;
            }
            return parts.ToArray();
        }

        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            if (comparison == StringComparison.Ordinal) return value.Replace(oldValue, newValue);
            var builder = new System.Text.StringBuilder();
            var start = 0;
            for (int found; (found = value.IndexOf(oldValue, start, comparison)) >= 0; start = found + oldValue.Length)
                builder.Append(value, start, found - start).Append(newValue);
            return builder.Append(value, start, value.Length - start).ToString();
        }
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Array)
    {
        public static int MaxLength => 0x7FFFFFC7;

        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(IntPtr value)
    {
        public string ToString(string format, IFormatProvider provider) => value.ToInt64().ToString(format, provider);
    }
}
#endif
