namespace DesktopAutomation;

/// <summary>
/// Gaps are in pixels. A null WordGap groups words by ColumnGap, and a LineHeight of 0 lets row
/// bands grow without limit.
/// </summary>
public sealed record RecognitionOptions(bool Exact, int RowGap, int ColumnGap, int? WordGap, int LineHeight);
