/*
 * Declares the P/Invoke entry points of the OP engine's C API. Every call after OpCreate takes the
 * OpHandle it returns, and OpRelease frees that handle when it is released. The engine reports
 * results as integer status codes, with sizes and coordinates returned through out parameters and
 * captured images as a native pointer.
 */
using System.Runtime.InteropServices;

namespace DesktopAutomation;

/// <summary>
/// The OP engine calls that ImageVisionSession.Native does not declare, and the window binding
/// that DesktopSession uses.
/// </summary>
internal static class OpNative
{
    /// <summary>
    /// Only this DLL name is probed, so the library must sit where the loader can find it.
    /// </summary>
    private const string Dll = "op_c_api_x64.dll";
    /// <summary>
    /// Every entry uses stdcall, which the declarations share through this constant.
    /// </summary>
    private const CallingConvention Convention = CallingConvention.StdCall;
    /// <summary>
    /// Strings cross as UTF-16, which matches the exact entry names without an A or W suffix.
    /// </summary>
    private const CharSet Unicode = CharSet.Unicode;

    /// <summary>
    /// Returned as OpHandle, so the marshaller wraps the pointer and it is released through
    /// OpRelease even if the caller never disposes it.
    /// </summary>
    [DllImport(Dll, EntryPoint = "OpCreate", ExactSpelling = true, CallingConvention = Convention)]
    internal static extern OpHandle OpCreate();

    /// <summary>
    /// Takes a raw pointer because OpHandle.ReleaseHandle calls it with its handle field while
    /// releasing.
    /// </summary>
    [DllImport(Dll, EntryPoint = "OpRelease", ExactSpelling = true, CallingConvention = Convention)]
    internal static extern void OpRelease(IntPtr handle);

    /// <summary>
    /// Selects which dictionary slot later OCR and text searches use.
    /// </summary>
    [DllImport(Dll, EntryPoint = "OpUseDict", ExactSpelling = true, CallingConvention = Convention)]
    internal static extern int OpUseDict(OpHandle handle, int slot);

    [DllImport(Dll, EntryPoint = "OpSetDict", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
    internal static extern int OpSetDict(OpHandle handle, int slot, string path);

    [DllImport(Dll, EntryPoint = "OpGetDictCount", ExactSpelling = true, CallingConvention = Convention)]
    internal static extern int OpGetDictCount(OpHandle handle, int slot);

    [DllImport(Dll, EntryPoint = "OpSetDisplayInput", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
    internal static extern int OpSetDisplayInput(OpHandle handle, string input);

    [DllImport(Dll, EntryPoint = "OpOcr", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
    internal static extern IntPtr OpOcr(OpHandle handle, int left, int top, int right, int bottom, string color, double similarity);

    [DllImport(Dll, EntryPoint = "OpFindStr", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
    internal static extern int OpFindStr(OpHandle handle, int left, int top, int right, int bottom, string text, string color, double similarity, out int x, out int y);

    [DllImport(Dll, EntryPoint = "OpFindColor", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
    internal static extern int OpFindColor(OpHandle handle, int left, int top, int right, int bottom, string color, double similarity, int direction, out int x, out int y);

    /// <summary>
    /// The image bytes are passed with their length and stored in the engine under name, which
    /// OpGetPicSize, OpFindPic and OpFreePic then use.
    /// </summary>
    [DllImport(Dll, EntryPoint = "OpLoadMemPic", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
    internal static extern int OpLoadMemPic(OpHandle handle, string name, byte[] data, int length);

    [DllImport(Dll, EntryPoint = "OpGetPicSize", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
    internal static extern int OpGetPicSize(OpHandle handle, string name, out int width, out int height);

    /// <summary>
    /// names can list several loaded images, and x and y receive the match position.
    /// </summary>
    [DllImport(Dll, EntryPoint = "OpFindPic", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
    internal static extern int OpFindPic(OpHandle handle, int left, int top, int right, int bottom, string names, string deltaColor, double similarity, int direction, out int x, out int y);

    [DllImport(Dll, EntryPoint = "OpFreePic", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
    internal static extern int OpFreePic(OpHandle handle, string name);

    [DllImport(Dll, EntryPoint = "OpBindWindow", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
    internal static extern int OpBindWindow(OpHandle handle, IntPtr window, string display);

    [DllImport(Dll, EntryPoint = "OpUnBindWindow", ExactSpelling = true, CallingConvention = Convention)]
    internal static extern int OpUnBindWindow(OpHandle handle);

    /// <summary>
    /// Returns 1 when the window still exists, as DesktopSession.GetWindow checks, and fills in the
    /// client-area size.
    /// </summary>
    [DllImport(Dll, EntryPoint = "OpGetClientSize", ExactSpelling = true, CallingConvention = Convention)]
    internal static extern int OpGetClientSize(OpHandle handle, IntPtr window, out int width, out int height);

    /// <summary>
    /// The returned pointer addresses engine memory of the given length; callers copy it before
    /// making further calls.
    /// </summary>
    [DllImport(Dll, EntryPoint = "OpCaptureBmp", ExactSpelling = true, CallingConvention = Convention)]
    internal static extern IntPtr OpCaptureBmp(OpHandle handle, out int length);
}
