/*
 * Tool windows and event handlers for the workbench form: a recognition-settings dialog, a
 * gray-rule parser, launchers for the search, word-group, template-editor, system-font and help
 * dialogs, the image and view drop-down menus, a refresh button, image loading and saving, and the
 * form's small event handlers. Most dialogs read the form's shared state (image, selection,
 * colorInput, similarityInput) when they open and write results back to form fields only after
 * they close. Handlers that change preview inputs call QueuePreview, and each preview timer tick
 * stops the timer before UpdateMask runs. RememberSource must record a reload delegate before the
 * refresh button is enabled.
 */
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using DesktopAutomation;

namespace DesktopAutomation.Workbench;

internal sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// Builds a modal dialog that edits the form's color expression, background flag, dot-matrix
    /// similarity and precise flag. Nothing on the form changes unless Apply succeeds.
    /// </summary>
    private void OpenRecognitionSettings()
    {
        using var dialog = new Form { Text = "识别设置", Font = Font, BackColor = Paper, ForeColor = Ink, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(590, 347), AutoScaleMode = AutoScaleMode.Dpi };
        var grid = Rows(34, 34, 31, 44, 31, 34, -1, 40); grid.Padding = new Padding(14, 7, 14, 0); dialog.Controls.Add(grid);
        var mode = Columns(72, 135, -1);
        var format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, AccessibleName = "识别颜色模式" }; format.Items.AddRange(new object[] { "RGB", "HSV", "灰度" });
        var background = new CheckBox { Text = "背景色识别", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(12, 0, 0, 0) };
        mode.Controls.Add(Caption("颜色模式"), 0, 0); mode.Controls.Add(format, 1, 0); mode.Controls.Add(background, 2, 0); grid.Controls.Add(mode, 0, 0);
        var color = new TextBox { Text = colorInput.Text, Dock = DockStyle.Fill, AccessibleName = "识别颜色" };
        var text = Columns(72, -1);
        text.Controls.Add(Caption("颜色表达式"), 0, 0); text.Controls.Add(color, 1, 0); grid.Controls.Add(text, 0, 1);
        var colorHint = Caption(""); grid.Controls.Add(colorHint, 0, 2);
        var grayValues = Columns(72, -1, 40, 41, 65);
        var gray = new TrackBar { AccessibleName = "灰度颜色", Dock = DockStyle.Fill, AutoSize = false, Maximum = 255, TickStyle = TickStyle.None, SmallChange = 1, LargeChange = 16 };
        var grayValue = Caption(""); var tolerance = new NumericUpDown { AccessibleName = "灰度容差", Maximum = 255, Width = 59, Margin = new Padding(0), Anchor = AnchorStyles.Left };
        grayValues.Controls.Add(Caption("灰度颜色"), 0, 0); grayValues.Controls.Add(gray, 1, 0); grayValues.Controls.Add(grayValue, 2, 0); grayValues.Controls.Add(Caption("容差"), 3, 0); grayValues.Controls.Add(tolerance, 4, 0); grid.Controls.Add(grayValues, 0, 3);
        var similarity = new NumericUpDown { AccessibleName = "点阵相似度", Minimum = similarityInput.Minimum, Maximum = similarityInput.Maximum, Value = similarityInput.Value, DecimalPlaces = similarityInput.DecimalPlaces, Increment = similarityInput.Increment, Width = 62, Margin = new Padding(0), Anchor = AnchorStyles.Left };
        var similarityRow = Columns(72, 76, -1);
        similarityRow.Controls.Add(Caption("点阵相似度"), 0, 0); similarityRow.Controls.Add(similarity, 1, 0);
        var precise = new CheckBox { Text = "精准识别", Checked = preciseRecognition, AutoSize = true, Anchor = AnchorStyles.Left };
        similarityRow.Controls.Add(precise, 2, 0); grid.Controls.Add(similarityRow, 0, 4);
        grid.Controls.Add(Caption("点阵相似度越接近 1.00，字形越要接近字库。HSV 和灰度的像素色差由表达式决定。"), 0, 5);
        grid.Controls.Add(Caption("精准识别按词组测试中的行列间距分割区域，匹配时使用上方的点阵相似度。"), 0, 6);
        // drafts holds one expression per color mode, indexed by format.SelectedIndex (0 RGB, 1
        // HSV, 2 gray), so switching modes and back restores what was typed. The seeds show each
        // syntax, e.g. "#70-10" is gray 70 with tolerance 10.
        var examples = new[] { "9F2E3F-030303", "20.30.40-2.5.5", "#70-10" };
        var drafts = new[] { "000000-000000", examples[1], examples[2] };
        // changing is a reentrancy guard: while it is true, programmatic writes to the text box,
        // combo box, track bar or tolerance do not overwrite drafts or rebuild the gray
        // expression.
        bool changing = false;
        color.TextChanged += (_, _) => { if (changing) return; drafts[format.SelectedIndex] = color.Text.Trim(); QueuePreview(); };
        // Switching mode loads that mode's draft; for gray it also parses the draft into the track
        // bar and tolerance. An unparsable gray draft such as "abc" leaves both at 0, and the sync
        // that follows outside the guard rewrites the text to "#0".
        format.SelectedIndexChanged += (_, _) => { if (changing) return; changing = true; try { color.Text = drafts[format.SelectedIndex]; if (format.SelectedIndex == 2) { gray.Value = TryReadGrayRule(color.Text, out var g, out var t) ? g : 0; tolerance.Value = t; } } finally { changing = false; } SyncGrayFromRule(gray, tolerance, true); QueuePreview(); };
        background.CheckedChanged += (_, _) => QueuePreview();
        gray.ValueChanged += (_, _) => { if (!changing) SyncGrayFromRule(gray, tolerance, true); };
        tolerance.ValueChanged += (_, _) => { if (!changing) SyncGrayFromRule(gray, tolerance, true); };
        // The initial load runs under the guard so that setting the combo box and text does not
        // trigger the handlers above.
        changing = true; try { ReadRecognitionSettings(); } finally { changing = false; }
        var actions = Flow(); actions.FlowDirection = FlowDirection.RightToLeft;
        // When background recognition is checked, the stored value carries the "b@" prefix that the
        // session reads. If validation fails, the dialog stays open because DialogResult is never
        // set. The prefixed text is written under the guard so the draft keeps the bare expression.
        var apply = ActionButton("应用", null, true); apply.Click += (_, _) => { var value = background.Checked ? $"b@{color.Text.Trim()}" : color.Text.Trim(); try { ValidateSearchColor(value); } catch (Exception ex) { SetStatus(ex.Message, true); return; } changing = true; try { color.Text = value; } finally { changing = false; } dialog.DialogResult = DialogResult.OK; };
        var cancel = ActionButton("取消"); cancel.DialogResult = DialogResult.Cancel; actions.Controls.AddRange(new Control[] { cancel, apply }); grid.Controls.Add(actions, 0, 7);
        // Cancel or closing the window returns here without changing any form field.
        dialog.AcceptButton = apply; dialog.CancelButton = cancel; if (dialog.ShowDialog(this) != DialogResult.OK) return;
        preciseRecognition = precise.Checked;
        configuredRecognition = true;
        similarityInput.Value = similarity.Value;
        // colorInput receives the text with any "b@" prefix. ReadRecognitionSettings strips it
        // off again.
        colorInput.Text = color.Text.Trim(); QueuePreview(); SetStatus(preciseRecognition ? "已应用颜色与精准识别设置。" : "已应用颜色与常规识别设置。");
        // Shows the gray row only in gray mode and labels the track bar in hex, e.g. 70 shows as
        // "#46". When sync is true in gray mode, it rebuilds the expression in decimal.
        void SyncGrayFromRule(TrackBar trackGray, NumericUpDown trackTolerance, bool sync)
        {
            grayValue.Text = $"#{trackGray.Value:x2}"; grayValues.Visible = format.SelectedIndex == 2;
            // A zero tolerance is left out: gray 70 with tolerance 0 gives "#70", and with
            // tolerance 10 gives "#70-10".
            var expression = trackTolerance.Value == 0 ? $"#{trackGray.Value}" : $"#{trackGray.Value}-{trackTolerance.Value}";
            // The text is written only when it differs, so an unchanged value queues no preview.
            // drafts[2] is set directly because the guarded write skips the TextChanged handler
            // that normally stores it.
            if (format.SelectedIndex == 2 && sync && color.Text != expression) { changing = true; try { color.Text = expression; } finally { changing = false; } drafts[2] = expression; QueuePreview(); }
        }
        // Splits the form's current expression into background flag, mode and text. The sync call
        // passes false so that loading never rewrites the expression.
        void ReadRecognitionSettings()
        {
            // The prefix check ignores case: "B@#70-10" gives background true and colorValue
            // "#70-10".
            var expression = colorInput.Text.Trim(); var backgroundColor = expression.StartsWith("b@", StringComparison.OrdinalIgnoreCase); var colorValue = backgroundColor ? expression[2..].Trim() : expression;
            // Mode is inferred in order: a valid gray rule selects gray, any '.' selects HSV (e.g.
            // "20.30.40-2.5.5"), and anything else selects RGB (e.g. "9F2E3F-030303").
            if (TryReadGrayRule(colorValue, out int trackGray, out int trackTolerance)) { format.SelectedIndex = 2; gray.Value = trackGray; tolerance.Value = trackTolerance; }
            else if (colorValue.Contains('.')) { format.SelectedIndex = 1; }
            else { format.SelectedIndex = 0; }
            color.Text = colorValue; drafts[format.SelectedIndex] = colorValue;
            // The similarity value is clamped into the copy's range before assignment.
            background.Checked = backgroundColor; similarity.Value = Math.Max(similarity.Minimum, Math.Min(similarity.Maximum, similarityInput.Value)); SyncGrayFromRule(gray, tolerance, false);
        }
    }

    /// <summary>
    /// Parses "#gray" or "#gray-tolerance", where each part is 0–255 in plain decimal digits. "#70"
    /// gives (70, 0), "#70-10" gives (70, 10), while "#256", "#-5", "#1-2-3" and "#" fail. Both
    /// outputs are 0 whenever it returns false before a value is read.
    /// </summary>
    private static bool TryReadGrayRule(string expression, out int gray, out int tolerance)
    {
        gray = tolerance = 0;
        if (!expression.StartsWith('#')) return false;
        var parts = expression[1..].Split('-', StringSplitOptions.TrimEntries);
        // NumberStyles.None admits digits only, so signs, hex and inner spaces fail, and byte
        // limits the value to 255. TrimEntries has already removed spaces around the '-'.
        if (parts.Length > 2 || !byte.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var valueGray)) return false;
        gray = valueGray; if (parts.Length == 1) return true;
        if (!byte.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var valueTolerance)) return false; tolerance = valueTolerance; return true;
    }

    /// <summary>
    /// Runs the search dialog with the live preview paused. Afterwards it keeps the dialog's
    /// settings and, if a hit was marked, draws it on the source canvas.
    /// </summary>
    private void OpenSearchDialog()
    {
        var area = SelectedArea();
        // SelectedArea runs before this check, so its own checks come first.
        if (capturing) throw new InvalidOperationException("正在抓图，请在完成后再搜索。");
        using var dialog = new SearchDialog(this, area);
        previewTimer.Stop();
        try
        {
            dialog.ShowDialog(this);
        }
        finally
        {
            // The preview is requeued in finally, so it resumes even if the dialog throws.
            QueuePreview();
        }
        searchSettings = dialog.Settings;
        // A hit without bounds clears the outlines but still sets the match point. The status
        // shows the point converted by DisplayPoint.
        var hit = dialog.MarkedHit; if (hit is null) return; sourceCanvas.Outlines = hit.Bounds is { } bounds ? new[] { bounds } : Array.Empty<Rectangle>(); sourceCanvas.Match = hit.Origin; var point = DisplayPoint(hit.Origin); SetStatus($"已标记{CoordinateLabel}坐标 {point.X},{point.Y}。");
    }

    /// <summary>
    /// Drop-down button whose menu opens just below it. Save and edit are enabled only while an
    /// image is loaded, checked each time the menu opens.
    /// </summary>
    private Control CreateImageTools()
    {
        var button = ActionButton("图片工具 ▾", null, false, true);
        var menu = new ContextMenuStrip();
        var save = menu.Items.Add("保存整图", null, (_, _) => RunAction(SaveWholeImage));
        menu.Items.Add("从剪贴板载入", null, (_, _) => RunAction(PasteSourceImage));
        var edit = menu.Items.Add("编辑透明模板", null, (_, _) => RunAction(EditTemplate));
        menu.Opening += (_, _) => save.Enabled = edit.Enabled = image is not null;
        button.ContextMenuStrip = menu;
        // The menu is disposed together with the button.
        button.Disposed += (_, _) => menu.Dispose();
        button.Click += (_, _) => menu.Show(button, new Point(0, button.Height));
        return button;
    }

    private Control CreateViewTools()
    {
        var button = ActionButton("视图 ▾", null, false, true);
        var menu = new ContextMenuStrip();
        var title = new ToolStripMenuItem("隐藏标题栏") { ShortcutKeyDisplayString = "Ctrl+Shift+H" };
        title.Click += (_, _) => ToggleTitleBar();
        menu.Items.Add(title);
        menu.Items.Add("熊猫插件帮助", null, (_, _) => OpenWorkbenchHelp());
        // The check mark is read from hideTitle each time the menu opens, so it also reflects
        // toggles made with the shortcut.
        menu.Opening += (_, _) => title.Checked = hideTitle;
        button.ContextMenuStrip = menu;
        button.Disposed += (_, _) => menu.Dispose();
        button.Click += (_, _) => menu.Show(button, new Point(0, button.Height));
        return button;
    }

    private Button CreateRefreshSource()
    {
        // Kept in a field so RememberSource can enable or disable it later. It starts disabled
        // until a source is remembered.
        refreshSourceButton = ActionButton("刷新", null, false, true);
        refreshSourceButton.AccessibleName = "刷新当前图片";
        refreshSourceButton.Enabled = false;
        refreshSourceButton.Click += async (_, _) => await RefreshImage();
        return refreshSourceButton;
    }

    /// <summary>
    /// Stores how to reload the current image. A null delegate disables the refresh button.
    /// </summary>
    private void RememberSource(Func<Task>? refresh)
    {
        refreshSource = refresh;
        if (refreshSourceButton is not null) refreshSourceButton.Enabled = refresh is not null;
    }

    private Task RefreshSource()
    {
        return refreshSource?.Invoke() ?? Task.CompletedTask;
    }

    private void LoadImageFile(string path)
    {
        using var stream = File.OpenRead(path);
        // The stream and the loaded image are both disposed on return, so anything LoadImage keeps
        // must be its own copy. The last argument makes GDI+ validate the image data.
        using var loaded = Image.FromStream(stream, false, true);
        LoadImage(loaded, Path.GetFileName(path));
        // The refresh delegate re-reads the same path, so refreshing picks up changes made to the
        // file on disk.
        RememberSource(() => { LoadImageFile(path); return Task.CompletedTask; });
    }

    private void PasteSourceImage()
    {
        // Clipboard.GetImage returns null when the clipboard holds no image, which becomes the
        // error message here.
        using var loaded = Clipboard.GetImage() ?? throw new InvalidOperationException("先复制一张图片，再从剪贴板载入。");
        LoadImage(loaded, "剪贴板图片");
    }

    private void SaveWholeImage()
    {
        if (image is null) throw new InvalidOperationException("先打开或抓取一张图片。");
        using var dialog = new SaveFileDialog { Title = "保存整图", Filter = "PNG 图片|*.png|BMP 图片|*.bmp", DefaultExt = "png", FileName = "整图.png" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Only a ".bmp" extension, in any case, selects BMP. Any other name, such as "a.jpg", is
        // written as PNG data.
        var format = Path.GetExtension(dialog.FileName).Equals(".bmp", StringComparison.OrdinalIgnoreCase) ? System.Drawing.Imaging.ImageFormat.Bmp : System.Drawing.Imaging.ImageFormat.Png;
        SaveBitmap(dialog.FileName, image, format);
        SetStatus("已保存整图 " + Path.GetFileName(dialog.FileName) + "。");
    }

    /// <summary>
    /// Saves to a hidden temp file in the target's directory, then moves it over the target, so a
    /// failed save leaves any existing file untouched. After a successful move the temp file no
    /// longer exists, and File.Delete ignores a missing file.
    /// </summary>
    private static void SaveBitmap(string path, Image bitmap, System.Drawing.Imaging.ImageFormat format)
    {
        var target = Path.GetFullPath(path); var temp = Path.Combine(Path.GetDirectoryName(target)!, $".{Guid.NewGuid():N}.tmp");
        try { bitmap.Save(temp, format); File.Move(temp, target, true); }
        finally { File.Delete(temp); }
    }

    private void EditTemplate()
    {
        SelectedArea();
        // The selection must be at least 2×2 pixels and at most 4,194,304 pixels. 2048×2048 passes
        // and 2049×2048 fails; the long cast keeps the product from overflowing int.
        if (selection.Width < 2 || selection.Height < 2) throw new InvalidOperationException("请先框选宽、高各至少 2 像素的模板。");
        if ((long)selection.Width * selection.Height > 4_194_304) throw new InvalidOperationException("请将模板选区缩小到 419 万像素以内。");
        // The clone is converted to 24-bit RGB, so any alpha in the source is dropped before
        // editing.
        using var original = image!.Clone(selection, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var dialog = new TemplateEditorDialog(this, original);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Switches between a borderless and a sizable frame. The bounds are saved first and restored
    /// only for a normal window, so the outer rectangle stays put while maximized or minimized
    /// windows keep their state.
    /// </summary>
    private void ToggleTitleBar()
    {
        hideTitle = !hideTitle;
        var bounds = Bounds;
        var state = WindowState;
        FormBorderStyle = hideTitle ? FormBorderStyle.None : FormBorderStyle.Sizable;
        if (state == FormWindowState.Normal) Bounds = bounds;
        SetStatus(hideTitle ? "已隐藏标题栏。按 Ctrl+Shift+H 恢复。" : "已恢复标题栏。");
    }

    private void OpenWorkbenchHelp()
    {
        using var dialog = new Form { Text = "熊猫插件帮助", Font = Font, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(565, 286), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.FixedDialog, BackColor = Paper, ForeColor = Ink };
        var grid = Rows(-1, 38); grid.Padding = new Padding(12); dialog.Controls.Add(grid);
        // The five help paragraphs are separated by blank lines in a read-only scrolling box.
        var text = new TextBox { Text = string.Join(Environment.NewLine + Environment.NewLine, "抓图  Ctrl+1 抓取已选窗口，Ctrl+Shift+1 打开浮动框。剪贴板已有图片时，可从「图片工具」载入。", "取色  Ctrl+F1 取屏幕像素，原图中 Ctrl+点击取样。浮动抓图菜单可另读当前光标的图形和热点。", "模板  在原图框选目标，点「保存选区」导出原色图。用「图片工具」里的编辑器制作透明找图模板。", "字库  框选并提取字形，双击字库行编辑点阵，Ctrl+S 保存当前槽位。", "显示  Ctrl+Shift+H 隐藏或恢复标题栏。"), Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
        grid.Controls.Add(text, 0, 0);
        var actions = Flow(); actions.FlowDirection = FlowDirection.RightToLeft;
        var close = ActionButton("关闭", null, false, true); close.DialogResult = DialogResult.OK; actions.Controls.Add(close);
        // Making close the cancel button lets Esc dismiss the dialog.
        grid.Controls.Add(actions, 0, 1); dialog.CancelButton = close; dialog.ShowDialog(this);
    }

    private void AddSystemFontGlyphs()
    {
        using var dialog = new SystemFontDialog(glyphInput.Text);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // AddDistinctGlyphs returns how many entries were new. Duplicates keep their existing
        // label, so with 5 entries and 3 added the status reports 2 skipped.
        var added = vision.AddDistinctGlyphs(dialog.Entries);
        if (added == 0) { SetStatus("所选点阵均已存在，已保留字库中的原标签。"); return; }
        // The library is marked dirty only when at least one glyph was added.
        dirty = true; RefreshGlyphs(vision.GetGlyphs().Count - 1);
        var skipped = dialog.Entries.Count - added;
        SetStatus(skipped == 0 ? $"已将 {added} 个系统字体字形加入当前字库。" : $"已加入 {added} 个系统字体字形，{skipped} 个重复点阵保留原标签。");
    }

    /// <summary>
    /// Opens the word-group tester on a 24-bit copy of the selection. However the dialog closes,
    /// all its gap, spacing, line-height and recognition values are copied back; the decimal inputs
    /// are truncated to int.
    /// </summary>
    private void OpenWordGroups()
    {
        var area = SelectedArea();
        if (capturing) throw new InvalidOperationException("正在抓图，完成后即可测试新选区。");
        using var bitmap = image!.Clone(selection, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var dialog = new WordGroupDialog(this, bitmap, area);
        dialog.ShowDialog(this);
        wordRowGap = (int)dialog.RowGap.Value;
        wordColumnGap = (int)dialog.ColumnGap.Value;
        useWordGapsForExtraction = dialog.ApplyToExtraction.Checked;
        wordSpacing = dialog.Spacing;
        wordLineHeight = (int)dialog.LineHeight.Value;
        preciseRecognition = dialog.Precise.Checked;
        configuredRecognition = dialog.Configured;
    }

    /// <summary>
    /// Fixed palette used by the form's dialogs, e.g. Paper as the dialog background and Ink as its
    /// text color.
    /// </summary>
    private static readonly Color Paper = Color.FromArgb(245, 247, 249);
    private static readonly Color Ink = Color.FromArgb(26, 42, 55);
    private static readonly Color Subtle = Color.FromArgb(79, 101, 118);
    private static readonly Color Line = Color.FromArgb(216, 225, 231);
    private static readonly Color Accent = Color.FromArgb(0, 105, 107);
    private static readonly Color Header = Color.FromArgb(20, 39, 54);

    private void OnCaptureTimer(object? _, EventArgs __)
    {
        RefreshWindows(true);
    }

    /// <summary>
    /// Stopping the timer first means each queued preview runs UpdateMask once per tick rather than
    /// repeatedly.
    /// </summary>
    private void OnSourcePreview(object? _, EventArgs __)
    {
        previewTimer.Stop();
        UpdateMask();
    }

    private void OnPointerMoved(Point point)
    {
        lastPointer = point;
        UpdatePointerInfo();
    }

    private void OnPointerLeft(object? _, EventArgs __)
    {
        // A null lastPointer tells UpdatePointerInfo that the pointer is off the canvas.
        lastPointer = null;
        UpdatePointerInfo();
    }

    private void OnPickModeChanged(object? _, EventArgs __)
    {
        sourceCanvas.PickPixel = pickPixels.Checked;
    }

    private void OnPreviewInputChanged(object? _, EventArgs __)
    {
        QueuePreview();
    }

    private void OnPreviewSettingChanged(object? _, EventArgs __)
    {
        QueuePreview();
    }

    private void OnGlyphPreviewChanged(object? _, EventArgs __)
    {
        UpdateGlyphPreview();
    }

    private void OnGlyphDoubleClick(object? _, EventArgs __)
    {
        RunAction(OpenGlyphEditor);
    }

    private void OnGlyphKeyDown(object? _, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Delete) return;
        RunAction(RemoveSelectedGlyph);
        // Suppressing the key stops the Delete from reaching the list as well.
        e.SuppressKeyPress = true;
    }

    private void OnSampleSelected(object? _, EventArgs __)
    {
        // Only the first selected sample is used, and nothing happens when no image is loaded.
        if (samples.SelectedIndices.Count == 0 || image is null) return;
        var point = sampled[samples.SelectedIndices[0]];
        // The "-000000" suffix gives the sampled color an exact-match tolerance, in the same form
        // as the RGB default draft.
        colorInput.Text = Rgb(image.GetPixel(point.X, point.Y)) + "-000000";
    }

    private void OnLabelKeyDown(object? _, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        RunAction(() => AddGlyphs(false));
        e.SuppressKeyPress = true;
    }

    /// <summary>
    /// Application-wide message filter that reports key-down and system-key-down messages
    /// (WM_KEYDOWN 0x0100, WM_SYSKEYDOWN 0x0104) aimed at any control of one form. It never
    /// consumes a message. Attach must run on the UI thread, and Dispose removes the filter.
    /// </summary>
    private sealed class FocusedKeyObserver : IMessageFilter, IDisposable
    {
        private readonly Form owner;
        private readonly Action<Keys> observe;

        public FocusedKeyObserver(Form owner, Action<Keys> observe)
        {
            this.owner = owner;
            this.observe = observe;
        }

        public bool PreFilterMessage(ref Message m)
        {
            var down = m.Msg is 0x0100 or 0x0104;
            // FindForm returns the form that directly holds the control, so keys typed inside
            // another dialog are not reported for owner.
            var target = Control.FromChildHandle(m.HWnd)?.FindForm();
            if (!down || target != owner) return false;
            // The low 16 bits of wParam hold the virtual-key code, which maps directly onto Keys
            // without modifiers.
            observe(unchecked((Keys)((long)m.WParam & 0xFFFF)));
            return false;
        }

        public void Dispose()
        {
            Application.RemoveMessageFilter(this);
        }

        public void Attach()
        {
            Application.AddMessageFilter(this);
        }
    }

    private sealed partial class FloatingCaptureDialog : Form
    {
        private bool running;

        /// <summary>
        /// CapturedArea and Frame have private setters, so only the dialog itself sets them.
        /// </summary>
        public Rectangle CapturedArea { get; private set; }
        public Bitmap? Frame { get; private set; }
    }
}
