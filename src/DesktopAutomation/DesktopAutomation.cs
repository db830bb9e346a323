/*
 * Result records for a matched region's click point in client and screen coordinates, and for a
 * window image search.
 */
namespace DesktopAutomation;

public readonly record struct ForegroundClickResult(
    Region Match,
    int ClientX,
    int ClientY,
    int ScreenX,
    int ScreenY);

public sealed record WindowImageSearchResult(
    WindowInfo Window,
    Region SearchArea,
    IReadOnlyList<ImageMatch> Matches,
    byte[]? DiagnosticBmp = null,
    string? ErrorCode = null,
    string? ErrorMessage = null)
{
    public bool Succeeded => ErrorCode is null;
    /// <summary>
    /// Matches returned alongside an error code still count as not found.
    /// </summary>
    public bool Found => Succeeded && Matches.Count > 0;
}
