namespace DesktopAutomation;

/// <summary>
/// Index is the position of the matched template in the caller's list.
/// </summary>
public readonly record struct ImageMatch(Region Area, int Index);
