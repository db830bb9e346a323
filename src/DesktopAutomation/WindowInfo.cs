/*
 * Immutable record of a window's handle, process ID and size, plus a capture backend.
 */
namespace DesktopAutomation;

public readonly record struct WindowInfo(IntPtr Handle, int ProcessId, int Width, int Height)
{
    /// <summary>
    /// The constructor sets this to Auto unless an object initializer overrides it.
    /// </summary>
    public CaptureBackend Backend { get; init; } = CaptureBackend.Auto;
}
