/*
 * Drives a live WorkbenchForm on the test display through xdotool and private members. It covers
 * the Ctrl+F1 screen sample, the report when another workbench process holds that hotkey, cursor
 * shape capture and the Ctrl+Shift+H title bar toggle.
 */
using System.Diagnostics;
using DesktopAutomation.Workbench;

namespace DesktopAutomation.Tests.Workbench;

[Collection("Desktop")]
public class DesktopJobsTests
{
    private static void Press(string keys) => Process.Start("xdotool", "key " + keys)!.WaitForExit();

    [Fact]
    public void CtrlF1TakesTheScreenPixelWhereverFocusIs()
    {
        using var form = new WorkbenchForm();
        form.Show();
        form.Location = new Point(0, 0);
        Reach.Pump(300);
        // A point in the middle of the client area's top, 5 pixels down, in screen coordinates.
        var header = form.PointToScreen(new Point(form.ClientSize.Width / 2, 5));
        Process.Start("xdotool", $"mousemove {header.X} {header.Y}")!.WaitForExit();
        Press("ctrl+F1");
        // Pumps messages until the sample text is set or 3 seconds pass.
        for (var wait = Stopwatch.StartNew(); form.Get<string?>("screenSample") is null && wait.ElapsedMilliseconds < 3000;) Reach.Pump();
        Assert.Equal($"X {header.X}  Y {header.Y}  #142736", form.Get<string?>("screenSample"));
        Assert.True(form.Get<Button>("copyScreenSampleButton").Enabled);
    }

    [Fact]
    public void CtrlF1HeldByAnotherWorkbenchIsReported()
    {
        // A second workbench started under mono takes Ctrl+F1 first, so this form must report the
        // hotkey as taken.
        using var other = Process.Start("mono", Path.Combine(AppContext.BaseDirectory, "DesktopAutomationWorkbench.exe"))!;
        try
        {
            // Its hotkey is taken when its window is made, before the window is listed.
            for (var wait = Stopwatch.StartNew(); !WindowPicker.GetWindows().Any(choice => choice.ProcessId == other.Id) && wait.ElapsedMilliseconds < 20000;) Thread.Sleep(100);
            using var form = new WorkbenchForm();
            form.Show();
            Assert.Equal("Ctrl+F1 已被其他程序占用，屏幕取色可用「实时取样」。", form.Status());
        }
        finally
        {
            other.Kill();
            other.WaitForExit();
        }
    }

    [Fact]
    public void CursorShapeCarriesItsHotspotAndHash()
    {
        // CaptureCursorShape is private and static, so it is reached through the Call helper.
        var (bitmap, hotspot, point, hash) = ((Bitmap, Point, Point, string))typeof(WorkbenchForm).Call("CaptureCursorShape")!;
        using (bitmap)
        {
            Assert.True(bitmap.Width > 0 && bitmap.Height > 0);
            Assert.InRange(hotspot.X, 0, bitmap.Width - 1);
            Assert.Equal(Cursor.Position, point);
            // The hash must be 64 upper-case hex digits.
            Assert.Matches("^[0-9A-F]{64}$", hash);
        }
    }

    [Fact]
    public void CtrlShiftHHidesAndRestoresTheTitleBar()
    {
        using var form = new WorkbenchForm();
        form.Show();
        // OnKeyDown is called directly, so no real key press is needed. The second call restores
        // the sizable border.
        form.Call("OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Shift | Keys.H));
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        form.Call("OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Shift | Keys.H));
        Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        Assert.Equal("已恢复标题栏。", form.Status());
    }
}
