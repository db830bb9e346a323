using System.Runtime.InteropServices;

namespace DesktopAutomation;

/// <summary>
/// Owns one OP engine handle; releasing it frees everything the engine holds for it.
/// </summary>
internal sealed class OpHandle() : SafeHandle(IntPtr.Zero, true)
{
    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override bool ReleaseHandle()
    {
        OpNative.OpRelease(handle);
        return true;
    }
}
