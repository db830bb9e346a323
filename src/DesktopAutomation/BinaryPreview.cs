namespace DesktopAutomation;

/// <summary>
/// Pixels is row-major, one byte a pixel: 1 for ink, 0 for background.
/// </summary>
public readonly record struct BinaryPreview(int Width, int Height, byte[] Pixels);
