/*
 * Immutable value holding X and Y coordinates plus an Index, compared by value.
 */
namespace DesktopAutomation;

public readonly record struct Match(int X, int Y, int Index);
