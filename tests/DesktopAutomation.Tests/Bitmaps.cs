/*
 * Builds uncompressed BMP files in memory from character-grid pictures, so tests can give
 * ImageVisionSession known pixels through SetImage or write them out as template files.
 */
using System.Buffers.Binary;

namespace DesktopAutomation.Tests;

/// <summary>Draws test images as BMP bytes, row strings of one character a pixel.</summary>
internal static class Bitmaps
{
    /// <summary>'#' is black ink, '.' white; other characters map through colors.</summary>
    public static byte[] FromRows(string[] rows, int bits = 24, bool topDown = false, IReadOnlyDictionary<char, int>? colors = null)
    {
        var width = rows[0].Length;
        var height = rows.Length;
        var bytes = bits / 8;
        // Each BMP row is padded to a multiple of four bytes. A 3-pixel, 24-bit row has 9 bytes of
        // colour and a stride of 12.
        var stride = (width * bytes + 3) & ~3;
        // 54 is the 14-byte file header plus the 40-byte info header, and the pixel data follows
        // right after them.
        var data = new byte[54 + stride * height];
        data[0] = (byte)'B';
        data[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(2), data.Length);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(10), 54);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(18), width);
        // A negative height marks top-down row order. Otherwise the picture's row 0 is stored last
        // in the file.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(22), topDown ? -height : height);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(26), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(28), (ushort)bits);
        for (var y = 0; y < height; y++)
        {
            var row = 54 + (topDown ? y : height - 1 - y) * stride;
            for (var x = 0; x < width; x++)
            {
                var rgb = rows[y][x] switch
                {
                    '#' => 0x000000,
                    '.' => 0xFFFFFF,
                    var other => colors![other],
                };
                // Colours are stored blue, green, red. At 32 bits the fourth byte of each pixel
                // stays zero.
                data[row + x * bytes] = (byte)rgb;
                data[row + x * bytes + 1] = (byte)(rgb >> 8);
                data[row + x * bytes + 2] = (byte)(rgb >> 16);
            }
        }
        return data;
    }

    public static ImageVisionSession Session(string[] rows, int bits = 24, bool topDown = false, IReadOnlyDictionary<char, int>? colors = null)
    {
        var session = new ImageVisionSession();
        // The width and height passed here must agree with the ones written into the BMP header.
        session.SetImage(FromRows(rows, bits, topDown, colors), rows[0].Length, rows.Length);
        return session;
    }

    public static Region All(string[] rows) => new(0, 0, rows[0].Length, rows.Length);
}
