/*
 * Immutable rectangle given by X, Y, Width and Height, compared by value.
 */
namespace DesktopAutomation;

public readonly record struct Region(int X, int Y, int Width, int Height);
