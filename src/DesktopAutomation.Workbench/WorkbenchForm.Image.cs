/*
 * Turns a captured window or an opened file into the workbench's working image. The image is
 * redrawn onto an opaque 24-bit bitmap, handed to the vision object as BMP bytes and shown on the
 * source canvas. Selection, color-text and similarity changes all go through QueuePreview, whose
 * one-shot timer later calls UpdateMask to rebuild the binary preview from the current selection
 * and color string. The sampled list and the samples list view are filled and cleared together, so
 * row i of the view belongs to point i. imageRevision counts loads, so a capture that finishes
 * after another image was loaded is dropped.
 */
using System.Drawing;
using System.Drawing.Imaging;
using DesktopAutomation;

namespace DesktopAutomation.Workbench;

internal sealed partial class WorkbenchForm : Form
{
    public WorkbenchForm()
    {
        SuspendLayout();
        BuildLayout();
        ResumeLayout();
        RefreshGlyphs();
        // The window list is filled once when the form first appears, silently, so startup shows
        // no status message.
        Shown += (_, _) => RefreshWindows(silent: true);
        // The timer stops itself before UpdateMask, so each burst of QueuePreview calls produces a
        // single preview.
        previewTimer.Tick += (_, _) => { previewTimer.Stop(); UpdateMask(); };
        sourceCanvas.SelectionChanged += SetSelection;
        sourceCanvas.PixelPicked += AddSample;
        sourceCanvas.PointerMoved += point => { lastPointer = point; UpdatePointerInfo(); };
        sourceCanvas.MouseLeave += (_, _) => { lastPointer = null; UpdatePointerInfo(); };
        pickPixels.CheckedChanged += (_, _) => sourceCanvas.PickPixel = pickPixels.Checked;
        colorInput.TextChanged += (_, _) => QueuePreview();
        similarityInput.ValueChanged += (_, _) => QueuePreview();
        glyphs.SelectedIndexChanged += (_, _) => UpdateGlyphPreview();
        glyphs.DoubleClick += (_, _) => RunAction(OpenGlyphEditor);
        glyphs.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Delete) return;
            RunAction(RemoveSelectedGlyph);
            e.SuppressKeyPress = true;
        };
        samples.DoubleClick += (_, _) =>
        {
            // The selected row index is used directly as an index into sampled, which relies on
            // both lists being kept in step.
            if (samples.SelectedIndices.Count == 0 || image is null) return;
            var selected = sampled[samples.SelectedIndices[0]];
            // Puts the sample's color back into the color box, for example a pixel (255,128,0)
            // gives "FF8000-000000", which in turn queues a preview.
            colorInput.Text = $"{Rgb(image.GetPixel(selected.X, selected.Y))}-000000";
        };
        glyphInput.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            RunAction(() => AddGlyphs(false));
            e.SuppressKeyPress = true;
        };
    }

    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!e.Control)
            return;
        // Ctrl+Shift+1 is tested before the switch; otherwise the plain D1 case would catch it and
        // capture instead of opening the floating capture.
        if (e.KeyCode == Keys.D1 && e.Shift)
        {
            e.SuppressKeyPress = true;
            RunAction(OpenFloatingCapture);
            return;
        }
        switch (e.KeyCode)
        {
            case Keys.D1:
                e.SuppressKeyPress = true;
                await CaptureWindow();
                break;
            case Keys.O:
                e.SuppressKeyPress = true;
                RunAction(OpenImage);
                break;
            case Keys.S:
                e.SuppressKeyPress = true;
                RunAction(() => SaveDictionary(false));
                break;
            // Only H requires Shift; Ctrl+Shift+O or Ctrl+Shift+S still reach the O and S cases.
            case Keys.H when e.Shift:
                e.SuppressKeyPress = true;
                ToggleTitleBar();
                break;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!ConfirmDictionaryWorkspaceClose())
            e.Cancel = true;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            previewTimer.Dispose();
            vision.Dispose();
            image?.Dispose();
            maskCanvas.Bitmap?.Dispose();
            glyphCanvas.Bitmap?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Exceptions of the types listed in IsExpected become a red status line; any other exception
    /// type propagates unchanged.
    /// </summary>
    private void RunAction(Action action)
    {
        try { action(); }
        catch (Exception error) when (IsExpected(error)) { SetStatus(error.Message, isError: true); }
    }

    private static bool IsExpected(Exception error) =>
        error is ArgumentException or InvalidOperationException or IOException or InvalidDataException
            or UnauthorizedAccessException or NotSupportedException or System.Runtime.InteropServices.ExternalException;

    private void SetStatus(string text, bool isError = false)
    {
        status.Text = text;
        status.ForeColor = isError ? Color.FromArgb(153, 48, 43) : Subtle;
    }

    /// <summary>
    /// Fails with a user-facing message when no image is loaded; otherwise copies the current
    /// selection rectangle into a Region.
    /// </summary>
    private Region SelectedArea()
    {
        if (image is null)
            throw new InvalidOperationException("先打开一张图片或抓取目标窗口。");
        return new Region(selection.X, selection.Y, selection.Width, selection.Height);
    }

    private double Similarity => (double)similarityInput.Value;

    /// <summary>
    /// Rebuilds the list with a placeholder of handle 0 at index 0, so list indices are one higher
    /// than indices into available.
    /// </summary>
    private void RefreshWindows(bool silent = false)
    {
        var previous = windows.SelectedItem as WindowChoice;
        var available = WindowPicker.GetWindows();
        windows.BeginUpdate();
        try
        {
            windows.Items.Clear();
            windows.Items.AddRange(available.Cast<object>().ToArray());
            windows.Items.Insert(0, new WindowChoice(0, 0, "选择要抓图的窗口"));
            // FindIndex returns -1 when the previous window is absent or there was none, so the +1
            // below then selects the placeholder; if previous is null the null-conditional
            // comparison fails and ProcessId is never read.
            var selectedIndex = available.FindIndex(window => window.Handle == previous?.Handle && window.ProcessId == previous.ProcessId);
            windows.SelectedIndex = selectedIndex + 1;
            // A previously chosen window that enumeration missed but that still exists is appended
            // at the end and reselected rather than lost.
            if (selectedIndex < 0 && previous is not null && previous.Handle != 0 && WindowPicker.IsAvailable(previous))
            {
                windows.Items.Add(previous);
                windows.SelectedItem = previous;
            }
        }
        finally { windows.EndUpdate(); }
        if (!silent)
            SetStatus($"找到 {available.Count} 个窗口，从列表选择抓图目标。");
    }

    private async Task CaptureWindow()
    {
        // The placeholder has handle 0, so leaving it selected is treated as no choice.
        if (windows.SelectedItem is not WindowChoice target || target.Handle == 0 || backends.SelectedItem is not BackendChoice selectedBackend)
        {
            SetStatus("请先在目标窗口列表中选择一个窗口。", isError: true);
            return;
        }
        await CaptureWindowFrame(target, selectedBackend.Mode);
    }

    private async Task CaptureWindowFrame(WindowChoice target, CaptureBackend backend)
    {
        // capturing blocks re-entry while this method awaits; nativeCapture is also checked
        // because WaitAsync's timeout does not stop the background task, which may still be
        // running after an earlier timeout.
        if (capturing)
            return;
        if (nativeCapture is { IsCompleted: false })
        {
            SetStatus("上一次抓图仍在等待 Windows 返回。恢复目标窗口后重试，或重启工作台。", isError: true);
            return;
        }
        capturing = true;
        captureButton.Enabled = false;
        // Remembers the load count so a result that arrives after another image was loaded can be
        // recognised and discarded.
        var startedOnImage = imageRevision;
        SetStatus($"正在抓取 {target.Title}");
        try
        {
            // The capture runs off the UI thread; the client bounds are read before and after, and
            // an origin is returned only when they match, so a window that moved during capture
            // yields null.
            nativeCapture = Task.Run(() =>
            {
                using var session = new DesktopSession(target.Handle, target.ProcessId, backend);
                var before = WindowPicker.GetScreenClientBounds(target);
                var pixels = session.Capture();
                var actualBackend = session.GetWindow().Backend;
                var after = WindowPicker.GetScreenClientBounds(target);
                return (pixels, actualBackend, before == after ? after : null);
            });
            // Waits at most 8 seconds; on timeout the task keeps running and stays in
            // nativeCapture.
            var (pixels, actualBackend, screenBounds) = await nativeCapture.WaitAsync(TimeSpan.FromSeconds(8));
            // The form may have closed during the await, so no controls are touched after
            // disposal.
            if (IsDisposed)
                return;
            if (imageRevision != startedOnImage)
            {
                SetStatus("抓图已完成，保留了后来载入的图片。");
                return;
            }
            using MemoryStream stream = new(pixels);
            using var imported = Image.FromStream(stream);
            // The screen origin is kept only when the bounds match the image size, e.g. 800×600
            // bounds with an 800×600 capture keep the location; a mismatch gives null.
            var origin = screenBounds is Rectangle bounds && bounds.Size == imported.Size ? bounds.Location : (Point?)null;
            LoadCapturedImage(imported, $"{target.Title} · {actualBackend}", origin);
            // Must come after LoadCapturedImage, which resets the remembered source to null.
            RememberSource(() => CaptureWindowFrame(target, backend));
        }
        catch (TimeoutException)
        {
            if (!IsDisposed)
                SetStatus("等待抓图超时。检查目标窗口是否响应，或切换抓图模式。", isError: true);
        }
        catch (Exception error) when (IsExpected(error))
        {
            if (!IsDisposed)
                SetStatus(error.Message, isError: true);
        }
        finally
        {
            capturing = false;
            if (!IsDisposed)
                captureButton.Enabled = true;
        }
    }

    private void OpenImage()
    {
        using OpenFileDialog dialog = new()
        {
            Title = "打开原图",
            Filter = "图片|*.png;*.bmp;*.jpg;*.jpeg;*.gif;*.tif;*.tiff|所有文件|*.*"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        LoadImageFile(dialog.FileName);
    }

    private void LoadImage(Image input, string name) => LoadCapturedImage(input, name, null);

    private void LoadCapturedImage(Image input, string name, Point? screenOrigin)
    {
        // The product is taken as long so huge sizes cannot overflow int: 50000×50000 is 2.5
        // billion, beyond int's range.
        if ((long)input.Width * input.Height > MaxImagePixels)
            throw new ArgumentException("图片像素超过 1677 万，请先裁剪后再载入。");
        // The input is redrawn pixel for pixel onto an opaque 24-bit bitmap over white, so
        // transparent pixels become white and a stored resolution does not scale it. The working
        // copy does not depend on the input or its stream, which are disposed later.
        Bitmap working = new(input.Width, input.Height, PixelFormat.Format24bppRgb);
        try
        {
            using (var graphics = Graphics.FromImage(working))
            {
                graphics.Clear(Color.White);
                graphics.DrawImage(input, new Rectangle(0, 0, input.Width, input.Height));
            }
            using MemoryStream bmpStream = new();
            working.Save(bmpStream, ImageFormat.Bmp);
            // The vision object gets the same pixels as BMP bytes; if any step fails, the catch
            // below disposes working and the current image stays in place.
            vision.SetImage(bmpStream.ToArray(), working.Width, working.Height);
        }
        catch { working.Dispose(); throw; }
        // The old image is disposed only after the canvas points at the new one, so the canvas
        // never draws a disposed bitmap.
        var oldImage = image;
        image = working;
        RememberSource(null);
        imageScreenOrigin = screenOrigin;
        // Bumping the revision makes any capture still in flight discard its result.
        imageRevision++;
        sourceCanvas.Bitmap = working;
        oldImage?.Dispose();
        // Samples are points in the old image, so they and their rows are cleared together.
        sampled.Clear();
        samples.Items.Clear();
        lastPointer = null;
        UpdateCoordinateModes();
        UpdatePointerInfo();
        output.Clear();
        // Resets the selection to the whole image, which also clears match overlays and queues a
        // preview.
        SelectAllImage();
        SetStatus($"已载入 {name}。拖动框选，按住 Ctrl 点击可取色。");
    }

    private void SelectAllImage()
    {
        if (image is null)
            throw new InvalidOperationException("请先载入图片。");
        SetSelection(new Rectangle(Point.Empty, image.Size));
    }

    /// <summary>
    /// Any match or outlines belong to the previous selection, so they are cleared here.
    /// </summary>
    private void SetSelection(Rectangle area)
    {
        selection = area;
        sourceCanvas.Selection = area;
        sourceCanvas.Match = null;
        sourceCanvas.Outlines = [];
        UpdateCoordinateViews();
        QueuePreview();
    }

    private void SaveSelection()
    {
        // Called only for its check, so the save dialog never opens without an image.
        _ = SelectedArea();
        using SaveFileDialog dialog = new() { Title = "保存选区", Filter = "PNG 图片|*.png|BMP 图片|*.bmp", DefaultExt = "png", FileName = "模板.png" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        using var cropped = image!.Clone(selection, PixelFormat.Format24bppRgb);
        // Any extension other than .bmp, compared case-insensitively, is written as PNG.
        cropped.Save(dialog.FileName, Path.GetExtension(dialog.FileName).Equals(".bmp", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Bmp : ImageFormat.Png);
        SetStatus($"已保存 {Path.GetFileName(dialog.FileName)}");
    }

    private void CopySelection()
    {
        var mapped = SelectedArea();
        // Only the origin goes through DisplayPoint; width and height are copied as they are,
        // giving "x,y,w,h".
        var displayed = DisplayPoint(new Point(mapped.X, mapped.Y));
        string text = $"{displayed.X},{displayed.Y},{mapped.Width},{mapped.Height}";
        Clipboard.SetText(text);
        SetStatus($"已复制{CoordinateLabel}坐标 {text}");
    }

    private void SaveBinaryPreview()
    {
        using var bitmap = MaskBitmap(vision.GetRecognitionPreview(SelectedArea(), colorInput.Text.Trim(), Similarity));
        using SaveFileDialog dialog = new() { Title = "保存二值图", Filter = "PNG 图片|*.png|BMP 图片|*.bmp", DefaultExt = "png", FileName = "选区二值图.png" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        bitmap.Save(dialog.FileName, Path.GetExtension(dialog.FileName).Equals(".bmp", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Bmp : ImageFormat.Png);
        SetStatus($"已保存二值图 {Path.GetFileName(dialog.FileName)}");
    }

    /// <summary>
    /// Restarting the timer on every change delays the preview until edits pause; with no image
    /// loaded no preview is queued.
    /// </summary>
    private void QueuePreview()
    {
        previewTimer.Stop();
        if (image is not null)
            previewTimer.Start();
    }

    private void UpdateMask()
    {
        // The mask is cleared first, so if the preview throws, no stale mask stays next to the
        // error text.
        ReplaceBitmap(maskCanvas, null);
        try
        {
            var preview = vision.GetRecognitionPreview(SelectedArea(), colorInput.Text.Trim(), Similarity);
            ReplaceBitmap(maskCanvas, MaskBitmap(preview));
            var foreground = preview.Pixels.Count(value => value != 0);
            maskInfo.Text = $"{preview.Width} × {preview.Height}     前景 {foreground:N0} 像素";
        }
        catch (Exception error) when (IsExpected(error))
        {
            maskInfo.Text = error.Message;
        }
    }

    /// <summary>
    /// Zero pixels become white and non-zero pixels black, so foreground shows black on white.
    /// Pixels are read row-major as y*Width+x, and each row buffer is copied to Scan0 plus y times
    /// the bitmap stride.
    /// </summary>
    private static Bitmap MaskBitmap(BinaryPreview preview)
    {
        Bitmap bitmap = new(preview.Width, preview.Height, PixelFormat.Format32bppRgb);
        try
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
            {
                int[] row = new int[bitmap.Width];
                int white = 0xFFFFFF;
                int black = 0;
                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                        row[x] = preview.Pixels[y * bitmap.Width + x] == 0 ? white : black;
                    System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
            }
            finally { bitmap.UnlockBits(data); }
            return bitmap;
        }
        catch { bitmap.Dispose(); throw; }
    }

    /// <summary>
    /// The new bitmap is assigned before the old one is disposed, so the canvas never holds a
    /// disposed bitmap; passing null just clears it.
    /// </summary>
    private static void ReplaceBitmap(ImageCanvas canvas, Bitmap? bitmap)
    {
        var previous = canvas.Bitmap;
        canvas.Bitmap = bitmap;
        previous?.Dispose();
    }

    private void AddSample(Point point)
    {
        // Clicking a point already sampled adds nothing.
        if (image is null || sampled.Contains(point)) return;
        Color color = image.GetPixel(point.X, point.Y);
        Color first = sampled.Count == 0 ? color : image.GetPixel(sampled[0].X, sampled[0].Y);
        // Difference from the first sample per channel, so the first sample always shows 000000.
        Color delta = Color.FromArgb(Math.Abs(color.R - first.R), Math.Abs(color.G - first.G), Math.Abs(color.B - first.B));
        double maximum = Math.Max(color.R, Math.Max(color.G, color.B));
        double minimum = Math.Min(color.R, Math.Min(color.G, color.B));
        // HSV-style saturation and value: for (200,100,50) max is 200 and min 50, giving 75%
        // saturation and 200*100/255 ≈ 78% value; gray is the integer mean, (200+100+50)/3 = 116.
        double saturation = maximum == 0 ? 0 : (maximum - minimum) / maximum;
        int gray = (color.R + color.G + color.B) / 3;
        var displayed = DisplayPoint(point);
        // Very bright colors (brightness above 0.8) get the Header background so text drawn in
        // that color stays visible.
        var item = new ListViewItem(["■", $"{displayed.X}, {displayed.Y}", Rgb(color), $"{color.GetHue():0.#}° / {saturation * 100:0}% / {maximum * 100 / 255:0}%", gray.ToString(), Rgb(delta)])
        {
            UseItemStyleForSubItems = false,
            ForeColor = color,
            BackColor = color.GetBrightness() > .8f ? Header : Paper
        };
        sampled.Add(point);
        samples.Items.Add(item);
        item.EnsureVisible();
        // The newest sample becomes the color input, which queues a preview through TextChanged.
        colorInput.Text = $"{Rgb(color)}-000000";
        SetStatus($"已取色 #{Rgb(color)}。双击取样列表可重新选为前景色。");
    }

    private static string Rgb(Color value) => $"{value.R:X2}{value.G:X2}{value.B:X2}";

    private void ClearSamples()
    {
        sampled.Clear();
        samples.Items.Clear();
        SetStatus("已清空取样。");
    }

    private void CopyPoints()
    {
        if (sampled.Count == 0)
            throw new InvalidOperationException("请先在原图取色。");
        var anchor = sampled[0];
        // Offsets are relative to the first sample, as "dx|dy|RRGGBB" joined by commas: anchor
        // (10,20) and point (13,18) give "3|-2|…". With a single sample the offset line is left
        // out.
        string offsets = string.Join(',', sampled.Skip(1).Select(point => $"{point.X - anchor.X}|{point.Y - anchor.Y}|{Rgb(image!.GetPixel(point.X, point.Y))}"));
        string text = $"首点 {Rgb(image!.GetPixel(anchor.X, anchor.Y))}" + (offsets.Length > 0 ? Environment.NewLine + $"偏移 {offsets}" : "");
        Clipboard.SetText(text);
        output.Text = text;
        SetStatus("已复制首点颜色和多点偏移。");
    }

    private void CopyAverage()
    {
        if (sampled.Count == 0)
            throw new InvalidOperationException("请先在原图取色。");
        var colors = sampled.Select(point => image!.GetPixel(point.X, point.Y)).ToArray();
        // Channel means are rounded with Math.Round's default to-even rule, so values 11 and 12
        // average to 11.5 and give 12, while 12.5 would also give 12.
        var average = Color.FromArgb((int)Math.Round(colors.Average(value => value.R)), (int)Math.Round(colors.Average(value => value.G)), (int)Math.Round(colors.Average(value => value.B)));
        Clipboard.SetText(Rgb(average));
        SetStatus($"已复制均色 #{Rgb(average)}。");
    }

    private void RunOcr()
    {
        // Match and outlines from a previous find are cleared before recognizing, as OCR shows
        // text only.
        sourceCanvas.Match = null;
        sourceCanvas.Outlines = [];
        string text = RecognizeSelection();
        output.Text = string.IsNullOrEmpty(text) ? "选区内未识别到文字。" : text;
        SetStatus("OCR 测试完成。");
    }

    private void RunFindText()
    {
        ShowMatch("找字", FindRecognizedText());
    }

    private void RunFindColor()
    {
        ShowMatch("找色", vision.FindRecognitionColor(SelectedArea(), colorInput.Text.Trim(), Similarity));
    }

    private void RunFindImage()
    {
        // The selection is checked before the dialog, so without an image no file is asked for;
        // cancelling the dialog changes nothing.
        var area = SelectedArea();
        using OpenFileDialog dialog = new() { Title = "选择找图模板", Filter = "图片|*.png;*.bmp;*.jpg;*.jpeg" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        var match = vision.FindImage(area, dialog.FileName, Similarity, "000000");
        ShowMatch("找图", match);
    }
}
