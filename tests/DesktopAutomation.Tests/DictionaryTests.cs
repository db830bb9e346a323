/*
 * Exercises the glyph dictionary of ImageVisionSession: loading text dictionaries in several
 * encodings, refusing bad input while keeping the loaded glyphs, and saving and reloading the
 * binary form in order. It also covers editing, deduplicating and redrawing glyphs. Real letter
 * data is cut from pages drawn by Font.Draw, so the tests rely on that font's layout.
 */
using System.Text;

namespace DesktopAutomation.Tests;

public class DictionaryTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static ImageVisionSession SessionWith(params string[] glyphs)
    {
        var session = new ImageVisionSession();
        // The label is the text before the first '$', so "A$5,3,10$BE78" is added as A.
        foreach (var data in glyphs) session.AddGlyph(new GlyphEntry(data[..data.IndexOf('$')], data));
        return session;
    }

    /// <summary>
    /// With Font.Draw's default margin of 2, the first letter's 3 × 5 cell starts at (2, 2).
    /// </summary>
    private static string Glyph(ImageVisionSession source, char letter) =>
        source.ExtractGlyph(new Region(2, 2, 3, 5), "000000", 1, letter.ToString()).Data;

    private static string[] Glyphs(params char[] letters) =>
        letters.Select(letter =>
        {
            using var session = Bitmaps.Session(Font.Draw(letter.ToString()));
            return Glyph(session, letter);
        }).ToArray();

    [Fact]
    public void TextDictionariesLoadInEveryEncodingAndForm()
    {
        // Mixes CRLF and LF endings with trailing blank lines, and gives the second line in the
        // alternate form relabelled 甲. That line must load as A's data under the new label.
        var text = Font.A + "\r\n" + Font.ADamo.Replace("$A$", "$甲$") + "\n\n";
        var encodings = new[] { new UTF8Encoding(true), Encoding.Unicode, Encoding.BigEndianUnicode };
        foreach (var encoding in encodings)
        {
            using var session = new ImageVisionSession();
            // Each encoding's byte-order mark comes first, so the loader can tell the encodings
            // apart.
            session.LoadDictionaryBytes([.. encoding.GetPreamble(), .. encoding.GetBytes(text)]);
            Assert.Equal([new GlyphEntry("A", Font.A), new GlyphEntry("甲", "甲$5,3,10$BE78")], session.GetGlyphs());
        }
        using var legacy = new ImageVisionSession();
        var path = Path.Combine(folder, "gb.txt");
        // Code page 54936 (GB18030) carries no byte-order mark, and the file must still decode to
        // 甲.
        File.WriteAllBytes(path, CodePagesEncodingProvider.Instance.GetEncoding(54936)!.GetBytes(text));
        legacy.LoadDictionary(path);
        Assert.Equal("甲", legacy.GetGlyphs()[1].Text);
    }

    [Fact]
    public void BadDictionariesAreRefusedAndKeepTheCurrentOne()
    {
        using var session = SessionWith(Font.A);
        Assert.Equal("dictionary_invalid", Assert.Throws<AutomationException>(() => session.LoadDictionaryBytes(Encoding.UTF8.GetBytes("\n \n"))).Code);
        Assert.Equal("glyph_invalid", Assert.Throws<AutomationException>(() => session.LoadDictionaryBytes(Encoding.UTF8.GetBytes("A$5,3,9$BE78"))).Code);
        Assert.Equal("dictionary_invalid", Assert.Throws<AutomationException>(() => session.LoadDictionaryBytes([1, 0, 1, 0, 1, 0, 0, 0])).Code);
        // None of the three refused loads removes the single A glyph.
        Assert.Single(session.GetGlyphs());
    }

    [Fact]
    public void SavedDictionaryReloadsInTheSameOrder()
    {
        // The glyphs are added out of order, so the reload shows that insertion order is kept
        // rather than sorted.
        var glyphs = Glyphs('C', 'A', 'B');
        using var session = SessionWith(glyphs);
        var path = Path.Combine(folder, "font.dict");
        session.SaveDictionary(path);
        using var reloaded = new ImageVisionSession();
        reloaded.LoadDictionary(path);
        Assert.Equal(session.GetGlyphs(), reloaded.GetGlyphs());

        // Format 0 is the engine's older form: the same records with the plain count at offset 4.
        var bytes = File.ReadAllBytes(path);
        bytes[0] = 0;
        // 3 is the number of glyphs in this dictionary.
        bytes[4] = 3;
        reloaded.LoadDictionaryBytes(bytes);
        Assert.Equal(session.GetGlyphs(), reloaded.GetGlyphs());

        reloaded.ClearDictionary();
        reloaded.SaveDictionary(path);
        // An empty dictionary saves as these eight bytes alone. Loading it clears the three glyphs
        // that session held.
        Assert.Equal(new byte[] { 1, 0, 0, 0, 1, 0, 0, 0 }, File.ReadAllBytes(path));
        session.LoadDictionary(path);
        Assert.Empty(session.GetGlyphs());
    }

    [Fact]
    public void EditsKeepOrderAndRefuseBadIndices()
    {
        var glyphs = Glyphs('C', 'A', 'B', 'D');
        using var session = SessionWith(glyphs);
        Assert.True(session.SortGlyphs(descending: false));
        // SortGlyphs returns whether the order changed, so a second ascending sort reports false.
        Assert.False(session.SortGlyphs(descending: false));
        Assert.Equal("ABCD", string.Concat(session.GetGlyphs().Select(glyph => glyph.Text)));
        session.SortGlyphs(descending: true);
        Assert.Equal("DCBA", string.Concat(session.GetGlyphs().Select(glyph => glyph.Text)));

        session.RenameGlyph(0, "丁");
        // After the descending sort, index 0 holds D. Renaming it also rewrites the label at the
        // head of its data.
        Assert.Equal(new GlyphEntry("丁", "丁" + glyphs[3][1..]), session.GetGlyphs()[0]);

        Assert.Throws<ArgumentOutOfRangeException>(() => session.RemoveGlyphs([1, 4]));
        // Index 4 is past the last of four glyphs, and the refused call removes nothing.
        Assert.Equal(4, session.GetGlyphs().Count);
        session.RemoveGlyphs([1, 1, 3]);
        // From DCBA, the indices 1, 1 and 3 remove C and A once each, leaving DB. Removing index 0
        // then leaves B.
        session.RemoveGlyph(0);
        Assert.Equal("B", Assert.Single(session.GetGlyphs()).Text);
    }

    [Fact]
    public void AddDistinctGlyphsSkipsEqualShapes()
    {
        var glyphs = Glyphs('A', 'B');
        using var session = SessionWith(glyphs[0]);
        // Shapes decide, not labels: a repeats A's shape, and b repeats the B added earlier in the
        // same call, so only B counts.
        var added = session.AddDistinctGlyphs(
        [
            new GlyphEntry("a", "a" + glyphs[0][1..]),
            new GlyphEntry("B", glyphs[1]),
            new GlyphEntry("b", "b" + glyphs[1][1..]),
        ]);
        Assert.Equal(1, added);
        Assert.Equal("AB", string.Concat(session.GetGlyphs().Select(glyph => glyph.Text)));
        // A label that differs from the one at the head of the data is refused.
        Assert.Throws<ArgumentException>(() => session.AddGlyph(new GlyphEntry("X", Font.A)));
        Assert.Throws<ArgumentException>(() => session.AddGlyph(new GlyphEntry("12345678", Font.A)));
    }

    [Fact]
    public void ReplaceGlyphsAndGlyphPixels()
    {
        var glyphs = Glyphs('A', 'B', 'D');
        using var session = new ImageVisionSession();
        session.ReplaceGlyphs([new GlyphEntry("A", Font.ADamo), new GlyphEntry("B", glyphs[1]), new GlyphEntry("D", glyphs[2])]);
        // The alternate form is stored converted, identical to Font.A.
        Assert.Equal(new GlyphEntry("A", Font.A), session.GetGlyphs()[0]);

        var b = session.GetGlyphs()[1];
        var preview = session.PreviewGlyph(b);
        Assert.False(session.ReplaceGlyphPixels(1, b, preview));
        // B's middle row drawn as D's makes the shape of D, which the dictionary already holds.
        var pixels = (byte[])preview.Pixels.Clone();
        // Pixels run row by row, 3 wide, so indices 7 and 8 are row 2, columns 1 and 2. Changing
        // them turns B's "##." into D's "#.#".
        pixels[2 * 3 + 1] = 0;
        pixels[2 * 3 + 2] = 1;
        Assert.Equal("glyph_duplicate", Assert.Throws<AutomationException>(() => session.ReplaceGlyphPixels(1, b, preview with { Pixels = pixels })).Code);
        pixels[0] = 0;
        Assert.True(session.ReplaceGlyphPixels(1, b, preview with { Pixels = pixels }));
        Assert.Equal(pixels, session.PreviewGlyph(session.GetGlyphs()[1]).Pixels);
        // b no longer matches the entry stored at index 1, so this stale write is refused.
        Assert.Equal("glyph_changed", Assert.Throws<AutomationException>(() => session.ReplaceGlyphPixels(1, b, preview)).Code);
        // Fifteen zero bytes make a 3 × 5 shape with no ink.
        Assert.Equal("glyph_empty", Assert.Throws<AutomationException>(() => session.ReplaceGlyphPixels(0, session.GetGlyphs()[0], preview with { Pixels = new byte[15] })).Code);
    }
}
