/*
 * Checks the cryptography behind the workbench's sealed files. It first tests the raw
 * PBKDF2-SHA256 and AES-GCM primitives against fixed expected bytes, then round trips through
 * ImageProtection and DictionaryProtection. xUnit builds a new instance per test, so each test
 * writes into its own temporary folder, which Dispose deletes recursively.
 */
using System.Security.Cryptography;
using System.Text;
using DesktopAutomation.Workbench;
using Polyfills;

namespace DesktopAutomation.Tests.Workbench;

public class ProtectionTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void KeyDerivationAndSealingMatchTheStandard()
    {
        var key = new byte[32];
        // Derives 32 bytes with 4096 iterations of HMAC-SHA256. The expected hex pins the exact
        // key, so any change of iteration count, hash or salt bytes fails here.
        Rfc2898DeriveBytes.Pbkdf2("password".AsSpan(), "salt"u8, key, 4096, HashAlgorithmName.SHA256);
        Assert.Equal("C5E478D59288C841AA530DB6845C4C8D962893A001CE4E11A4963873AA98134A", Convert.ToHexString(key));

        // The nonce 0..11 and the key 0..31 are fixed so the ciphertext is deterministic. AES-GCM
        // output is as long as the 10-byte plaintext, plus a separate 16-byte tag.
        var nonce = Enumerable.Range(0, 12).Select(value => (byte)value).ToArray();
        var ciphertext = new byte[10];
        var tag = new byte[16];
        using var gcm = new AesGcm(Enumerable.Range(0, 32).Select(value => (byte)value).ToArray(), 16);
        gcm.Encrypt(nonce, "plain text"u8, ciphertext, tag, "header"u8);
        // The expected value is the 10 ciphertext bytes followed by the 16 tag bytes: 26 bytes, or
        // 52 hex digits.
        Assert.Equal("376EB772ABC5B67EF535A7933CAF1C87A7F658602A10A8615B45", Convert.ToHexString([.. ciphertext, .. tag]));
        // Flipping a single tag bit must make Decrypt reject the message rather than return
        // altered plaintext.
        tag[0] ^= 1;
        Assert.Throws<AuthenticationTagMismatchException>(() => gcm.Decrypt(nonce, ciphertext, tag, new byte[10], "header"u8));
    }

    [Fact]
    public void ImagesRoundTripAndRefuseWhatTheyCannotOpen()
    {
        var source = Path.Combine(folder, "a.bmp");
        File.WriteAllBytes(source, Bitmaps.FromRows(["#.", ".#"]));
        var sealedPath = Path.Combine(folder, "a.wimg");
        ImageProtection.Encrypt(source, sealedPath, "口令");
        // The sealed file ends in .wimg but still reports .bmp, so the source extension travels
        // inside the sealed data.
        Assert.Equal(".bmp", ImageProtection.GetSuggestedExtension(sealedPath));
        var opened = Path.Combine(folder, "a.解密.bmp");
        // A wrong passphrase surfaces as InvalidDataException, and the next assert requires that
        // no partial output file is left behind.
        Assert.IsType<InvalidDataException>(Record.Exception(() => ImageProtection.Decrypt(sealedPath, opened, "wrong")));
        Assert.False(File.Exists(opened));
        ImageProtection.Decrypt(sealedPath, opened, "口令");
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(opened));
        // Encrypting onto an existing sealed file throws an IOException subtype instead of
        // overwriting it.
        Assert.ThrowsAny<IOException>(() => ImageProtection.Encrypt(source, sealedPath, "口令"));
        File.WriteAllText(source, "not a picture");
        // Input that is not an image must be refused, though the test accepts any exception type.
        Assert.ThrowsAny<Exception>(() => ImageProtection.Encrypt(source, Path.Combine(folder, "b.wimg"), "口令"));
    }

    [Fact]
    public void DictionariesRoundTripEncrypted()
    {
        GlyphEntry[] glyphs = [new("A", Font.A), new("甲", "甲$5,3,10$BE78")];
        var path = Path.Combine(folder, "font.wdict");
        File.WriteAllBytes(path, DictionaryProtection.Encrypt(glyphs, "口令"));
        Assert.Equal(glyphs, DictionaryProtection.Decrypt(path, "口令"));
        // A wrong passphrase gives InvalidDataException with this exact user-facing message.
        Assert.Equal("口令错误，或加密文件已损坏。", Assert.Throws<InvalidDataException>(() => DictionaryProtection.Decrypt(path, "wrong")).Message);
        // An empty glyph list seals and opens to an empty result, not an error.
        File.WriteAllBytes(path, DictionaryProtection.Encrypt([], "口令"));
        Assert.Empty(DictionaryProtection.Decrypt(path, "口令"));
    }
}
