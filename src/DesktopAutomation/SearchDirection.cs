namespace DesktopAutomation;

/// <summary>
/// The order in which search hits are returned; the values are the engine's direction numbers.
/// </summary>
public enum SearchDirection
{
    TopLeft = 0,
    BottomLeft = 1,
    TopRight = 2,
    BottomRight = 3,
    Center = 4,
    TopLeftColumn = 5,
    TopRightColumn = 6,
    BottomLeftColumn = 7,
    BottomRightColumn = 8,
}
