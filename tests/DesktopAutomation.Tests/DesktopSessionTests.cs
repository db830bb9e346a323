/*
 * Opens a DesktopSession on a test client window for each CaptureBackend value. It checks that the
 * capture loads as a 120 × 90 image and that GetWindow reports the backend, with Auto reported as
 * Gdi. It then expects an unknown handle to be refused and kills the client process at the end.
 */
using System.Diagnostics;

namespace DesktopAutomation.Tests;

/// <summary>Captures an X client under the display the tests run on (xvfb-run).</summary>
[Collection("Desktop")]
public class DesktopSessionTests
{
    [Fact]
    public void EveryBackendCapturesTheClientArea()
    {
        var (eyes, window) = Workbench.Reach.Eyes();
        try
        {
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
