/*
 * Turns Windows top-level windows that belong to other processes into WindowChoice records,
 * calling user32 through P/Invoke. Describe is the shared filter for every lookup, whether by
 * enumeration, point hit test or handle. It drops null, hidden and own-process handles and reads
 * the title. Later calls recheck a stored choice with IsAvailable, which compares the handle's
 * current process id with the recorded one, before restoring, measuring or reading properties. No
 * state is kept between calls.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

/*
功能：发现并恢复 DesktopAutomation 当前可以绑定的原生目标窗口。
输入：一个当前真正可命中的 Windows top-level HWND。
输出：可访问进程和标题的候选窗口或鼠标下方的顶层窗口。
*/
namespace DesktopAutomation.Workbench;

/// <summary>Represents a bindable target window selected by the user.</summary>
internal sealed record WindowChoice(nint Handle, int ProcessId, string Title)
{
    /// <summary>Gets a compact caption for selection lists.</summary>
    public override string ToString() => Handle == 0
        ? Title
        : $"{Title}  [0x{(long)Handle:X}]";
}

/// <summary>Contains the bindable identity and geometry of a current window.</summary>
internal sealed record WindowProperties(
    WindowChoice Window,
    string ClassName,
    bool Minimized,
    Rectangle ClientBounds,
    Rectangle WindowBounds);

/// <summary>Provides Windows window enumeration and focus restoration.</summary>
internal static class WindowPicker
{
    /// <summary>
    /// Callback shape for EnumWindows; returning false from it stops the enumeration early.
    /// </summary>
    private delegate bool VisitWindow(nint handle, nint value);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(VisitWindow callback, nint value);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint handle, StringBuilder title, int limit);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint handle, out int pid);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(NativePoint point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint handle, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetDesktopWindow();

    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint handle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint handle, int command);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint handle, out NativeRect rectangle);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint handle, out NativeRect rectangle);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint handle, ref NativePoint point);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint handle, StringBuilder className, int capacity);

    /// <summary>
    /// Matches the Win32 POINT layout of two 32-bit ints. It is passed by value to WindowFromPoint
    /// and by ref to ClientToScreen.
    /// </summary>
    private struct NativePoint(int x, int y)
    {
        public int X = x;
        public int Y = y;
    }

    /// <summary>
    /// Matches Win32 RECT, so the field order must stay Left, Top, Right, Bottom. Right and Bottom
    /// are exclusive edges, so width is Right minus Left.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// GA_ROOT, which makes GetAncestor walk the parent chain up to the top-level window.
    /// </summary>
    private const uint RootAncestor = 2;

    /// <summary>Returns visible windows that belong to other processes.</summary>
    public static List<WindowChoice> GetWindows()
    {
        var windows = new List<WindowChoice>();
        // EnumWindows runs the callback synchronously, so the list is complete when the call
        // returns. Untitled windows are left out of this list only.
        EnumWindows((handle, _) =>
        {
            if (Describe(handle, includeUntitled: false) is { } choice)
                windows.Add(choice);
            return true;
        }, 0);
        return windows;
    }

    /// <summary>Returns the top-level native window under the requested screen point.</summary>
    public static WindowChoice? GetWindowAt(Point screenPoint)
    {
        // The hit window may be a child control, so the code climbs to its root next.
        var clicked = WindowFromPoint(new(screenPoint.X, screenPoint.Y));
        if (clicked == 0)
            return null;

        var root = GetAncestor(clicked, RootAncestor);
        // The desktop and shell background windows are never offered as targets.
        if (root == GetDesktopWindow() || root == GetShellWindow())
            return null;
        // Untitled windows are accepted here so that an explicit pick still resolves, with a
        // placeholder title.
        return Describe(root, includeUntitled: true);
    }

    /// <summary>Resolves a native top-level window without applying the screen-point hit test.</summary>
    public static WindowChoice? GetWindow(nint handle)
    {
        // Unlike GetWindowAt, this does not check that the handle is top-level.
        if (handle == GetDesktopWindow() || handle == GetShellWindow())
            return null;
        return Describe(handle, includeUntitled: true);
    }

    /// <summary>Returns whether the selected window handle still belongs to the selected process.</summary>
    public static bool IsAvailable(WindowChoice choice) =>
        IsWindowVisible(choice.Handle)
        && GetWindowThreadProcessId(choice.Handle, out var pid) != 0
        && pid == choice.ProcessId;

    /// <summary>Restores a selected minimized window before it receives input.</summary>
    public static bool Restore(WindowChoice choice) =>
        IsAvailable(choice) && (!IsIconic(choice.Handle) || ShowWindowAsync(choice.Handle, 9));

    /// <summary>Returns the screen rectangle of the target window's image-carrying client area.</summary>
    public static Rectangle? GetScreenClientBounds(WindowChoice choice)
    {
        // Origin starts at (0,0), so ClientToScreen maps the client's top-left corner. For
        // example, client (0,0,800,600) mapped to (120,80) gives Rectangle(120,80,800,600).
        var origin = new NativePoint();
        return IsAvailable(choice)
            && !IsIconic(choice.Handle)
            && GetClientRect(choice.Handle, out var client)
            && ClientToScreen(choice.Handle, ref origin)
            ? new Rectangle(
                origin.X,
                origin.Y,
                client.Right - client.Left,
                client.Bottom - client.Top)
            : null;
    }

    /// <summary>Reads the bindable geometry and native class of a currently resolvable window.</summary>
    public static WindowProperties? GetProperties(WindowChoice choice)
    {
        // Resolving again through GetWindow reapplies the visibility, own-process and desktop
        // checks before the pid comparison.
        var current = GetWindow(choice.Handle);
        if (current is null || current.ProcessId != choice.ProcessId
            || !GetWindowRect(choice.Handle, out var window)
            || !GetClientRect(choice.Handle, out var client))
        {
            return null;
        }

        var classBuilder = new StringBuilder(256);
        // The return value is ignored, so a failed read leaves an empty class name.
        GetClassName(choice.Handle, classBuilder, classBuilder.Capacity);
        // This is null for a minimized window. The fallback then keeps only the client size at
        // origin (0,0), not a screen position.
        var clientBounds = GetScreenClientBounds(current);
        return new WindowProperties(
            current,
            classBuilder.ToString(),
            IsIconic(choice.Handle),
            clientBounds ?? new Rectangle(0, 0, client.Right - client.Left, client.Bottom - client.Top),
            Rectangle.FromLTRB(window.Left, window.Top, window.Right, window.Bottom));
    }

    private static WindowChoice? Describe(nint handle, bool includeUntitled)
    {
        // Windows of the current process are excluded so the workbench never binds to itself.
        if (handle == 0 || !IsWindowVisible(handle)
            || GetWindowThreadProcessId(handle, out var pid) == 0
            || pid == Environment.ProcessId)
            return null;

        var title = new StringBuilder(512);
        // The capacity includes the terminator, so titles longer than 511 characters are
        // truncated.
        var length = GetWindowText(handle, title, title.Capacity);
        if (length > 0)
            return new WindowChoice(handle, pid, title.ToString());
        return includeUntitled ? new WindowChoice(handle, pid, "无标题窗口") : null;
    }
}
