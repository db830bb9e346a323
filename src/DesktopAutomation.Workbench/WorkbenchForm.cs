/*
 * This part of the workbench form covers the floating-frame capture, a window-handle property
 * dialog, a key-code tester, coordinate display modes, and the color sampling and conversion
 * dialogs. Capture paths share the `capturing` flag and `floatingArea`. They hide the form by
 * setting its opacity to zero, load the frame through `LoadCapturedImage`, and register a
 * re-capture callback through `RememberSource`. Coordinate text for the selection, the sampled
 * points and the pointer all passes through `DisplayPoint`, so changing the mode or
 * `imageScreenOrigin` rewrites every shown coordinate. The color tools read `colorInput`, the
 * pointer pixel or the selection, and hand a `ColorValues` to a modal converter dialog.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DesktopAutomation.Workbench;

sealed partial class WorkbenchForm : Form {
    /// <summary>
    /// The last rectangle chosen in the floating dialog, reused for re-capture. It stays null until
    /// the first successful floating capture, and while null the "重抓上次区域" menu item is disabled.
    /// </summary>
    Rectangle? floatingArea;
    readonly ComboBox coordinateModes = new();
    /// <summary>
    /// The screen position of the image's top-left pixel when it is known. While it is non-null,
    /// `UpdateCoordinateModes` offers a third "屏幕" mode that adds this offset.
    /// </summary>
    Point? imageScreenOrigin;
    /// <summary>
    /// The pointer position in image pixels. It can lie outside the current image, so every reader
    /// checks it against the image bounds before calling `GetPixel`.
    /// </summary>
    Point? lastPointer;
    const int MaxImagePixels = 16_777_216;
    readonly ImageVisionSession vision = new();
    readonly System.Windows.Forms.Timer previewTimer = new() { Interval = 150 };
    readonly List<Point> sampled = [];
    Bitmap? image;
    Rectangle selection;
    bool dirty;
    string? dictionaryPath;
    /// <summary>
    /// True while a capture is running. `OpenFloatingCapture` throws and `CaptureFloatingArea`
    /// returns early while it is set, so two captures never overlap.
    /// </summary>
    bool capturing;
    Task<(byte[], CaptureBackend, Rectangle?)>? nativeCapture;
    int imageRevision;
    readonly TextBox glyphSearch = new() { Dock = DockStyle.Fill, AccessibleName = "搜索字库", Margin = new Padding(0, 4, 4, 2) };
    IReadOnlyList<GlyphEntry>? glyphEntries = [];
    bool refreshingGlyphs;
    bool updatingDictionarySlot;
    readonly ImageCanvas sourceCanvas = new("打开图片或抓取目标窗口") { SelectableImage = true };
    readonly ImageCanvas maskCanvas = new("选区的二值化结果");
    readonly ImageCanvas glyphCanvas = new("选择字形查看点阵");
    readonly ComboBox windows = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, Margin = new Padding(0, 4, 6, 2) };
    readonly ComboBox backends = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 92, Margin = new Padding(0, 4, 6, 2) };
    readonly TextBox colorInput = new() { Text = "000000-000000", Width = 210, Margin = new Padding(0, 4, 8, 2) };
    readonly NumericUpDown similarityInput = new() {
        Minimum = 0.01M, Maximum = 1.00M, DecimalPlaces = 2, Increment = 0.01M, Value = 1.00M, Width = 62, Margin = new Padding(0, 4, 0, 2)
    };
    readonly CheckBox pickPixels = new() { Text = "取色", AutoSize = true };
    readonly Label sourceInfo = Caption("");
    readonly Label maskInfo = Caption("");
    readonly Label glyphInfo = Caption("");
    readonly Label status = Caption("载入示例或打开图片开始。");
    readonly Label pointerInfo = Caption("");
    readonly ListView samples = ListTable();
    readonly ListView glyphs = ListTable();
    readonly TextBox glyphInput = new() { Dock = DockStyle.Fill, AccessibleName = "字形文字", Margin = new Padding(0, 4, 0, 2) };
    readonly TextBox testInput = new() { Dock = DockStyle.Fill, AccessibleName = "待找文字", Margin = new Padding(0, 4, 6, 2) };
    readonly TextBox output = new() {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White
    };
    readonly CheckBox autoBackup = new() { Text = "自动备份（保存时保留被替换的文件为 .bak）", AutoSize = true, Checked = true };
    Button? captureButton;
    const string ProtectedDictionaryExtension = ".wdict";
    readonly Dictionary<int, DictionarySlotState> dictionarySlots = [];
    ComboBox? dictionarySlotSelector;
    int currentDictionarySlot;
    bool checkingLibraryClose;
    SearchSettings searchSettings;
    /// <summary>
    /// The Windows WM_HOTKEY message id. The modifier flags below are the MOD_CONTROL and
    /// MOD_NOREPEAT values passed to `RegisterHotKey`.
    /// </summary>
    const int HotkeyMessage = 0x0312;
    const int ScreenSampleHotkey = 14359;
    const uint HotkeyControl = 0x0002;
    const uint HotkeyNoRepeat = 0x4000;
    /// <summary>
    /// The CLR_INVALID value that GDI `GetPixel` returns when it cannot read a pixel.
    /// </summary>
    const uint InvalidPixel = 0xFFFF_FFFF;
    Button? activeWindowPicker;
    nint hotkeyWindow;
    Label? screenSampleInfo;
    Button? screenSampleButton;
    Button? copyScreenSampleButton;
    System.Windows.Forms.Timer? screenSampleTimer;
    string? screenSample;
    bool preciseRecognition;
    bool configuredRecognition;
    int? wordSpacing;
    int wordLineHeight;
    Func<Task>? refreshSource;
    Button? refreshSourceButton;
    bool hideTitle;
    int wordRowGap;
    int wordColumnGap;
    bool useWordGapsForExtraction;

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint CopyIcon(nint icon);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool GetIconInfo(nint icon, out IconInfo info);

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(nint icon);

    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(nint handle);

    [DllImport("user32.dll", ExactSpelling = true)]
    static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll", ExactSpelling = true)]
    static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll", ExactSpelling = true)]
    static extern nint GetDC(nint window);

    [DllImport("user32.dll", ExactSpelling = true)]
    static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    static extern uint GetPixel(nint dc, int x, int y);

    /// <summary>
    /// The form is made fully transparent while the modal frame is open, so it does not cover the
    /// area being captured. The `finally` block restores the previous opacity even when the user
    /// cancels or an exception is thrown. This method throws instead of waiting if a capture is
    /// already in progress.
    /// </summary>
    void OpenFloatingCapture() {
        if (capturing) {
            throw new InvalidOperationException("正在抓图，完成后可打开浮动框。");
        }
        using var dialog = new FloatingCaptureDialog(floatingArea);
        double previousOpacity = Opacity;
        try {
            Opacity = 0;
            // A frame is loaded only when the dialog returns OK and also supplies a bitmap. Either
            // condition failing leaves the current image untouched.
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Frame is not { } frame) {
                return;
            }
            Rectangle area = dialog.CapturedArea;
            floatingArea = area;
            LoadCapturedImage(frame, "浮动抓图", area.Location);
            // This registers a refresh callback that captures the same rectangle again. `area` is
            // a struct captured by value, so later changes to `floatingArea` do not move this
            // callback.
            RememberSource(() => CaptureFloatingArea(area));
        }
        finally {
            Opacity = previousOpacity;
        }
    }

    /// <summary>
    /// This is the menu handler for re-capturing the last area. It does nothing until a floating
    /// capture has set `floatingArea`.
    /// </summary>
    async void RecaptureFloatingArea(object? sender, EventArgs e) {
        if (floatingArea is { } area) {
            await CaptureFloatingArea(area);
        }
    }

    /// <summary>
    /// The method copies the desktop directly, with no dialog. The 90 ms delay gives the
    /// now-transparent form time to disappear from the screen before the copy. `IsDisposed` is
    /// checked after the await because the form may have closed during the delay.
    /// </summary>
    async Task CaptureFloatingArea(Rectangle area) {
        if (capturing) {
            return;
        }
        capturing = true;
        double previousOpacity = Opacity;
        try {
            Opacity = 0;
            await Task.Delay(90);
            if (IsDisposed) return;
            // `frame` is disposed when this block ends, which is after `LoadCapturedImage` has
            // returned.
            using var frame = FloatingCaptureDialog.CopyDesktop(area);
            LoadCapturedImage(frame, "重抓上次浮动区域", area.Location);
            RememberSource(() => CaptureFloatingArea(area));
        }
        catch (Exception error) when (IsExpected(error)) {
            SetStatus(error.Message, true);
        }
        finally {
            capturing = false;
            // The opacity is restored only on a live form. Setting it on a disposed form would
            // fail inside the `finally` block.
            if (!IsDisposed) {
                Opacity = previousOpacity;
            }
        }
    }

    Control CreateCaptureTools() {
        // This is a drop-down-style button. A click shows its context menu directly below it, and
        // the menu is disposed together with the button.
        var button = ActionButton("浮动抓图 ▾", null, false, true);
        button.AccessibleName = "浮动抓图";
        var menu = new ContextMenuStrip();
        menu.Items.Add("打开浮动框").Click += (_, _) => RunAction(OpenFloatingCapture);
        ToolStripItem refresh = menu.Items.Add("重抓上次区域");
        refresh.Click += RecaptureFloatingArea;
        menu.Items.Add("测试按键码").Click += (_, _) => TestKeyCode();
        menu.Items.Add("抓取鼠标特征", null, (_, _) => OpenCursorShape());
        // The enabled state of the re-capture item is recomputed each time the menu opens. It
        // needs a remembered area and no capture currently running.
        menu.Opening += (_, _) => refresh.Enabled = floatingArea != null && !capturing;
        button.ContextMenuStrip = menu;
        button.Disposed += (_, _) => menu.Dispose();
        button.Click += (_, _) => menu.Show(button, new Point(0, button.Height));
        return button;
    }

    /// <summary>
    /// The method builds a modal dialog for inspecting a window by handle. The controls and the
    /// owner are handed to a `WindowHandleLookup`, which handles the input, hex toggle, lookup and
    /// "use" events. The input is prefilled with the selected target window's handle, and one
    /// lookup runs before the dialog is shown so the text box opens already filled.
    /// </summary>
    void OpenWindowProperties() {
        using var dialog = new Form {
            Text = "目标窗口属性", Font = Font,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(540, 330), MinimizeBox = false,
            MaximizeBox = false, ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            BackColor = Paper, ForeColor = Ink
        };
        var root = Rows(34, -1, 38);
        root.Padding = new Padding(12);
        dialog.Controls.Add(root);
        var query = Columns(54, -1, 86, 78);
        query.Controls.Add(Caption("句柄"), 0, 0);
        var input = new TextBox { Dock = DockStyle.Fill, AccessibleName = "窗口句柄", Margin = new Padding(0, 4, 6, 2) };
        query.Controls.Add(input, 1, 0);
        var hexadecimal = new CheckBox { Text = "16进制", AutoSize = true, Margin = new Padding(3, 7, 0, 0) };
        query.Controls.Add(hexadecimal, 2, 0);
        var lookup = ActionButton("查看属性", null, false, true);
        query.Controls.Add(lookup, 3, 0);
        root.Controls.Add(query, 0, 0);
        var data = new TextBox {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            BackColor = Color.White, Margin = new Padding(0, 4, 0, 4), ScrollBars = ScrollBars.Vertical
        };
        root.Controls.Add(data, 0, 1);
        var actions = Flow();
        actions.FlowDirection = FlowDirection.RightToLeft;
        var close = ActionButton("关闭", null, false, true);
        close.DialogResult = DialogResult.Cancel;
        var use = ActionButton("设为抓图目标", null, true, false);
        actions.Controls.Add(close);
        actions.Controls.Add(use);
        root.Controls.Add(actions, 0, 2);
        // Enter runs the lookup and Esc closes the dialog.
        dialog.AcceptButton = lookup;
        dialog.CancelButton = close;
        var handleLookup = new WindowHandleLookup {
            use = use, input = input, hexadecimal = hexadecimal, data = data, owner = this, dialog = dialog
        };
        input.TextChanged += handleLookup.OnInputChanged;
        hexadecimal.CheckedChanged += handleLookup.OnHexadecimalChanged;
        lookup.Click += handleLookup.OnLookUpClick;
        use.Click += handleLookup.OnUseClick;
        if (windows.SelectedItem is WindowChoice { Handle: not 0 } current) {
            // The handle is written with a "0x" prefix, so `ParseWindowHandle` reads it as hex
            // whatever the 16进制 box says. For example, handle 4660 becomes "0x1234".
            input.Text = $"0x{(long)current.Handle:X}";
        }
        handleLookup.LookUp();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// The input is trimmed, and a "0x"/"0X" prefix forces hex and is stripped before parsing.
    /// Without a prefix, the text is hex only when `interpretAsHex` is set. `NumberStyles.None`
    /// accepts decimal digits only, with no sign. Text that cannot be parsed, a bare "0x", or a
    /// value above `nint.MaxValue` all yield 0. For example, "0x1A" gives 26, while "1A" with
    /// `interpretAsHex` false gives 0.
    /// </summary>
    static nint ParseWindowHandle(string value, bool interpretAsHex = false) {
        value = value.Trim();
        bool explicitHexadecimal = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        NumberStyles style = explicitHexadecimal || interpretAsHex
            ? NumberStyles.AllowHexSpecifier
            : NumberStyles.None;
        return ulong.TryParse(explicitHexadecimal ? value.AsSpan(2) : value, style,
                   CultureInfo.InvariantCulture, out ulong handle) && handle <= (ulong)nint.MaxValue
            ? (nint)handle
            : 0;
    }

    /// <summary>
    /// The method opens a small modal dialog that reports the last key pressed while it has focus.
    /// `FocusedKeyObserver` is attached before the dialog is shown and disposed after it closes.
    /// The copy button stays disabled until the first key arrives.
    /// </summary>
    void TestKeyCode() {
        using var dialog = new Form {
            Text = "测试按键码", Font = Font, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(390, 149), MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.FixedDialog
        };
        var layout = Rows(32, 35, 36);
        layout.Padding = new Padding(12);
        dialog.Controls.Add(layout);
        layout.Controls.Add(Caption("将焦点留在此窗，再按下要测试的按键。"), 0, 0);
        var result = Caption("等待按键");
        layout.Controls.Add(result, 0, 1);
        var actions = Flow();
        var copy = ActionButton("复制键码", null, false, false);
        copy.Enabled = false;
        // This local is shared by the observer callback and the copy handler, so "复制键码" always
        // copies the most recent key. For example, pressing A shows "A    65 / 0x41" and copies
        // "65".
        int code = 0;
        copy.Click += (_, _) => RunAction(
            () => Clipboard.SetText(code.ToString(CultureInfo.InvariantCulture)));
        var close = ActionButton("关闭", null, false, false);
        close.Click += (_, _) => dialog.Close();
        actions.Controls.AddRange(new Control[] { copy, close });
        layout.Controls.Add(actions, 0, 2);
        using var observer = new FocusedKeyObserver(dialog, key => {
            code = (int)key;
            result.Text = $"{key}    {code} / 0x{code:X2}";
            copy.Enabled = true;
        });
        observer.Attach();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// This falls back to "原图" when no mode is selected.
    /// </summary>
    string CoordinateLabel => coordinateModes.SelectedItem as string ?? "原图";

    /// <summary>
    /// Index 0 shows image coordinates and index 1 shows coordinates relative to the selection.
    /// Index 2 ("屏幕") exists only while `UpdateCoordinateModes` has added it.
    /// </summary>
    Control CreateCoordinateModes() {
        coordinateModes.Items.AddRange(["原图", "选区相对"]);
        coordinateModes.SelectedIndex = 0;
        coordinateModes.SelectedIndexChanged += (_, _) => UpdateCoordinateViews();
        return coordinateModes;
    }

    /// <summary>
    /// This keeps the "屏幕" item present exactly while `imageScreenOrigin` is known. If that item is
    /// selected when it must go, the selection moves to index 0 first, so `SelectedIndex` never
    /// points at a removed item. That index change also triggers `UpdateCoordinateViews`.
    /// </summary>
    void UpdateCoordinateModes() {
        if (imageScreenOrigin != null && coordinateModes.Items.Count == 2) {
            coordinateModes.Items.Add("屏幕");
        }
        else if (imageScreenOrigin == null && coordinateModes.Items.Count == 3) {
            if (coordinateModes.SelectedIndex == 2) {
                coordinateModes.SelectedIndex = 0;
            }
            coordinateModes.Items.RemoveAt(2);
        }
    }

    /// <summary>
    /// The method converts an image-pixel point to the active mode. With the selection at (10,20)
    /// and the point at (15,25), mode 1 gives (5,5). With the screen origin at (100,200), mode 2
    /// gives (115,225). Mode 2 without an origin falls back to the image coordinates.
    /// </summary>
    Point DisplayPoint(Point original) => coordinateModes.SelectedIndex switch {
        1 => new(original.X - selection.X, original.Y - selection.Y),
        2 when imageScreenOrigin is { } origin => new(original.X + origin.X, original.Y + origin.Y),
        _ => original
    };

    /// <summary>
    /// The readout is cleared when there is no image, no pointer, or the pointer is outside the
    /// image. This keeps `GetPixel` within the bitmap bounds.
    /// </summary>
    void UpdatePointerInfo() {
        if (image == null || lastPointer is not { } position ||
            !new Rectangle(Point.Empty, image.Size).Contains(position)) {
            pointerInfo.Text = "";
            return;
        }
        Point displayed = DisplayPoint(position);
        pointerInfo.Text = $"X {displayed.X}  Y {displayed.Y}   #{Rgb(image.GetPixel(position.X, position.Y))}";
    }

    /// <summary>
    /// The method rewrites every shown coordinate after a mode or selection change. It assumes row
    /// i of `samples` matches `sampled[i]` and that sub-item 1 holds the coordinates.
    /// </summary>
    void UpdateCoordinateViews() {
        if (image == null) return;
        Point displayedSelection = DisplayPoint(selection.Location);
        sourceInfo.Text = $"选区 {displayedSelection.X},{displayedSelection.Y} / {selection.Width} × {selection.Height}";
        for (int i = 0; i < sampled.Count; i++) {
            Point point = DisplayPoint(sampled[i]);
            samples.Items[i].SubItems[1].Text = $"{point.X}, {point.Y}";
        }
        UpdatePointerInfo();
    }

    void OpenColorConversion() => ShowColorConversion(
        ColorValues.FromRgb(ParseSampleColor()), "颜色转换");

    Control CreateColorTools() {
        var button = ActionButton("颜色 ▾", null, false, true);
        button.AccessibleName = "颜色工具";
        var menu = new ContextMenuStrip();
        menu.Items.Add("选区均色", null, (_, _) => RunAction(OpenRegionAverage));
        menu.Items.Add("颜色转换", null, (_, _) => OpenColorConversion());
        button.ContextMenuStrip = menu;
        button.Disposed += (_, _) => menu.Dispose();
        button.Click += (_, _) => menu.Show(button, new Point(0, button.Height));
        return button;
    }

    /// <summary>
    /// The first six characters are read as RGB hex, but only when they are the whole text or are
    /// followed by '-' or '|'. For example, "1A2B3C-000000" gives R 26, G 43, B 60. Otherwise the
    /// method uses the pixel under the pointer if it lies inside the image, and black as the last
    /// resort.
    /// </summary>
    Color ParseSampleColor() {
        string value = colorInput.Text.Trim();
        if (value.Length >= 6 && int.TryParse(value.AsSpan(0, 6), NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out int rgb)
            && (value.Length == 6 || value[6] == '-' || value[6] == '|')) {
            // Six hex digits cannot exceed 0xFFFFFF, so `rgb >> 16` is already within 0–255 and
            // needs no mask.
            return Color.FromArgb(rgb >> 16, rgb >> 8 & 255, rgb & 255);
        }
        if (lastPointer is { } position && image is { } source &&
            new Rectangle(Point.Empty, source.Size).Contains(position)) {
            return source.GetPixel(position.X, position.Y);
        }
        return Color.Black;
    }

    void OpenRegionAverage() {
        SelectedArea();
        // The average is taken over the current `selection` after `SelectedArea` has run, and it
        // reads `image` with a null-forgiving dereference.
        ShowColorConversion(RegionAverage(image!, selection), "选区均色");
    }

    /// <summary>
    /// The selection is cloned into 24-bit RGB so every pixel is exactly three bytes, whatever the
    /// source format. Each channel, and the hue, saturation, brightness and gray value from
    /// `ColorValues.FromRgb`, is summed in a long. Each sum is then divided by the pixel count with
    /// truncation. For example, two pixels with red 255 and 0 average to 127.
    /// </summary>
    static ColorValues RegionAverage(Bitmap source, Rectangle rect) {
        using var cropped = source.Clone(rect, PixelFormat.Format24bppRgb);
        var data = cropped.LockBits(new(Point.Empty, cropped.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        long r = 0, g = 0, b = 0, h = 0, s = 0, v = 0, gl = 0;
        try {
            var row = new byte[cropped.Width * 3];
            for (int y = 0; y < cropped.Height; y++) {
                // Rows are copied one at a time from `Scan0 + y * Stride`, because the stride can
                // include padding beyond `Width * 3` bytes.
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int i = 0; i < row.Length; i += 3) {
                    // 24-bit bitmap rows store each pixel as blue, green, red, so the bytes are
                    // reordered here.
                    Color color = Color.FromArgb(row[i + 2], row[i + 1], row[i]);
                    ColorValues values = ColorValues.FromRgb(color);
                    b += color.B; g += color.G; r += color.R;
                    h += values.Hue; s += values.Saturation;
                    v += values.Brightness; gl += values.Gray;
                }
            }
        }
        finally {
            cropped.UnlockBits(data);
        }
        // The count is computed in long to avoid int overflow on large selections.
        long count = (long)rect.Width * rect.Height;
        return new(Color.FromArgb((int)(r / count), (int)(g / count), (int)(b / count)),
            (int)(h / count), (int)(s / count), (int)(v / count), (int)(gl / count));
    }

    /// <summary>
    /// The method opens the converter dialog seeded with `initial`. When the title is "选区均色", the
    /// RGB box is read-only because the value is a computed average. `ColorValueEditor` reacts to
    /// value and format changes. One `UpdateExpression` call runs before `ShowDialog` so the
    /// expression box is filled on open.
    /// </summary>
    void ShowColorConversion(ColorValues initial, string title) {
        using var dialog = new Form {
            Text = title, Font = Font, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(408, 239), FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            BackColor = Paper, ForeColor = Ink
        };
        var root = Rows(34, 38, 34, 38, 36);
        root.Padding = new Padding(12, 8, 12, 6);
        dialog.Controls.Add(root);
        string original = Rgb(initial.Rgb);
        var value = new TextBox {
            Text = original, AccessibleName = "RGB 色值", Dock = DockStyle.Fill,
            MaxLength = 7, ReadOnly = title == "选区均色", Margin = new Padding(0, 4, 4, 3)
        };
        var swatch = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(4) };
        var first = Columns(82, -1, 90);
        first.Controls.Add(Caption("RGB 色值"), 0, 0);
        first.Controls.Add(value, 1, 0);
        first.Controls.Add(swatch, 2, 0);
        root.Controls.Add(first, 0, 0);
        var description = Caption("");
        root.Controls.Add(description, 0, 1);
        var format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, AccessibleName = "输出颜色格式" };
        format.Items.AddRange(["RGB", "HSV", "灰度"]);
        format.SelectedIndex = 0;
        var second = Columns(82, -1);
        second.Controls.Add(Caption("输出格式"), 0, 0);
        second.Controls.Add(format, 1, 0);
        root.Controls.Add(second, 0, 2);
        var expression = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, AccessibleName = "颜色表达式" };
        root.Controls.Add(expression, 0, 3);
        var actions = Flow();
        actions.Controls.Add(ActionButton("复制", () => {
            Clipboard.SetText(expression.Text);
            SetStatus("颜色表达式已复制。", false);
        }, false, false));
        var apply = ActionButton("填入二值化", null, true, false);
        actions.Controls.Add(apply);
        root.Controls.Add(actions, 0, 4);

        // ColorValueEditor writes the expression for the chosen format; applying fills 前景色.
        var editor = new ColorValueEditor {
            expression = expression, owner = this, dialog = dialog, value = value,
            description = description, swatch = swatch, apply = apply, initial = initial, format = format
        };
        apply.Click += editor.OnApplyClick;
        value.TextChanged += editor.OnValueChanged;
        format.SelectedIndexChanged += editor.OnFormatChanged;
        editor.UpdateExpression();
        dialog.ShowDialog(this);
    }
}
