using System.Diagnostics;

namespace DesktopAutomation.Tests;

/// <summary>Captures an X client under the display the tests run on (xvfb-run).</summary>
[Collection("Desktop")]
public class DesktopSessionTests
{
    private static string Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, UseShellExecute = false })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void EveryBackendCapturesTheClientArea()
    {
        using var eyes = Process.Start("xeyes", "-geometry 120x90+10+10")!;
        try
        {
            var window = new IntPtr(long.Parse(Run("xdotool", "search --sync --class xeyes").Split('\n')[0]));
            foreach (var backend in Enum.GetValues(typeof(CaptureBackend)).Cast<CaptureBackend>())
            {
                using var session = new DesktopSession(window, eyes.Id, backend);
                var bmp = session.Capture();
                using var image = new ImageVisionSession();
                image.SetImage(bmp, 120, 90);
                Assert.Equal(new WindowInfo(window, eyes.Id, 120, 90) { Backend = backend == CaptureBackend.Auto ? CaptureBackend.Gdi : backend }, session.GetWindow());
            }
            Assert.Throws<AutomationException>(() => new DesktopSession(new IntPtr(0x7ffffff), eyes.Id, CaptureBackend.Gdi));
        }
        finally
        {
            eyes.Kill();
        }
    }
}
