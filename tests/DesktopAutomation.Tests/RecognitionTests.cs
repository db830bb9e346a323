/*
 * Recognises the drawn lines ABC and DAB on a 17 × 16 page, using a dictionary cut from the same
 * page. It covers OCR, text search, word grouping and the refusals. Each test gets a fresh
 * session, and the constructor loads glyphs A, B, C and D into it.
 */
namespace DesktopAutomation.Tests;

public class RecognitionTests : IDisposable
{
    // Letter i of line j stands at (2 + 5i, 2 + 7j).
    private static readonly string[] Page = Font.Draw("ABC\nDAB");
    private static readonly Region All = Bitmaps.All(Page);
    private static readonly RecognitionOptions Options = new(Exact: false, RowGap: 1, ColumnGap: 1, WordGap: null, LineHeight: 0);
    private readonly ImageVisionSession session = Bitmaps.Session(Page);

    public RecognitionTests()
    {
        // Extracted as a user does: one line batch-labelled, one letter alone.
        session.ReplaceGlyphs([.. session.ExtractGlyphs(new Region(0, 0, Page[0].Length, 9), "000000", 1, "ABC"), session.ExtractGlyph(new Region(2, 9, 3, 5), "000000", 1, "D")]);
    }

    public void Dispose() => session.Dispose();

    [Fact]
    public void LettersExtractedSavedAndReloadedAreRecognised()
    {
        var path = Path.GetTempFileName();
        try
        {
            session.SaveDictionary(path);
            using var reader = Bitmaps.Session(Page);
            reader.LoadDictionary(path);
            Assert.Equal("ABCDAB", reader.Ocr(All, "000000", 1));
            Assert.Equal("ABCDAB", reader.Ocr(All, "000000", 0.9));
            // x matches nothing, so C, alternative 1, is found at x 12.
            Assert.Equal(new Match(12, 2, 1), reader.FindText(All, "000000", 0.9, "x|C"));
            Assert.Equal(new Match(2, 9, 1), reader.FindText(All, "000000", 1, "CA|DA"));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void FindAllTextListsEveryAlternativeInDirectionOrder()
    {
        // Every hit of every alternative is listed with its index. Top-left order sorts by row,
        // then column, and BottomRight reverses it.
        Assert.Equal([new Match(2, 2, 0), new Match(2, 9, 1), new Match(7, 9, 0)], session.FindAllText(All, "000000", 1, "AB|D"));
        Assert.Equal([new Match(7, 9, 0), new Match(2, 9, 1), new Match(2, 2, 0)], session.FindAllText(All, "000000", 1, "AB|D", SearchDirection.BottomRight));
        Assert.Equal([new Match(2, 2, 0), new Match(7, 9, 0)], session.FindAllText(All, "0.0.0", 1, "AB"));
        Assert.Empty(session.FindAllText(All, "000000", 1, "CA"));
        // An empty alternative between the bars is refused.
        Assert.Throws<ArgumentException>(() => session.FindAllText(All, "000000", 1, "AB||D"));
    }

    [Fact]
    public void OptionsRecognisePerLineAndJoinLinesWithTheSeparator()
    {
        // The text after the comma is placed between the separately recognised lines.
        Assert.Equal("ABC|DAB", session.Ocr(All, "000000,|", 1, Options));
        Assert.Equal("ABC|DAB", session.Ocr(All, "0.0.0-0.0.10,|", 0.9, Options with { Exact = true }));
        // BC at (7, 2) wins over DA at (2, 9) even though DA is listed first. The earliest hit in
        // direction order counts, not the earliest alternative.
        Assert.Equal(new Match(7, 2, 1), session.FindText(All, "000000", 1, "DA|BC", Options with { Exact = true }));
        Assert.Equal(new Match(12, 2, 1), session.FindText(All, "b@ffffff", 0.9, "DA|C", Options));
        // With these options, C and D lie on different lines, so no match spans them.
        Assert.Null(session.FindText(All, "000000", 1, "CD", Options));
    }

    [Fact]
    public void WordGroupsFollowTheGaps()
    {
        var letters = session.GetWordGroups(All, "000000", 1, false, 1, 1);
        Assert.Equal(6, letters.Count);
        // Without recognition, each letter is its own group with empty text. Index 4 is the A of
        // the second line.
        Assert.Equal(new WordGroup(new Region(7, 9, 3, 5), ""), letters[4]);
        var lines = session.GetWordGroups(All, "000000", 1, true, 1, 2);
        // 13 is three letters of width 3 plus two gaps of 2.
        Assert.Equal([new WordGroup(new Region(2, 2, 13, 5), "ABC"), new WordGroup(new Region(2, 9, 13, 5), "DAB")], lines);
        var words = session.GetWordGroups(All, "#0", 1, true, Options with { WordGap = 2 });
        Assert.Equal(lines, words);
        Assert.Equal(2, session.GetWordGroups(All, "000000", 1, false, Options with { RowGap = 2, ColumnGap = 2, LineHeight = 5 }).Count);
    }

    [Fact]
    public void RecognitionRefusesWhatItCannotDo()
    {
        using var blank = new ImageVisionSession();
        Assert.Equal("image_missing", Assert.Throws<AutomationException>(() => blank.Ocr(All, "000000", 1)).Code);
        blank.SetImage(Bitmaps.FromRows(Page), Page[0].Length, Page.Length);
        // A missing image is reported before an empty dictionary.
        Assert.Equal("dictionary_empty", Assert.Throws<AutomationException>(() => blank.Ocr(All, "000000", 1)).Code);
        Assert.Equal("dictionary_empty", Assert.Throws<AutomationException>(() => blank.GetWordGroups(All, "000000", 1, true, Options)).Code);
        Assert.Throws<ArgumentException>(() => session.Ocr(All, "black", 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => session.Ocr(All, "000000", 0));
        // The area is one pixel wider than the image.
        Assert.Throws<ArgumentOutOfRangeException>(() => session.Ocr(All with { Width = All.Width + 1 }, "000000", 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => session.Ocr(All, "000000", 1, Options with { WordGap = 256 }));
    }
}
