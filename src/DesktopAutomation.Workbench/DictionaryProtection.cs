/*
 * Stores glyph entries as one password-encrypted file and reads them back. Encrypt joins each
 * entry's Data as strict UTF-8 followed by a newline, then builds a 41-byte header of magic,
 * version 1, payload length and random salt. PasswordEnvelope seals the payload into the body,
 * followed by a 16-byte tag. Decrypt checks the header and the exact file size before unsealing,
 * then splits the plaintext back into entries; both methods wipe the plaintext buffer when done.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace DesktopAutomation.Workbench;

static class DictionaryProtection
{
    const int MaxPayload = 32 * 1024 * 1024;
    /// <summary>
    /// Header layout: bytes 0-7 magic, byte 8 version, bytes 9-12 little-endian payload length,
    /// bytes 13-40 the 28-byte random salt.
    /// </summary>
    const int SaltOffset = 13;
    const int HeaderSize = 41;
    const int TagSize = 16;
    /// <summary>
    /// Throws on invalid input instead of substituting characters, so unpaired surrogates or bad
    /// bytes fail rather than silently change the data.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);
    static System.ReadOnlySpan<byte> Magic => "WBDICTP\0"u8;

    internal static byte[] Encrypt(IReadOnlyList<GlyphEntry> entries, string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);
        // Adds one byte per entry for the newline, e.g. entries of 5 and 3 UTF-8 bytes need 10;
        // the sum is a long so the cap check cannot overflow.
        long size = entries.Sum(entry => 1L + StrictUtf8.GetByteCount(entry.Data));
        if (size > MaxPayload)
            throw new InvalidDataException("加密字库最大支持 32 MiB 点阵数据。");

        byte[] payload = new byte[(int)size];
        try
        {
            int offset = 0;
            foreach (var entry in entries)
            {
                offset += StrictUtf8.GetBytes(entry.Data, payload.AsSpan(offset));
                payload[offset++] = (byte)'\n';
            }

            // File = header + ciphertext the same length as the payload + 16-byte tag, e.g. a
            // 10-byte payload gives 41 + 10 + 16 = 67 bytes.
            byte[] file = new byte[HeaderSize + payload.Length + TagSize];
            Span<byte> header = file.AsSpan(0, HeaderSize);
            Magic.CopyTo(header);
            header[8] = 1;
            BinaryPrimitives.WriteInt32LittleEndian(header.Slice(9, 4), payload.Length);
            RandomNumberGenerator.Fill(header[SaltOffset..]);
            // Seal gets the whole header and the salt offset; the ciphertext goes right after the
            // header and the tag at the very end.
            PasswordEnvelope.Seal(password, header, SaltOffset, payload, file.AsSpan(HeaderSize, payload.Length),
                file.AsSpan(HeaderSize + payload.Length));
            return file;
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    internal static GlyphEntry[] Decrypt(string path, string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);
        using var input = File.OpenRead(path);
        // The smallest accepted file is 57 bytes (empty payload); the exact-length check below
        // then ties the size to the stored length.
        if (input.Length is < HeaderSize + TagSize or > HeaderSize + MaxPayload + TagSize)
            throw new InvalidDataException("加密字库大小无效。");
        Span<byte> header = stackalloc byte[HeaderSize];
        input.ReadExactly(header);
        if (!header[..Magic.Length].SequenceEqual(Magic))
            throw new InvalidDataException("请选择本工作台保存的 .wdict 加密字库。");
        if (header[8] != 1)
            throw new InvalidDataException("当前工作台无法读取此加密字库版本。");
        int plaintextLength = BinaryPrimitives.ReadInt32LittleEndian(header.Slice(9, 4));
        if (plaintextLength is < 0 or > MaxPayload || input.Length != HeaderSize + plaintextLength + TagSize)
            throw new InvalidDataException("加密字库内容长度无效。");

        byte[] file = new byte[plaintextLength + TagSize];
        input.ReadExactly(file);
        byte[] payload = new byte[plaintextLength];
        try
        {
            // Unseal gets the same header and salt offset that Seal used and writes the plaintext
            // into payload.
            PasswordEnvelope.Unseal(password, header, SaltOffset, file.AsSpan(0, plaintextLength),
                file.AsSpan(plaintextLength), payload);
            return ReadEntries(payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Each record must be non-empty and end in a newline; a missing final newline (IndexOf returns
    /// -1), an empty line or going past 32,767 records is rejected.
    /// </summary>
    static GlyphEntry[] ReadEntries(ReadOnlySpan<byte> payload)
    {
        var entries = new List<GlyphEntry>();
        while (!payload.IsEmpty)
        {
            int end = payload.IndexOf((byte)'\n');
            if (end <= 0 || entries.Count >= short.MaxValue)
                throw new InvalidDataException("加密字库中的点阵记录无效。");
            string value = StrictUtf8.GetString(payload[..end]);
            // The label is the text before the first '$' and the entry keeps the whole line, e.g.
            // "ab$xyz" yields label "ab" and data "ab$xyz"; a line that starts with '$' or has
            // none is rejected.
            int separator = value.IndexOf('$');
            if (separator <= 0)
                throw new InvalidDataException("加密字库中的点阵缺少文字标签。");
            entries.Add(new(value[..separator], value));
            payload = payload[(end + 1)..];
        }
        return [.. entries];
    }
}
