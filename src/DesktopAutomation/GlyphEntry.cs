namespace DesktopAutomation;

/// <summary>
/// Data is the whole glyph line, "label$H,W,N$HEX", whose label equals Text.
/// </summary>
public readonly record struct GlyphEntry(string Text, string Data);
