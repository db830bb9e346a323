/*
 * Creates an OP engine handle, binds it to one window with a chosen or auto-detected capture
 * backend, and then serves client-area BMP captures and size queries until disposed. The
 * constructor owns the handle until binding succeeds and disposes it on any failure. A single lock
 * serializes Capture, GetWindow and Dispose, so none of them runs on a handle that another is
 * closing.
 */
using System.Runtime.InteropServices;

namespace DesktopAutomation;

/// <summary>
/// Binds one window through the OP engine and captures its client area. Auto binds the first
/// backend in CaptureBackend's order that the engine accepts for the window.
/// </summary>
public sealed class DesktopSession : IDisposable
{
    /// <summary>
    /// Guards every engine call on handle; the engine handle is used from one thread at a time.
    /// </summary>
    private readonly object gate = new();
    private readonly OpHandle handle;
    private readonly IntPtr window;
    private readonly int processId;
    private readonly CaptureBackend backend;

    public DesktopSession(nint handle, int processId, CaptureBackend backend)
    {
        // Rejects values outside the enum, such as a cast integer.
        if (backend is < CaptureBackend.Gdi or > CaptureBackend.Auto) throw new ArgumentOutOfRangeException(nameof(backend));
        this.handle = OpNative.OpCreate();
        if (this.handle.IsInvalid)
        {
            this.handle.Dispose();
            throw new AutomationException("init_failed", "无法创建离线识别会话。");
        }
        window = handle;
        this.processId = processId;
        try
        {
            // Auto tries the backends in declaration order and keeps the first one that binds; any
            // other value tries only itself.
            var candidates = backend == CaptureBackend.Auto ? [CaptureBackend.Gdi, CaptureBackend.Gdi2, CaptureBackend.WindowsGraphicsCapture, CaptureBackend.DxgiDuplication, CaptureBackend.ScreenRegion] : new[] { backend };
            foreach (var candidate in candidates)
            {
                // OpBindWindow reports success as 1; any other result moves on to the next
                // candidate.
                if (OpNative.OpBindWindow(this.handle, handle, Display(candidate)) != 1) continue;
                this.backend = candidate;
                return;
            }
            throw new AutomationException("window_bind_failed", "无法以所选抓图模式绑定目标窗口，请切换抓图模式。");
        }
        catch
        {
            this.handle.Dispose();
            throw;
        }
    }

    /// <summary>返回目标窗口客户区的 24 位 BMP。</summary>
    public byte[] Capture()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(handle.IsClosed, this);
            var pointer = OpNative.OpCaptureBmp(handle, out var length);
            // 54 bytes is the size of the BMP file and info headers, so a shorter or equal buffer
            // holds no pixels.
            if (pointer == IntPtr.Zero || length <= 54) throw new AutomationException("capture_failed", "抓图失败：目标窗口不可见或已关闭。");
            var bmp = new byte[length];
            // The engine's buffer is copied while the lock is held, so no other call on this
            // handle runs between the capture and the copy.
            Marshal.Copy(pointer, bmp, 0, length);
            return bmp;
        }
    }

    /// <summary>Backend is the one actually bound, never Auto.</summary>
    public WindowInfo GetWindow()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(handle.IsClosed, this);
            if (OpNative.OpGetClientSize(handle, window, out var width, out var height) != 1) throw new AutomationException("window_missing", "目标窗口已关闭。");
            return new WindowInfo(window, processId, width, height) { Backend = backend };
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // A second Dispose returns here, leaving the window unbound only once.
            if (handle.IsClosed) return;
            OpNative.OpUnBindWindow(handle);
            handle.Dispose();
        }
    }

    /// <summary>
    /// The default arm covers Gdi; Auto never reaches here because the constructor replaces it with
    /// a concrete backend.
    /// </summary>
    private static string Display(CaptureBackend backend) => backend switch
    {
        CaptureBackend.Gdi2 => "gdi2",
        CaptureBackend.WindowsGraphicsCapture => "wgc",
        CaptureBackend.DxgiDuplication => "dxgi",
        CaptureBackend.ScreenRegion => "normal",
        _ => "gdi",
    };
}
