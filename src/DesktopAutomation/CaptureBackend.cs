namespace DesktopAutomation;

/// <summary>
/// Auto is not the zero value, so default(WindowInfo).Backend reads as Gdi.
/// </summary>
public enum CaptureBackend
{
    Gdi,
    Gdi2,
    WindowsGraphicsCapture,
    DxgiDuplication,
    ScreenRegion,
    Auto,
}
