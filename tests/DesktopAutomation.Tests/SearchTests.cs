/*
 * Searches an 8 × 6 page of red, green and blue marks and a black cross for colours, colour
 * patterns and image templates. It checks the order of hits in each direction and the cap on
 * result counts. Templates are written as BMP files into a temp folder for each test.
 */
namespace DesktopAutomation.Tests;

public class SearchTests : IDisposable
{
    // 'r' red, 'G' green, 'b' blue on white.
    private static readonly Dictionary<char, int> Palette = new() { ['r'] = 0xFF0000, ['G'] = 0x00FF00, ['b'] = 0x0000FF };
    private static readonly string[] Page =
    [
        "........",
        ".rG...r.",
        "....#...",
        "...###..",
        "....#...",
        ".rG..rG.",
    ];
    private static readonly Region All = Bitmaps.All(Page);
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Each call writes a new file, so templates never overwrite each other.
    /// </summary>
    private string Template(params string[] rows)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".bmp");
        File.WriteAllBytes(path, Bitmaps.FromRows(rows, colors: Palette));
        return path;
    }

    [Fact]
    public void ColoursAreFoundInEveryDirection()
    {
        using var session = Bitmaps.Session(Page, colors: Palette);
        Assert.Equal(new Match(1, 1, 0), session.FindColor(All, "ff0000", 1));
        // This is the top pixel of the black cross.
        Assert.Equal(new Match(4, 2, 0), session.FindRecognitionColor(All, "0.0.0", 1));
        // Columns 3 and 4 hold no red.
        Assert.Null(session.FindColor(All with { X = 3, Width = 2 }, "ff0000", 1));
        Match[] red = [new(1, 1, 0), new(6, 1, 0), new(1, 5, 0), new(5, 5, 0)];
        // No blue is on the page, so only the four red pixels come back, row by row.
        Assert.Equal(red, session.FindAllColors(All, "ff0000|0000ff", 1));
        for (var direction = SearchDirection.TopLeft; direction <= SearchDirection.BottomRightColumn; direction++)
            Assert.Equal(session.FindAllColors(All, "0.100.100", 1, direction), session.FindAllColors(All, "ff0000", 1, direction));
        // The rightmost column comes first, bottom to top within each column: (6, 1), (5, 5), (1,
        // 5), (1, 1).
        Assert.Equal([red[1], red[3], red[2], red[0]], session.FindAllColors(All, "ff0000", 1, SearchDirection.BottomRightColumn));
        // The centre (4, 3) comes first, then its four neighbours in row order.
        Assert.Equal([new(4, 3, 0), new(4, 2, 0), new(3, 3, 0), new(5, 3, 0), new(4, 4, 0)], session.FindAllColors(All with { X = 3, Y = 2, Width = 3, Height = 3 }, "000000", 1, SearchDirection.Center));
        // 9 is one past BottomRightColumn.
        Assert.Throws<ArgumentOutOfRangeException>(() => session.FindAllColors(All, "ff0000", 1, (SearchDirection)9));
    }

    [Fact]
    public void MultiColorsNeedEveryOffset()
    {
        using var session = Bitmaps.Session(Page, colors: Palette);
        // Each red pixel needs green one pixel to its right. (6, 1) fails because (7, 1) is white.
        Assert.Equal([new Match(1, 1, 0), new Match(1, 5, 0), new Match(5, 5, 0)], session.FindMultiColors(All, "ff0000", "1|0|00ff00", 1));
        // The second offset needs red or blue four rows down, which only (1, 1) has, at (1, 5).
        // Spaces around the entries are ignored.
        Assert.Equal([new Match(1, 1, 0)], session.FindMultiColors(All, "ff0000", " 1|0|00ff00 , 0|4|ff0000|0000ff", 1));
        // At width 2 the green at x 2 lies outside the area, so no red pixel qualifies.
        Assert.Empty(session.FindMultiColors(All with { Width = 2 }, "ff0000", "1|0|00ff00,0|4|ff0000", 1));
        // An offset without a colour is refused.
        Assert.Throws<ArgumentException>(() => session.FindMultiColors(All, "ff0000", "1|0", 1));
    }

    [Fact]
    public void ImagesAreFoundByTemplate()
    {
        using var session = Bitmaps.Session(Page, colors: Palette);
        var pair = Template("rG");
        // The green frame shares its corner colour, so only the cross is compared.
        var cross = Template("GGGGG", "GG#GG", "G###G", "GG#GG", "GGGGG");
        var large = Template("rrrrrrrrr");
        Assert.Equal(new Match(1, 1, 0), session.FindImage(All, pair, 1, "000000"));
        // The 5 × 5 template placed at (2, 1) puts its centre on the cross at (4, 3).
        Assert.Equal(new Match(2, 1, 0), session.FindImage(All, cross, 1, "000000"));
        // At nine pixels, the template is wider than the page.
        Assert.Null(session.FindImage(All, large, 1, "000000"));
        // Hits come template by template in list order, each with its template index. The pair's
        // hits start from the bottom row and run left to right.
        Assert.Equal(
            [new ImageMatch(new Region(2, 1, 5, 5), 1), new ImageMatch(new Region(1, 5, 2, 1), 2), new ImageMatch(new Region(5, 5, 2, 1), 2), new ImageMatch(new Region(1, 1, 2, 1), 2)],
            session.FindAllImages(All, [large, cross, pair], 1, "000000", SearchDirection.BottomLeft));
        var text = Path.Combine(folder, "picture.txt");
        File.WriteAllText(text, "no picture");
        Assert.Equal("template_invalid", Assert.Throws<AutomationException>(() => session.FindImage(All, text, 1, "000000")).Code);
    }

    [Fact]
    public void SaturatedImageSearchSplitsTheArea()
    {
        // 60 × 31 white with one black row: 1,830 white pixels, 1,800 of them in the top 30 rows.
        var rows = Enumerable.Repeat(new string('.', 60), 30).Append(new string('#', 60)).ToArray();
        using var session = Bitmaps.Session(rows);
        var white = Template(".");
        var hits = session.FindAllImages(Bitmaps.All(rows), [white], 1, "000000");
        // One hit per white pixel of the top 30 rows, and none on the black row.
        Assert.Equal(1800, hits.Count);
        Assert.DoesNotContain(hits, hit => hit.Area.Y == 30);
        // Two templates, or both colours at once, give more hits than the search allows, which
        // raises search_result_limit.
        Assert.Equal("search_result_limit", Assert.Throws<AutomationException>(() => session.FindAllImages(Bitmaps.All(rows), [white, white], 1, "000000")).Code);
        Assert.Equal("search_result_limit", Assert.Throws<AutomationException>(() => session.FindAllColors(Bitmaps.All(rows), "#0|#255", 1)).Code);
    }
}
