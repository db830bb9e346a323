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

        public string[] Split(char separator, int count, StringSplitOptions options)
        {
            var removeEmpty = (options & StringSplitOptions.RemoveEmptyEntries) != 0;
            if ((options & Trim) == 0) return value.Split([separator], count, options);
            var parts = value.Split([separator], removeEmpty ? int.MaxValue : count, StringSplitOptions.None).Select(part => part.Trim());
            if (!removeEmpty) return parts.ToArray();
            var kept = parts.Where(part => part.Length > 0).ToList();
            // With a count, the last entry keeps the rest of the string, as .NET 8 does.
            if (kept.Count > count && count > 0) kept[count - 1] = string.Join(separator.ToString(), kept.Skip(count - 1));
            return kept.Take(count).ToArray();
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
