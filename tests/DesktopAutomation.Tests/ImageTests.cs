/*
 * Checks that 24-bit and 32-bit BMPs, in both row orders, decode to the same 4 × 4 cross, with
 * black pixels marked 1 in row-major order.
 */
namespace DesktopAutomation.Tests;

public class ImageTests
{
    private static readonly string[] Cross =
    [
        "....",
        ".#..",
        "###.",
        ".#..",
    ];

    [Theory]
    [InlineData(24, false)]
    [InlineData(24, true)]
    [InlineData(32, false)]
    [InlineData(32, true)]
    public void SetImageReadsEveryBmpLayout(int bits, bool topDown)
    {
        using var session = Bitmaps.Session(Cross, bits, topDown);
        var preview = session.GetBinaryPreview(Bitmaps.All(Cross), "000000", 1);
        Assert.Equal(Cross.SelectMany(row => row.Select(c => c == '#' ? (byte)1 : (byte)0)), preview.Pixels);
        Assert.Equal((4, 4), (preview.Width, preview.Height));
    }
}
