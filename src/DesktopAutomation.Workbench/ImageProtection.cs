/*
 * Encrypts one image file with AES-GCM under a PBKDF2-SHA256 key derived from a password, and
 * decrypts it back. The output is a 42-byte header (8-byte magic, version, image type,
 * little-endian length, 16-byte salt, 12-byte nonce) followed by ciphertext and a 16-byte tag. The
 * whole header is passed as associated data, so changing any header byte makes decryption fail.
 * Both directions check paths first, sniff the image type from content, and write through a
 * temporary file moved onto a path that must not yet exist.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DesktopAutomation.Workbench;

internal static class ImageProtection
{
    private static ReadOnlySpan<byte> Magic => "WBIMGPK\0"u8;
    private const byte Version = 1;
    /// <summary>
    /// Header layout: magic 0-7, version 8, type 9, length 10-13, salt 14-29, nonce 30-41.
    /// </summary>
    private const int SaltOffset = 14;
    private const int SaltSize = 16;
    private const int NonceOffset = 30;
    private const int NonceSize = 12;
    private const int HeaderSize = 42;
    private const int TagSize = 16;
    private const int SizeLimit = 32 * 1024 * 1024;
    private const int Iterations = 600_000;

    private enum PictureType : byte { Png = 1, Bmp = 2, Jpeg = 3, Gif = 4, Tiff = 5 }

    internal static void Encrypt(string inputPath, string outputPath, string password)
    {
        VerifyPaths(inputPath, outputPath, password);
        using var source = File.OpenRead(inputPath);
        // Empty inputs and inputs over 32 MiB are rejected before the buffer is allocated.
        if (source.Length is <= 0 or > SizeLimit)
            throw new InvalidDataException("请选择非空且不超过 32 MiB 的单张图片。");
        var image = new byte[(int)source.Length];
        // Key and plaintext buffers are zeroed in finally, even when a later step throws.
        var key = new byte[32];
        try
        {
            source.ReadExactly(image);
            // Unrecognised content throws here, before any output is written.
            var kind = DetectPictureType(image);
            var output = new byte[HeaderSize + image.Length + TagSize];
            var header = output.AsSpan(0, HeaderSize);
            Magic.CopyTo(header);
            header[8] = Version;
            header[9] = (byte)kind;
            BinaryPrimitives.WriteInt32LittleEndian(header[10..], image.Length);
            RandomNumberGenerator.Fill(header.Slice(SaltOffset, SaltSize));
            RandomNumberGenerator.Fill(header.Slice(NonceOffset, NonceSize));
            // The header is complete before this, so the salt used and the associated data match
            // what gets written.
            DeriveKey(password, header, key);
            using var gcm = new AesGcm(key, TagSize);
            gcm.Encrypt(header.Slice(NonceOffset, NonceSize), image,
                output.AsSpan(HeaderSize, image.Length), output.AsSpan(HeaderSize + image.Length, TagSize), header);
            WriteNewFile(outputPath, output);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(image);
        }
    }

    internal static void Decrypt(string inputPath, string outputPath, string password)
    {
        VerifyPaths(inputPath, outputPath, password);
        using var source = File.OpenRead(inputPath);
        var header = ReadHeader(source, out var length, out var kind);
        // ReadHeader has checked that the file is exactly header plus length plus tag, so this
        // read fills the buffer and ends at end of file.
        var input = new byte[length + TagSize];
        source.ReadExactly(input);
        var plain = new byte[length];
        var key = new byte[32];
        try
        {
            DeriveKey(password, header, key);
            using var gcm = new AesGcm(key, TagSize);
            // A wrong password or any changed byte fails the tag check and surfaces as
            // InvalidDataException below.
            gcm.Decrypt(header.AsSpan(NonceOffset, NonceSize), input.AsSpan(0, length), input.AsSpan(length), plain, header);
            // The recorded type must also match the type sniffed from the decrypted bytes.
            if (DetectPictureType(plain) != kind)
                throw new InvalidDataException("加密文件标注的原图格式与内容不一致。");
            WriteNewFile(outputPath, plain);
        }
        catch (AuthenticationTagMismatchException exception)
        {
            throw new InvalidDataException("口令错误，或加密文件已损坏。", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    internal static string GetSuggestedExtension(string inputPath)
    {
        using var source = File.OpenRead(inputPath);
        ReadHeader(source, out _, out var kind);
        return kind switch { PictureType.Png => ".png", PictureType.Bmp => ".bmp", PictureType.Jpeg => ".jpg", PictureType.Gif => ".gif", PictureType.Tiff => ".tif", _ => throw new InvalidDataException("未知的原图格式。") };
    }

    private static byte[] ReadHeader(Stream input, out int length, out PictureType kind)
    {
        // Bounds mirror Encrypt: at least one image byte, at most 32 MiB plus header and tag.
        if (input.Length is < HeaderSize + TagSize + 1 or > SizeLimit + HeaderSize + TagSize)
            throw new InvalidDataException("工作台加密图的文件长度无效。");
        var header = new byte[HeaderSize];
        input.ReadExactly(header);
        if (!header.AsSpan(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException("请选择工作台生成的 .wimg 加密图。");
        if (header[8] != Version)
            throw new InvalidDataException($"未支持的工作台加密图版本（{header[8]}）。");
        kind = (PictureType)header[9];
        if (!Enum.IsDefined(kind))
            throw new InvalidDataException("加密图中记录的图片格式无效。");
        length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(10));
        // The stored length must account for the file size exactly, with no trailing bytes.
        if (length is <= 0 or > SizeLimit || input.Length != HeaderSize + length + TagSize)
            throw new InvalidDataException("工作台加密图的内容长度无效。");
        return header;
    }

    private static void DeriveKey(string password, ReadOnlySpan<byte> header, Span<byte> key)
        => Rfc2898DeriveBytes.Pbkdf2(password.AsSpan(), header.Slice(SaltOffset, SaltSize), key, Iterations, HashAlgorithmName.SHA256);

    /// <summary>
    /// Beyond each signature a few structural fields are checked: PNG needs a 13-byte IHDR with
    /// non-zero size, BMP a pixel offset past both headers and inside the data, GIF a non-zero
    /// size, TIFF a first directory offset inside the data.
    /// </summary>
    private static PictureType DetectPictureType(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 33
            && data[0] == 0x89
            && data[1..8].SequenceEqual("PNG\r\n\u001A\n"u8)
            && BinaryPrimitives.ReadUInt32BigEndian(data[8..]) == 13
            && data.Slice(12, 4).SequenceEqual("IHDR"u8)
            && BinaryPrimitives.ReadUInt32BigEndian(data[16..]) > 0
            && BinaryPrimitives.ReadUInt32BigEndian(data[20..]) > 0)
            return PictureType.Png;
        if (data.Length >= 26
            && data.StartsWith("BM"u8)
            && BinaryPrimitives.ReadUInt32LittleEndian(data[10..]) is var offset
            && BinaryPrimitives.ReadUInt32LittleEndian(data[14..]) is var dibSize
            && dibSize >= 12
            && 14UL + dibSize <= offset
            && offset < (uint)data.Length)
            return PictureType.Bmp;
        if (data.Length >= 8 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
        {
            // JPEG: skip 0xFF fill bytes after the start marker, then require a marker byte in
            // C0-FE whose segment length is at least 2 and fits the data.
            var markerIndex = 3;
            for (; markerIndex < data.Length - 3 && data[markerIndex] == 0xFF; markerIndex++);
            var marker = data[markerIndex];
            int length = BinaryPrimitives.ReadUInt16BigEndian(data[(markerIndex + 1)..]);
            if (marker is >= 0xC0 and <= 0xFE && length >= 2 && length <= data.Length - markerIndex - 1)
                return PictureType.Jpeg;
        }
        if (data.Length >= 13
            && (data.StartsWith("GIF87a"u8) || data.StartsWith("GIF89a"u8))
            && BinaryPrimitives.ReadUInt16LittleEndian(data[6..]) > 0
            && BinaryPrimitives.ReadUInt16LittleEndian(data[8..]) > 0)
            return PictureType.Gif;
        if (data.Length >= 10
            && (data.StartsWith("II*\0"u8) || data.StartsWith("MM\0*"u8))
            && (data[0] == (byte)'I'
                ? BinaryPrimitives.ReadUInt32LittleEndian(data[4..])
                : BinaryPrimitives.ReadUInt32BigEndian(data[4..])) is var ifd
            && ifd >= 8 && ifd <= (uint)data.Length - 2)
            return PictureType.Tiff;
        throw new InvalidDataException("无法识别图片文件头。支持 PNG、BMP、JPEG、GIF 和 TIFF。");
    }

    private static void VerifyPaths(string inputPath, string outputPath, string password)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("请输入口令。");
        if (string.IsNullOrWhiteSpace(inputPath) || string.IsNullOrWhiteSpace(outputPath))
            throw new ArgumentException("请先选择输入和输出文件。");
        // Paths are compared in full form and case-insensitively.
        if (string.Equals(Path.GetFullPath(inputPath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
            throw new IOException("输入和输出不能是同一个文件。");
        // Existing files are never overwritten.
        if (File.Exists(outputPath) || Directory.Exists(outputPath))
            throw new IOException("输出路径已存在，请为输出选择一个新的文件名。");
    }

    private static void WriteNewFile(string path, ReadOnlySpan<byte> data)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath) ?? throw new IOException("输出目录无效。");
        // A random name in the output's own directory keeps the final Move on the same volume.
        var tempPath = Path.Combine(directory, $".{Guid.NewGuid():N}.tmp");
        bool tempExists = false;
        try
        {
            // CreateNew fails rather than reuse an existing temp name; Flush(true) pushes the
            // bytes to disk before the move.
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                tempExists = true;
                stream.Write(data);
                stream.Flush(true);
            }
            // Move without overwrite throws if the target appeared meanwhile, and the temporary
            // file is then deleted in finally.
            File.Move(tempPath, fullPath);
            tempExists = false;
        }
        finally
        {
            if (tempExists)
                File.Delete(tempPath);
        }
    }
}
