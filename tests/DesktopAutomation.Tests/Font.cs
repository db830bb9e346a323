/*
 * Renders strings of A–D and spaces as pixel rows in a fixed 3 × 5 font, so tests know where each
 * letter sits. It also holds matching dictionary entries for A.
 */
namespace DesktopAutomation.Tests;

/// <summary>A 3 × 5 test font drawn into row strings: '#' ink on '.' paper.</summary>
internal static class Font
{
    public const string A = "A$5,3,10$BE78";
    /// <summary>
    /// The alternate form of A, which sessions convert to A.
    /// </summary>
    public const string ADamo = "7D1E$A$0.0.10$5";

    private static readonly Dictionary<char, string[]> Letters = new()
    {
        ['A'] = [".#.", "#.#", "###", "#.#", "#.#"],
        ['B'] = ["##.", "#.#", "##.", "#.#", "##."],
        ['C'] = [".##", "#..", "#..", "#..", ".##"],
        ['D'] = ["##.", "#.#", "#.#", "#.#", "##."],
        [' '] = ["...", "...", "...", "...", "..."],
    };

    /// <summary>Lines of text, letters gap columns apart, lines two rows apart, a margin round all.</summary>
    public static string[] Draw(string text, int gap = 2, int margin = 2)
    {
        var lines = text.Split('\n');
        // Width is the widest line plus margins: "ABC" gives 3 × 5 − 2 + 4 = 17.
        var width = lines.Max(line => line.Length * (3 + gap) - gap) + 2 * margin;
        var rows = new List<string>();
        for (var index = 0; index < margin; index++) rows.Add(new string('.', width));
        foreach (var line in lines)
        {
            for (var y = 0; y < 5; y++)
                rows.Add((new string('.', margin) + string.Join(new string('.', gap), line.Select(letter => Letters[letter][y]))).PadRight(width, '.'));
            rows.Add(new string('.', width));
            rows.Add(new string('.', width));
        }
        // Drops the two blank rows after the last line, so "ABC\nDAB" is 2 + 5 + 2 + 5 + 2 = 16
        // rows high.
        rows.RemoveRange(rows.Count - 2, 2);
        for (var index = 0; index < margin; index++) rows.Add(new string('.', width));
        return rows.ToArray();
    }
}
