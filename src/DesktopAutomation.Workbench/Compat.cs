#if NETFRAMEWORK
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace System.Windows.Forms
{
    /// <summary>The .NET 8 DPI modes; net48 takes its DPI awareness from the application's config.</summary>
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }
}

namespace DesktopAutomation.Workbench
{
    /// <summary>
    /// .NET 8 members that no package supplies for net48, so the workbench's code compiles as
    /// written. This class sits in the callers' namespace, so its Split is chosen before Polyfill's,
    /// which hands TrimEntries on to a runtime that rejects it.
    /// </summary>
    internal static class Compat
    {
        private const StringSplitOptions Trim = (StringSplitOptions)2;
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();
        private static readonly ConditionalWeakTable<ProcessStartInfo, Encoding> InputEncodings = new();

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => Trim;
        }

        extension(string value)
        {
            public string[] Split(char separator, StringSplitOptions options)
            {
                if ((options & Trim) == 0) return value.Split([separator], options);
                var parts = value.Split([separator], StringSplitOptions.None).Select(part => part.Trim());
                return ((options & StringSplitOptions.RemoveEmptyEntries) != 0 ? parts.Where(part => part.Length > 0) : parts).ToArray();
            }

            public string Replace(string oldValue, string? newValue, StringComparison comparison)
            {
                if (comparison == StringComparison.Ordinal) return value.Replace(oldValue, newValue);
                var builder = new StringBuilder();
                var start = 0;
                for (int found; (found = value.IndexOf(oldValue, start, comparison)) >= 0; start = found + oldValue.Length)
                    builder.Append(value, start, found - start).Append(newValue);
                return builder.Append(value, start, value.Length - start).ToString();
            }
        }

        extension(Array)
        {
            public static void Fill<T>(T[] array, T value) => Array.Fill(array, value, 0, array.Length);

            public static void Fill<T>(T[] array, T value, int startIndex, int count)
            {
                if ((uint)startIndex > (uint)array.Length || (uint)count > (uint)(array.Length - startIndex)) throw new ArgumentOutOfRangeException(nameof(count));
                array.AsSpan(startIndex, count).Fill(value);
            }
        }

        extension(IntPtr value)
        {
            public static IntPtr MaxValue => IntPtr.Size == 8 ? new IntPtr(long.MaxValue) : new IntPtr(int.MaxValue);

            public string ToString(IFormatProvider provider) => value.ToInt64().ToString(provider);
        }

        extension(Rfc2898DeriveBytes)
        {
            /// <summary>
            /// PBKDF2 (RFC 8018) over the UTF-8 bytes of the password, as .NET 8 derives it; net48's
            /// Rfc2898DeriveBytes refuses salts under eight bytes, which .NET 8 takes.
            /// </summary>
            public static void Pbkdf2(ReadOnlySpan<char> password, ReadOnlySpan<byte> salt, Span<byte> destination, int iterations, HashAlgorithmName hashAlgorithm)
            {
                if (iterations <= 0) throw new ArgumentOutOfRangeException(nameof(iterations));
                var secret = Encoding.UTF8.GetBytes(password.ToArray());
                var saltBytes = salt.ToArray();
                try
                {
                    using var hmac = IncrementalHash.CreateHMAC(hashAlgorithm, secret);
                    for (int block = 1, offset = 0; offset < destination.Length; block++)
                    {
                        hmac.AppendData(saltBytes);
                        hmac.AppendData([(byte)(block >> 24), (byte)(block >> 16), (byte)(block >> 8), (byte)block]);
                        var round = hmac.GetHashAndReset();
                        var sum = (byte[])round.Clone();
                        for (var iteration = 1; iteration < iterations; iteration++)
                        {
                            hmac.AppendData(round);
                            round = hmac.GetHashAndReset();
                            for (var index = 0; index < sum.Length; index++) sum[index] ^= round[index];
                        }
                        var count = Math.Min(sum.Length, destination.Length - offset);
                        sum.AsSpan(0, count).CopyTo(destination[offset..]);
                        offset += count;
                        CryptographicOperations.ZeroMemory(sum);
                    }
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(secret);
                }
            }
        }

        extension(IncrementalHash hash)
        {
            public void AppendData(ReadOnlySpan<byte> data) => hash.AppendData(data.ToArray());
        }

        extension(Application)
        {
            /// <summary>net48 reads DPI awareness from the application's config, so nothing is set here.</summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }

        extension(TextBox box)
        {
            /// <summary>Kept for callers; a net48 TextBox draws no placeholder.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : string.Empty;
                set { Placeholders.Remove(box); Placeholders.Add(box, value); }
            }
        }

        extension(ProcessStartInfo information)
        {
            /// <summary>Kept for callers; net48's Process writes standard input in Console.InputEncoding.</summary>
            public Encoding? StandardInputEncoding
            {
                get => InputEncodings.TryGetValue(information, out var encoding) ? encoding : null;
                set { InputEncodings.Remove(information); if (value is not null) InputEncodings.Add(information, value); }
            }
        }
    }
}
#endif
