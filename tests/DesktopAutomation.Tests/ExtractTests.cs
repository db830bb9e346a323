/*
 * Checks glyph extraction and binary previews on a page of red A and B with a grey dot outside the
 * letters. It shows that each colour notation picks the same ink, and that extraction refuses
 * counts, colours and labels it cannot use.
 */
namespace DesktopAutomation.Tests;

public class ExtractTests
{
    // Red letters A B on white; a grey dot ('g', #404040) at (1, 1).
    private static readonly Dictionary<char, int> Palette = new() { ['r'] = 0xFF0000, ['g'] = 0x404040 };
    /// <summary>
    /// Font.Draw("AB") gives 12 × 9 rows, and the ink becomes red.
    /// </summary>
    private static readonly string[] Page = [.. Font.Draw("AB").Select(row => row.Replace('#', 'r'))];
    /// <summary>
    /// Columns 2 to 9 of rows 2 to 6 hold A at x 2–4 and B at x 7–9.
    /// </summary>
    private static readonly Region Letters = new(2, 2, 8, 5);

    /// <summary>
    /// Puts the grey dot at (1, 1), which is inside the 3 × 3 preview area but outside Letters.
    /// </summary>
    static ExtractTests() => Page[1] = ".g" + Page[1][2..];

    private static ImageVisionSession Open() => Bitmaps.Session(Page, colors: Palette);

    [Theory]
    [InlineData("ff0000")]
    [InlineData("0.100.100-5.10.10")]
    [InlineData("#85-5")]
    [InlineData("b@ffffff")]
    public void EveryColourFormExtractsTheSameGlyphs(string color)
    {
        using var session = Open();
        // A width of 3 narrows the area to A alone.
        Assert.Equal(Font.A, session.ExtractRecognitionGlyph(Letters with { Width = 3 }, color, 1, "A").Data);
        var batch = session.ExtractRecognitionGlyphs(Letters, color, 1, "AB");
        Assert.Equal(batch, session.ExtractRecognitionGlyphs(Letters, color, 1, "AB", new RecognitionOptions(false, 0, 1, null, 0)));
        Assert.Equal([Font.A, "B$5,3,10$BF2A"], batch.Select(glyph => glyph.Data));
    }

    [Fact]
    public void ExtractionRefusesWhatItCannotLabel()
    {
        using var session = Open();
        // Two letters with one label, or three labels for the two shapes, do not pair up.
        Assert.Equal("glyph_count_mismatch", Assert.Throws<AutomationException>(() => session.ExtractGlyphs(Letters, "ff0000", 1, "A")).Code);
        Assert.Equal("glyph_count_mismatch", Assert.Throws<AutomationException>(() => session.ExtractRecognitionGlyphs(Letters, "0.100.100", 1, "ABC", new RecognitionOptions(false, 0, 2, null, 0))).Code);
        Assert.Equal("glyph_not_found", Assert.Throws<AutomationException>(() => session.ExtractGlyph(Letters, "00ff00", 1, "A")).Code);
        // Malformed labels and colour strings raise ArgumentException rather than an
        // AutomationException code.
        Assert.Throws<ArgumentException>(() => session.ExtractGlyphs(Letters, "ff0000", 1, "A B"));
        Assert.Throws<ArgumentException>(() => session.ExtractRecognitionGlyph(Letters, "400.0.0", 1, "A"));
        Assert.Throws<ArgumentException>(() => session.ExtractRecognitionGlyph(Letters, "#40|1.1.1", 1, "A"));
    }

    [Fact]
    public void PreviewsMarkTheMatchingPixels()
    {
        using var session = Open();
        var dot = new Region(0, 0, 3, 3);
        byte[] onlyDot = [0, 0, 0, 0, 1, 0, 0, 0, 0];
        Assert.Equal(onlyDot, session.GetBinaryPreview(dot, "404040", 1).Pixels);
        // 0x3a plus a delta of 0x06 reaches 0x40, so the grey matches. The exact 3a3a3a on the
        // next line does not match, but a similarity of 0.97 lets it.
        Assert.Equal(onlyDot, session.GetBinaryPreview(dot, "3a3a3a-060606", 1).Pixels);
        Assert.Equal(new byte[9], session.GetBinaryPreview(dot, "3a3a3a", 1).Pixels);
        Assert.Equal(onlyDot, session.GetBinaryPreview(dot, "3a3a3a", 0.97).Pixels);
        Assert.Equal(onlyDot, session.GetRecognitionPreview(dot, "#64-0 | #200", 1).Pixels);
        Assert.Equal(onlyDot, session.GetRecognitionPreview(dot, "b@ffffff", 1).Pixels);
        Assert.Equal(onlyDot.Select(pixel => (byte)(1 - pixel)), session.GetRecognitionPreview(dot, "b@#64, ignored", 1).Pixels);
        var glyph = session.PreviewGlyph(new GlyphEntry("A", Font.ADamo));
        Assert.Equal((3, 5), (glyph.Width, glyph.Height));
        // These are A's rows .#., #.#, ###, #.#, #.# read one after another.
        Assert.Equal("010101111101101", string.Concat(glyph.Pixels));
        // Truncated data is reported as glyph_invalid.
        Assert.Equal("glyph_invalid", Assert.Throws<AutomationException>(() => session.PreviewGlyph(new GlyphEntry("A", "A$5,3,10$BE"))).Code);
    }
}
