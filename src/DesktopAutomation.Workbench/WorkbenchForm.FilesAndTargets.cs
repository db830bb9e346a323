/*
 * Handles the workbench's file and target work: saving and opening glyph dictionaries as
 * dot-matrix, text or password-encrypted files, choosing which OCR overload to call from the
 * colour and word settings, picking a capture window by dragging, sampling screen pixels live or
 * through a global Ctrl+F1 hotkey, and saving or loading recognition parameters as JSON. Each
 * successful save or open sets the shared dictionaryPath and dirty fields. The hotkey is
 * registered when the window handle is created and removed when it is destroyed, and WndProc sends
 * its message to TakeScreenSample.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace DesktopAutomation.Workbench;

internal sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// Save As filter for unencrypted dictionaries; the extension the user picks here decides how
    /// WriteDictionary writes the file.
    /// </summary>
    private const string DictionaryFilter = "点阵字库|*.dict|文本字库|*.txt";
    private const string ProtectedDictionaryFilter = "加密字库|*" + ProtectedDictionaryExtension;

    /// <summary>
    /// Saves the active slot to its file, or asks for one when there is none or saveAs is set. A
    /// file ending in .wdict stays encrypted and asks for its password again. Returns false when
    /// the user cancelled.
    /// </summary>
    private bool SaveDictionary(bool saveAs = false, bool showCompletion = true)
    {
        // Save As always opens the unencrypted dialog, but ChooseDictionaryDestination still
        // encrypts if the typed name ends in the protected extension.
        if (saveAs || dictionaryPath is null)
            return ChooseDictionaryDestination(encrypted: false, showCompletion);
        // The encryption mode is inferred from the extension on every save, so a .wdict file is
        // never silently rewritten as plain data.
        var encrypted = dictionaryPath.EndsWith(ProtectedDictionaryExtension, StringComparison.OrdinalIgnoreCase);
        return WriteDictionary(dictionaryPath, encrypted, showCompletion);
    }

    private bool ChooseDictionaryDestination(bool encrypted, bool showCompletion = true)
    {
        // Offers the current file's base name, or a default name for an untitled slot, with the
        // extension matching the mode.
        var name = dictionaryPath is null ? "字库" : Path.GetFileNameWithoutExtension(dictionaryPath);
        using var dialog = new SaveFileDialog
        {
            Title = encrypted ? "加密另存字库" : "另存字库",
            Filter = encrypted ? ProtectedDictionaryFilter : DictionaryFilter,
            DefaultExt = encrypted ? ProtectedDictionaryExtension.TrimStart('.') : "dict",
            FileName = name + (encrypted ? ProtectedDictionaryExtension : ".dict")
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        // Typing the protected extension into the plain dialog is enough to switch the write to
        // encrypted.
        return WriteDictionary(dialog.FileName, encrypted || dialog.FileName.EndsWith(ProtectedDictionaryExtension, StringComparison.OrdinalIgnoreCase), showCompletion);
    }

    private bool WriteDictionary(string path, bool encrypted, bool showCompletion)
    {
        // Stays null for plain saves; when it is set, it selects the encrypted branch below.
        byte[]? sealedBytes = null;
        if (encrypted)
        {
            // The password is asked for before the backup and the write, so cancelling returns
            // false with the target file untouched and dirty unchanged.
            var password = DictionaryPasswordDialog.Ask(this, "加密字库", "设置打开此字库所需的口令。", confirm: true);
            if (password is null) return false;
            sealedBytes = DictionaryProtection.Encrypt(vision.GetGlyphs(), password);
        }
        // 自动备份 keeps the file being replaced beside it as .bak.
        if (autoBackup.Checked && File.Exists(path))
            File.Copy(path, path + ".bak", overwrite: true);
        // Encrypted and .txt files go through WriteReplacing. Any other extension is handed to the
        // session's own SaveDictionary, which writes to the path directly.
        if (sealedBytes is not null)
            WriteReplacing(path, temporary => File.WriteAllBytes(temporary, sealedBytes));
        else if (Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase))
            WriteReplacing(path, temporary => File.WriteAllLines(temporary, vision.GetGlyphs().Select(entry => entry.Data), new UTF8Encoding(false)));
        else
            vision.SaveDictionary(path);
        // Only reached after a successful write; an exception above leaves dictionaryPath and
        // dirty as they were.
        dictionaryPath = path;
        dirty = false;
        RefreshGlyphsPreservingSelection();
        if (showCompletion)
            SetStatus($"已保存槽位 {currentDictionarySlot} 到 {Path.GetFileName(path)}。");
        return true;
    }

    /// <summary>
    /// Writes beside the target and moves over it, as SaveBitmap does.
    /// </summary>
    private static void WriteReplacing(string path, Action<string> write)
    {
        // A full path is needed so GetDirectoryName always yields a directory and the temporary
        // file lands on the target's volume.
        var target = Path.GetFullPath(path);
        // The leading dot and a GUID give a hidden-style, collision-free name beside the target.
        var temporary = Path.Combine(Path.GetDirectoryName(target)!, $".{Guid.NewGuid():N}.tmp");
        // After a successful move the temporary file no longer exists, and File.Delete does
        // nothing for a missing file; after a failed write or move it removes the partial file.
        try { write(temporary); File.Move(temporary, target, true); }
        finally { File.Delete(temporary); }
    }

    private void OpenDictionary()
    {
        // Asked first, so that unsaved changes in the slot can be kept before any dialog appears.
        if (!ConfirmDictionaryChange()) return;
        using var dialog = new OpenFileDialog
        {
            Title = "打开字库",
            Filter = "字库|*.dict;*.txt;*" + ProtectedDictionaryExtension + "|所有文件|*.*"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var path = dialog.FileName;
        // Protected files are decrypted in memory and their glyphs replace the session's; every
        // other file is loaded by the session from its path.
        if (path.EndsWith(ProtectedDictionaryExtension, StringComparison.OrdinalIgnoreCase))
        {
            var password = DictionaryPasswordDialog.Ask(this, "打开加密字库", "输入保存此字库时设置的口令。");
            // A cancelled password prompt returns before the slot or its path changes.
            if (password is null) return;
            vision.ReplaceGlyphs(DictionaryProtection.Decrypt(path, password));
        }
        else
        {
            vision.LoadDictionary(path);
        }
        // changed is false because the slot now matches a file on disk.
        ApplyLoadedDictionary(path, changed: false);
        SetStatus($"已将 {Path.GetFileName(path)} 载入槽位 {currentDictionarySlot}。");
    }

    /// <summary>
    /// Shows the glyphs now in the session as the active slot's dictionary, tied to path. Content
    /// that no file holds yet stays marked as changed.
    /// </summary>
    private void ApplyLoadedDictionary(string? path, bool changed = true)
    {
        // With the default changed true, a null path marks glyphs that exist only in memory as
        // unsaved.
        dictionaryPath = path;
        dirty = changed;
        RefreshGlyphs();
    }

    /// <summary>
    /// HSV, grey and "b@" colours are evaluated by the session's managed mask, and a line
    /// separator after a comma is read there too: only the RecognitionOptions overloads take them.
    /// </summary>
    private static bool UsesAdvancedColor(string color)
    {
        // A comma anywhere already returns true, so the rule tests decide only single-rule
        // strings. For example, "b@ffffff-000000" is true and "ffffff-000000" is false.
        var rule = color.Split(',')[0].Trim();
        return color.Contains(',') || rule.StartsWith("b@", StringComparison.OrdinalIgnoreCase) || rule.Contains('#') || rule.Contains('.');
    }

    /// <summary>
    /// Rebuilt on every read, so it always carries the current field values.
    /// </summary>
    private RecognitionOptions WordOptions => new(preciseRecognition, wordRowGap, wordColumnGap, wordSpacing, wordLineHeight);

    /// <summary>
    /// Decided as WordGroupDialog.RunTest decides it.
    /// </summary>
    private bool UsesRecognitionOptions(string color) =>
        configuredRecognition || wordSpacing.HasValue || wordLineHeight > 0 || UsesAdvancedColor(color);

    /// <summary>
    /// Runs OCR on the selected area with the colour text and similarity, using the options
    /// overload only when UsesRecognitionOptions asks for it.
    /// </summary>
    private string RecognizeSelection()
    {
        var area = SelectedArea();
        var color = colorInput.Text.Trim();
        return UsesRecognitionOptions(color)
            ? vision.Ocr(area, color, Similarity, WordOptions)
            : vision.Ocr(area, color, Similarity);
    }

    /// <summary>
    /// Locates testInput's trimmed text in the selection, choosing its overload by the same test as
    /// RecognizeSelection.
    /// </summary>
    private Match? FindRecognizedText()
    {
        var area = SelectedArea();
        var color = colorInput.Text.Trim();
        var text = testInput.Text.Trim();
        return UsesRecognitionOptions(color)
            ? vision.FindText(area, color, Similarity, text, WordOptions)
            : vision.FindText(area, color, Similarity, text);
    }

    /// <summary>
    /// A single extraction always yields a one-item list. Multiple extraction uses the word gaps
    /// only when useWordGapsForExtraction is set, whatever UsesRecognitionOptions would say.
    /// </summary>
    private IReadOnlyList<GlyphEntry> ExtractRecognizedGlyphs(Region area, string color, string text, bool multiple)
    {
        if (!multiple) return [vision.ExtractRecognitionGlyph(area, color, Similarity, text)];
        return useWordGapsForExtraction
            ? vision.ExtractRecognitionGlyphs(area, color, Similarity, text, WordOptions)
            : vision.ExtractRecognitionGlyphs(area, color, Similarity, text);
    }

    /// <summary>
    /// Checked as ColorRuleEditor.OnAcceptClick checks it: against the selection when an image is
    /// loaded, unchecked otherwise.
    /// </summary>
    private void ValidateSearchColor(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // The preview call serves only to throw on a bad colour; its result is discarded. It uses
        // the current selection and similarity, not any values being loaded.
        if (image is not null) vision.GetRecognitionPreview(SelectedArea(), value, Similarity);
    }

    private void OpenImageProtection()
    {
        using var dialog = new ImageProtectionDialog();
        if (dialog.ShowDialog(this) == DialogResult.OK && dialog.CompletionMessage is { } message)
            SetStatus(message);
    }

    /// <summary>
    /// Press on the button, drag onto a window and release: the window under the pointer becomes
    /// the target.
    /// </summary>
    private Control CreateTargetPicker()
    {
        // Wires a push-drag-release gesture onto a compact button.
        var picker = ActionButton("拾取", compact: true);
        picker.AccessibleName = "拖到目标窗口上松开以拾取";
        picker.Cursor = Cursors.Cross;
        picker.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // Remembered so that MouseUp acts only for a left-button press that began on this
            // picker; releasing another button is ignored.
            activeWindowPicker = picker;
            // Mouse capture keeps MouseUp coming to the picker even when the button is released
            // over another application's window.
            picker.Capture = true;
            SetStatus("按住鼠标拖到目标窗口上再松开。");
        };
        picker.MouseUp += (_, _) =>
        {
            if (activeWindowPicker != picker) return;
            activeWindowPicker = null;
            picker.Capture = false;
            // The window is looked up at the release point, not at the point where the drag
            // started.
            if (WindowPicker.GetWindowAt(Cursor.Position) is { } choice)
                SelectWindow(choice);
            else
                SetStatus("鼠标下没有可抓图的窗口。", true);
        };
        return picker;
    }

    private void SelectWindow(WindowChoice choice)
    {
        // Matching on both handle and process id keeps one list item per window, so re-picking a
        // listed window selects the existing entry.
        var listed = windows.Items.OfType<WindowChoice>()
            .FirstOrDefault(item => item.Handle == choice.Handle && item.ProcessId == choice.ProcessId);
        if (listed is null)
            windows.Items.Add(listed = choice);
        windows.SelectedItem = listed;
        SetStatus($"已选定抓图目标 {choice.Title}。");
    }

    /// <summary>
    /// Live sampling shows the screen pixel under the mouse; Ctrl+F1 takes it, whichever window
    /// has focus.
    /// </summary>
    private Control CreateScreenSampler()
    {
        // Three cells: the sample text, the toggle button and the copy button.
        var row = Columns(-1, 78, 50);
        screenSampleInfo = Caption("屏幕取色  Ctrl+F1");
        screenSampleButton = ActionButton("实时取样", null, false, true);
        // The copy button stays disabled until TakeScreenSample stores a sample, so screenSample
        // is set whenever the button can be clicked.
        copyScreenSampleButton = ActionButton("复制", () => Clipboard.SetText(screenSample!), false, true);
        copyScreenSampleButton.Enabled = false;
        // A 100 ms tick updates the live readout ten times a second while sampling is on.
        screenSampleTimer = new System.Windows.Forms.Timer { Interval = 100 };
        screenSampleTimer.Tick += (_, _) =>
        {
            // Live readings only change the label; screenSample, which Copy uses, is set only by
            // Ctrl+F1.
            try { screenSampleInfo.Text = "实时 " + DescribeScreenPixel(Cursor.Position); }
            catch (InvalidOperationException error) { screenSampleInfo.Text = error.Message; }
        };
        screenSampleButton.Click += (_, _) =>
        {
            // The same button starts and stops sampling; on stop, the label reverts to the last
            // taken sample or the caption.
            screenSampleTimer.Enabled = !screenSampleTimer.Enabled;
            screenSampleButton.Text = screenSampleTimer.Enabled ? "停止取样" : "实时取样";
            if (!screenSampleTimer.Enabled) screenSampleInfo.Text = screenSample ?? "屏幕取色  Ctrl+F1";
        };
        // The timer is disposed along with the button that owns it.
        screenSampleButton.Disposed += (_, _) => screenSampleTimer.Dispose();
        row.Controls.Add(screenSampleInfo, 0, 0);
        row.Controls.Add(screenSampleButton, 1, 0);
        row.Controls.Add(copyScreenSampleButton, 2, 0);
        return row;
    }

    /// <summary>
    /// GetPixel answers 0x00BBGGRR for the screen DC.
    /// </summary>
    private static string DescribeScreenPixel(Point point)
    {
        // A screen DC comes from GetDC on the null window; zero means it could not be obtained.
        var dc = GetDC(0);
        if (dc == 0) throw new InvalidOperationException("无法读取屏幕像素。");
        uint pixel;
        try { pixel = GetPixel(dc, point.X, point.Y); }
        finally { ReleaseDC(0, dc); }
        // A read that fails, for example a point off every screen, returns InvalidPixel instead of
        // a colour.
        if (pixel == InvalidPixel) throw new InvalidOperationException("无法读取屏幕像素。");
        // Unpacks the red, green and blue bytes from the low end of the value. For example,
        // 0x00336699 gives R 0x99, G 0x66, B 0x33.
        var color = Color.FromArgb((int)(pixel & 255), (int)(pixel >> 8 & 255), (int)(pixel >> 16 & 255));
        return FormattableString.Invariant($"X {point.X}  Y {point.Y}  #{Rgb(color)}");
    }

    private void TakeScreenSample()
    {
        try
        {
            // Reads the pixel under the pointer when the hotkey fires, even while another
            // application has focus.
            screenSample = DescribeScreenPixel(Cursor.Position);
            screenSampleInfo!.Text = screenSample;
            copyScreenSampleButton!.Enabled = true;
            SetStatus("已取屏幕像素 " + screenSample + "。");
        }
        catch (InvalidOperationException error)
        {
            SetStatus(error.Message, true);
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The handle is stored so the same one is unregistered later; a recreated handle registers
        // the hotkey again here.
        hotkeyWindow = Handle;
        // Ctrl+F1 without auto-repeat, so holding the keys down takes only one sample.
        if (!RegisterHotKey(hotkeyWindow, ScreenSampleHotkey, HotkeyControl | HotkeyNoRepeat, (uint)Keys.F1))
            SetStatus("Ctrl+F1 已被其他程序占用，屏幕取色可用「实时取样」。", true);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Zero means registration never ran for the current handle.
        if (hotkeyWindow != 0) UnregisterHotKey(hotkeyWindow, ScreenSampleHotkey);
        hotkeyWindow = 0;
        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message m)
    {
        // Only this form's hotkey id is consumed; every other message goes to the base handler.
        if (m.Msg == HotkeyMessage && (int)m.WParam == ScreenSampleHotkey)
        {
            TakeScreenSample();
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Indented output so saved parameter files are readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions ParameterJson = new() { WriteIndented = true };

    private Control CreateParameterTools()
    {
        var button = ActionButton("参数 ▾", null, false, true);
        button.AccessibleName = "识别参数与素材导入";
        // The menu is not owned by the form, so it is disposed with the button.
        var menu = new ContextMenuStrip();
        menu.Items.Add("保存识别参数", null, (_, _) => RunAction(SaveParameters));
        menu.Items.Add("载入识别参数", null, (_, _) => RunAction(LoadParameters));
        menu.Items.Add("导入大漠素材", null, (_, _) => RunAction(OpenDamoAssetImport));
        button.ContextMenuStrip = menu;
        button.Disposed += (_, _) => menu.Dispose();
        // A left click opens the menu directly below the button.
        button.Click += (_, _) => menu.Show(button, new Point(0, button.Height));
        return button;
    }

    /// <summary>
    /// Version 1 is the only version ApplyParameters accepts.
    /// </summary>
    private Parameters CurrentParameters() => new(1, colorInput.Text.Trim(), similarityInput.Value, preciseRecognition,
        configuredRecognition, wordRowGap, wordColumnGap, wordSpacing, wordLineHeight, useWordGapsForExtraction, searchSettings);

    private void SaveParameters()
    {
        using var dialog = new SaveFileDialog { Title = "保存识别参数", Filter = "识别参数|*.json", DefaultExt = "json", FileName = "识别参数.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Serialized through a temporary file, so a failed save leaves any earlier parameter file
        // intact.
        WriteReplacing(dialog.FileName, temporary => File.WriteAllText(temporary, JsonSerializer.Serialize(CurrentParameters(), ParameterJson), new UTF8Encoding(false)));
        SetStatus("已保存识别参数 " + Path.GetFileName(dialog.FileName) + "。");
    }

    private void LoadParameters()
    {
        using var dialog = new OpenFileDialog { Title = "载入识别参数", Filter = "识别参数|*.json|所有文件|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // ApplyParameters throws InvalidDataException on bad content, in which case the success
        // status below is not shown.
        ApplyParameters(File.ReadAllText(dialog.FileName));
        SetStatus("已载入识别参数 " + Path.GetFileName(dialog.FileName) + "。");
    }

    /// <summary>
    /// Nothing changes unless the whole file is valid.
    /// </summary>
    private void ApplyParameters(string json)
    {
        Parameters? loaded;
        try { loaded = JsonSerializer.Deserialize<Parameters>(json); }
        catch (JsonException error) { throw new InvalidDataException("识别参数文件格式无效。", error); }
        // A missing or null document, another version, or a missing colour are rejected together.
        if (loaded is null || loaded.Version != 1 || loaded.Color is null)
            throw new InvalidDataException("识别参数文件格式无效。");
        // A null WordGap counts as 0, so leaving it unset passes the range check.
        if (loaded.Similarity < similarityInput.Minimum || loaded.Similarity > similarityInput.Maximum
            || new[] { loaded.RowGap, loaded.ColumnGap, loaded.WordGap ?? 0, loaded.LineHeight }.Any(gap => gap is < 0 or > 255))
            throw new InvalidDataException("识别参数超出范围：相似度 0.01–1.00，间距与行高 0–255。");
        // The colour is checked against the open image's selection before any field is assigned.
        try { ValidateSearchColor(loaded.Color); }
        catch (ArgumentException error) { throw new InvalidDataException("识别参数的颜色无效：" + error.Message, error); }
        // Null when no search was run; otherwise it must fit the search dialog's inputs.
        if (loaded.Search is { } search && (search.Mode is < 0 or > 3 || search.Direction is < 0 or > 8
            || search.Similarity < similarityInput.Minimum || search.Similarity > similarityInput.Maximum
            || search.Color is null || search.Offsets is null || search.Text is null || search.Delta is null))
            throw new InvalidDataException("识别参数的多结果搜索设置无效：类型 0–3，方向 0–8，相似度 0.01–1.00，文字不能为空值。");
        // Every check has passed by this point, so the assignments below apply the file as one
        // whole.
        colorInput.Text = loaded.Color;
        similarityInput.Value = loaded.Similarity;
        preciseRecognition = loaded.Precise;
        configuredRecognition = loaded.Configured;
        wordRowGap = loaded.RowGap;
        wordColumnGap = loaded.ColumnGap;
        wordSpacing = loaded.WordGap;
        wordLineHeight = loaded.LineHeight;
        useWordGapsForExtraction = loaded.ApplyToExtraction;
        searchSettings = loaded.Search;
    }
}
