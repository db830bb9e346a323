/*
 * Builds the workbench window's whole control tree from nested table and flow panels, and switches
 * between the 100 glyph-dictionary slots. BuildLayout is the entry point: it sizes the form, then
 * fills a four-row page (header, target bar, workbench, status) using the Rows, Columns, Surface,
 * Flow, Caption and ActionButton helpers. Buttons made with an action send their clicks through
 * RunAction. Slot switching snapshots the live dictionary state into dictionarySlots, loads the
 * chosen slot's state into the shared fields and vision, and refreshes the glyph list. The close
 * check walks every dirty slot in turn and always returns to the slot that was active.
 */
using System.Text.Json;

namespace DesktopAutomation.Workbench;

internal sealed partial class WorkbenchForm : Form
{
    private void BuildLayout()
    {
        Text = Program.ProductName;
        Font = new Font("Microsoft YaHei UI", 9F);
        BackColor = Paper;
        ForeColor = Ink;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(960, 685);
        Size = new Size(1370, 870);
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;
        // The form opens maximized when the primary screen's working area is narrower or shorter
        // than the 1370×870 starting size, so the window never opens partly off-screen; with no
        // primary screen the check is skipped.
        if (Screen.PrimaryScreen?.WorkingArea is { } workingArea && (workingArea.Width < Width || workingArea.Height < Height))
            WindowState = FormWindowState.Maximized;

        // Rows of 58, 46 and 27 pixels are fixed, and the -1 row becomes the only percentage row,
        // so the workbench row takes all remaining height.
        var page = Rows(58, 46, -1, 27);
        page.Padding = new Padding(14, 0, 14, 0);
        Controls.Add(page);

        var header = Columns(-1, 500);
        header.BackColor = Header;
        header.Padding = new Padding(20, 10, 14, 9);
        var title = Caption(Program.ProductName);
        title.Font = new Font(Font.FontFamily, 18F, FontStyle.Bold);
        title.ForeColor = Color.White;
        header.Controls.Add(title, 0, 0);
        var headerTools = Flow();
        headerTools.FlowDirection = FlowDirection.RightToLeft;
        headerTools.Controls.Add(ActionButton("载入示例", () => SetExample()));
        headerTools.Controls.Add(ActionButton("打开图片", OpenImage));
        headerTools.Controls.Add(ActionButton("图片加解密", OpenImageProtection));
        headerTools.Controls.Add(CreateImageTools());
        headerTools.Controls.Add(CreateViewTools());
        var pin = new CheckBox
        {
            Text = "置顶",
            AutoSize = true,
            ForeColor = Color.White,
            Margin = new Padding(0, 8, 12, 0)
        };
        // The form's TopMost setting simply mirrors the check box on every change, in both
        // directions.
        pin.CheckedChanged += (_, _) => TopMost = pin.Checked;
        headerTools.Controls.Add(pin);
        header.Controls.Add(headerTools, 1, 0);
        page.Controls.Add(header, 0, 0);

        var target = Flow();
        target.Padding = new Padding(0, 8, 0, 0);
        target.Controls.Add(FlowCaption("目标窗口"));
        target.Controls.Add(windows);
        target.Controls.Add(CreateTargetPicker());
        target.Controls.Add(ActionButton("刷新列表", () => RefreshWindows(false), compact: true));
        target.Controls.Add(ActionButton("属性", OpenWindowProperties, compact: true));
        target.Controls.Add(FlowCaption("抓图模式"));
        backends.Items.AddRange([
            new BackendChoice("自动", CaptureBackend.Auto),
            new BackendChoice("GDI", CaptureBackend.Gdi),
            new BackendChoice("GDI2", CaptureBackend.Gdi2),
            new BackendChoice("WGC", CaptureBackend.WindowsGraphicsCapture),
            new BackendChoice("DXGI", CaptureBackend.DxgiDuplication),
            new BackendChoice("桌面区域", CaptureBackend.ScreenRegion)
        ]);
        backends.SelectedIndex = 0;
        target.Controls.Add(backends);
        // Built with no action and as primary, so the click is not routed through RunAction; the
        // async handler below awaits the capture directly instead.
        captureButton = ActionButton("抓图  Ctrl+1", null, true);
        captureButton.Click += async (_, _) => await CaptureWindow();
        target.Controls.Add(captureButton);
        target.Controls.Add(CreateCaptureTools());
        target.Controls.Add(CreateRefreshSource());
        page.Controls.Add(target, 0, 1);

        var workbench = Columns(-1, 315);
        page.Controls.Add(workbench, 0, 2);

        // Two percentage rows split the source column 62 to 38 between the image pair and the
        // diagnostics row.
        var source = Rows(-62, -38);
        source.Margin = new Padding(0, 0, 12, 0);
        workbench.Controls.Add(source, 0, 0);

        var images = Columns(-1, -1);
        images.Margin = new Padding(0, 0, 0, 12);
        source.Controls.Add(images, 0, 0);
        // Surface adds a 33-pixel header row in front, so the rows here are header, canvas (1
        // percent, so it gets all free height), 26 and 34; content therefore goes into rows 1 to
        // 3.
        var sourceSurface = Surface("原图与选区", -1, 26, 34);
        sourceSurface.Margin = new Padding(0, 0, 6, 0);
        images.Controls.Add(sourceSurface, 0, 0);
        sourceCanvas.Dock = DockStyle.Fill;
        sourceCanvas.Margin = Padding.Empty;
        sourceSurface.Controls.Add(sourceCanvas, 0, 1);
        var sourceMeta = Columns(-1, 87, 66);
        sourceMeta.Controls.Add(sourceInfo, 0, 0);
        sourceMeta.Controls.Add(CreateCoordinateModes(), 1, 0);
        var zoom = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "原图缩放", Margin = new Padding(0, 1, 0, 0) };
        // The index of each factor matches the label at the same index, so the selected index maps
        // straight to a factor; the first entry passes 0 to SetZoom.
        var zoomFactors = new[] { 0, 1, 2, 4, 8, 16 };
        zoom.Items.AddRange(["适应", "1×", "2×", "4×", "8×", "16×"]);
        zoom.SelectedIndex = 0;
        // Stays disabled until the canvas reports a zoom change while it holds a bitmap.
        zoom.Enabled = false;
        // SelectionChangeCommitted fires only for user choices, not for the SelectedIndex
        // assignment in the ZoomChanged handler, so the two handlers do not trigger each other.
        zoom.SelectionChangeCommitted += (_, _) => sourceCanvas.SetZoom(zoomFactors[zoom.SelectedIndex]);
        sourceCanvas.ZoomChanged += level =>
        {
            zoom.Enabled = sourceCanvas.Bitmap is not null;
            // A level that is not in the factor list gives index -1, which clears the combo box
            // selection instead of showing a wrong factor.
            zoom.SelectedIndex = Array.IndexOf(zoomFactors, level);
        };
        sourceMeta.Controls.Add(zoom, 2, 0);
        sourceSurface.Controls.Add(sourceMeta, 0, 2);
        var selectionTools = Flow();
        selectionTools.Controls.Add(ActionButton("全图", SelectAllImage, compact: true));
        pickPixels.Margin = new Padding(0, 3, 4, 2);
        selectionTools.Controls.Add(pickPixels);
        selectionTools.Controls.Add(ActionButton("保存选区", SaveSelection, compact: true));
        selectionTools.Controls.Add(ActionButton("复制坐标", CopySelection, compact: true));
        sourceSurface.Controls.Add(selectionTools, 0, 3);

        var maskSurface = Surface("二值化预览", ActionButton("识别参数", OpenRecognitionSettings, compact: true), -1, 26, 34);
        maskSurface.Margin = new Padding(6, 0, 0, 0);
        images.Controls.Add(maskSurface, 1, 0);
        maskCanvas.Dock = DockStyle.Fill;
        maskCanvas.Margin = Padding.Empty;
        maskSurface.Controls.Add(maskCanvas, 0, 1);
        var maskMeta = Columns(-1, 90);
        maskMeta.Controls.Add(maskInfo, 0, 0);
        var saveBinary = ActionButton("保存二值图", SaveBinaryPreview);
        saveBinary.Margin = Padding.Empty;
        maskMeta.Controls.Add(saveBinary, 1, 0);
        maskSurface.Controls.Add(maskMeta, 0, 2);
        var mask = Flow();
        mask.Controls.Add(FlowCaption("前景色"));
        mask.Controls.Add(colorInput);
        mask.Controls.Add(FlowCaption("相似度"));
        mask.Controls.Add(similarityInput);
        maskSurface.Controls.Add(mask, 0, 3);

        // The -58 and -42 columns are percentages, giving the pixel table the wider share.
        var diagnostics = Columns(-58, -42);
        source.Controls.Add(diagnostics, 0, 1);
        var pixels = Surface("像素取样", -1, 34, 34);
        pixels.Margin = new Padding(0, 0, 6, 0);
        samples.Columns.Add("颜色", 41);
        samples.Columns.Add("坐标", 69);
        samples.Columns.Add("RGB", 70);
        samples.Columns.Add("HSV", 147);
        samples.Columns.Add("灰度", 45);
        samples.Columns.Add("偏色", 69);
        pixels.Controls.Add(samples, 0, 1);
        var pixelActions = Flow();
        pixelActions.Controls.Add(ActionButton("复制多点", CopyPoints));
        pixelActions.Controls.Add(ActionButton("复制均色", CopyAverage));
        pixelActions.Controls.Add(ActionButton("清空", ClearSamples));
        pixelActions.Controls.Add(CreateColorTools());
        pixels.Controls.Add(pixelActions, 0, 2);
        pixels.Controls.Add(CreateScreenSampler(), 0, 3);
        diagnostics.Controls.Add(pixels, 0, 0);

        var recognition = Surface("识别测试", ActionButton("词组测试", OpenWordGroups, compact: true), 28, 36, -1);
        recognition.Margin = new Padding(6, 0, 0, 0);
        var query = Columns(-1, 70);
        query.Controls.Add(testInput, 0, 0);
        query.Controls.Add(ActionButton("多结果", OpenSearchDialog, compact: true), 1, 0);
        recognition.Controls.Add(query, 0, 1);
        var actions = Flow();
        actions.Controls.Add(ActionButton("OCR", RunOcr, compact: true));
        actions.Controls.Add(ActionButton("找字", RunFindText, compact: true));
        actions.Controls.Add(ActionButton("找色", RunFindColor, compact: true));
        actions.Controls.Add(ActionButton("找图", RunFindImage, compact: true));
        recognition.Controls.Add(actions, 0, 2);
        recognition.Controls.Add(output, 0, 3);
        diagnostics.Controls.Add(recognition, 1, 0);

        // After the 33-pixel header, rows 1 to 10 hold the tools, glyph info, slot row, dictionary
        // tools, glyph list (the only percentage row, so it stretches), canvas, input, extract
        // buttons, glyph actions and backup option, in the same order as the adds below.
        var dictionary = Surface("点阵字库", 31, 24, 30, 30, -1, 76, 31, 36, 35, 25);
        workbench.Controls.Add(dictionary, 1, 0);
        var dictionaryTools = Flow();
        dictionaryTools.Controls.Add(ActionButton("新建", NewDictionary));
        dictionaryTools.Controls.Add(ActionButton("打开", OpenDictionary));
        dictionaryTools.Controls.Add(ActionButton("保存", () => SaveDictionary(false), primary: true));
        dictionaryTools.Controls.Add(ActionButton("另存", () => SaveDictionary(true)));
        dictionary.Controls.Add(dictionaryTools, 0, 1);
        dictionary.Controls.Add(glyphInfo, 0, 2);
        dictionary.Controls.Add(DictionarySlots(), 0, 3);
        dictionary.Controls.Add(DictionaryTools(), 0, 4);
        glyphs.MultiSelect = true;
        glyphs.Columns.Add("文字", 85);
        glyphs.Columns.Add("点阵数据", 183);
        dictionary.Controls.Add(glyphs, 0, 5);
        glyphCanvas.Dock = DockStyle.Fill;
        glyphCanvas.Margin = new Padding(0, 4, 0, 6);
        dictionary.Controls.Add(glyphCanvas, 0, 6);
        dictionary.Controls.Add(glyphInput, 0, 7);
        var extract = Flow();
        extract.Controls.Add(ActionButton("提取单字", () => AddGlyphs(false), primary: true));
        extract.Controls.Add(ActionButton("提取多个", () => AddGlyphs(true)));
        extract.Controls.Add(ActionButton("系统字库", AddSystemFontGlyphs));
        dictionary.Controls.Add(extract, 0, 8);
        var glyphActions = Flow();
        glyphActions.Controls.Add(ActionButton("改字", RenameSelectedGlyph, compact: true));
        glyphActions.Controls.Add(ActionButton("编辑点阵", OpenGlyphEditor, compact: true));
        glyphActions.Controls.Add(ActionButton("删除选中", RemoveSelectedGlyph, compact: true));
        glyphActions.Controls.Add(CreateParameterTools());
        dictionary.Controls.Add(glyphActions, 0, 9);
        dictionary.Controls.Add(autoBackup, 0, 10);

        // The status text fills the free width and is cut short with an ellipsis, while the
        // pointer readout keeps a fixed 210 pixels at the right.
        var statusDock = Columns(-1, 210);
        status.AutoEllipsis = true;
        pointerInfo.TextAlign = ContentAlignment.MiddleRight;
        statusDock.Controls.Add(status, 0, 0);
        statusDock.Controls.Add(pointerInfo, 1, 0);
        page.Controls.Add(statusDock, 0, 3);

        colorInput.AccessibleName = "二值化前景色";
        similarityInput.AccessibleName = "颜色相似度";
        windows.AccessibleName = "目标窗口列表";
        backends.AccessibleName = "截图模式";
        sourceCanvas.AccessibleName = "原图，可以拖动选择区域";
        maskCanvas.AccessibleName = "二值化图像";
        glyphCanvas.AccessibleName = "字形点阵";
    }

    /// <summary>
    /// Each non-negative size becomes a fixed pixel row, and each negative size becomes a
    /// percentage row of its magnitude, for example Rows(-62, -38) gives 62 and 38 percent. A zero
    /// is a zero-height fixed row.
    /// </summary>
    private static TableLayoutPanel Rows(params int[] sizes)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 1, RowCount = sizes.Length };
        foreach (var size in sizes)
            panel.RowStyles.Add(size >= 0 ? new RowStyle(SizeType.Absolute, size) : new RowStyle(SizeType.Percent, -size));
        return panel;
    }
    /// <summary>
    /// Sizes are read as in Rows but applied to columns, with one full-height row; Columns(-1, -1)
    /// gives two 1 percent columns, which share the free width equally.
    /// </summary>
    private static TableLayoutPanel Columns(params int[] sizes)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = sizes.Length, RowCount = 1 };
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        foreach (var size in sizes)
            panel.ColumnStyles.Add(size >= 0 ? new ColumnStyle(SizeType.Absolute, size) : new ColumnStyle(SizeType.Percent, -size));
        return panel;
    }
    private TableLayoutPanel Surface(string title, params int[] rows)
        => Surface(title, null, rows);

    /// <summary>
    /// The fixed header row always sits at index 0, so the caller's row sizes shift down by one. An
    /// optional action control shares the header in a fixed 78-pixel column to the right of the
    /// title.
    /// </summary>
    private TableLayoutPanel Surface(string title, Control? action, params int[] rows)
    {
        const int baseHeaderHeight = 33;
        var panel = Rows(new[] { baseHeaderHeight }.Concat(rows).ToArray());
        panel.BackColor = Color.White;
        panel.Padding = new Padding(10, 1, 10, 7);
        // The border is drawn on every paint of the panel's client area, so it follows resizes.
        panel.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, panel.ClientRectangle, Line, ButtonBorderStyle.Solid);
        var label = Caption(title);
        label.Font = new Font(Font.FontFamily, 11F, FontStyle.Bold);
        label.ForeColor = Ink;
        if (action is null)
        {
            panel.Controls.Add(label, 0, 0);
        }
        else
        {
            var header = Columns(-1, 78);
            header.Controls.Add(label, 0, 0);
            header.Controls.Add(action, 1, 0);
            panel.Controls.Add(header, 0, 0);
        }
        return panel;
    }
    private static Label Caption(string text) => new() { Text = text, Dock = DockStyle.Fill, ForeColor = Subtle, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, AutoEllipsis = true };
    private static Label FlowCaption(string text) => new() { Text = text, AutoSize = true, ForeColor = Subtle, Margin = new Padding(0, 8, 5, 0) };
    private static FlowLayoutPanel Flow() => new() { Dock = DockStyle.Fill, Margin = Padding.Empty, WrapContents = false };
    /// <summary>
    /// emphasized draws the button as primary; secondary names the default look.
    /// </summary>
    private Button ActionButton(string text, Action? action = null, bool primary = false, bool compact = false, bool secondary = false, bool emphasized = false)
    {
        // The effect of emphasized is cancelled when secondary is also set, but secondary never
        // clears an explicit primary; for example emphasized with secondary yields the default
        // look, while primary with secondary stays primary.
        primary |= emphasized && !secondary;
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlatStyle = FlatStyle.Flat,
            Padding = new Padding(compact ? 3 : 7, 0, compact ? 3 : 7, 0),
            MinimumSize = new Size(compact ? 44 : 53, 27),
            Margin = new Padding(0, 3, compact ? 4 : 6, 2),
            BackColor = primary ? Accent : Paper,
            ForeColor = primary ? Color.White : Ink,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderColor = primary ? Accent : Line;
        // Handlers go through RunAction, so each button's work shares the same wrapper; with a
        // null action the caller must attach its own Click handler.
        if (action is not null) button.Click += (_, _) => RunAction(action);
        return button;
    }
    private static ListView ListTable() => new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, BorderStyle = BorderStyle.FixedSingle, HeaderStyle = ColumnHeaderStyle.Nonclickable };

    private Control DictionarySlots()
    {
        var layout = Columns(42, -1, 90);
        dictionarySlotSelector = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            AccessibleName = "字库槽位",
            Margin = new Padding(0, 3, 4, 2)
        };
        // The list has exactly 100 entries, holding the values 0 to 99, so the selected index
        // equals the slot number; this matches the range SelectDictionarySlot accepts.
        for (var slot = 0; slot < 100; slot++)
            dictionarySlotSelector.Items.Add(slot);
        dictionarySlotSelector.SelectedIndex = currentDictionarySlot;
        dictionarySlotSelector.SelectionChangeCommitted += (_, _) =>
        {
            RunAction(() => SelectDictionarySlot(dictionarySlotSelector.SelectedIndex));
            // Resetting to currentDictionarySlot after the attempt puts the combo box back on the
            // active slot if the switch threw or was turned down; after a successful switch it
            // already matches.
            dictionarySlotSelector.SelectedIndex = currentDictionarySlot;
        };
        layout.Controls.Add(Caption("槽位"), 0, 0);
        layout.Controls.Add(dictionarySlotSelector, 1, 0);
        layout.Controls.Add(ActionButton("加密另存", () => ChooseDictionaryDestination(true)), 2, 0);
        return layout;
    }

    private void SelectDictionarySlot(int slot, bool announce = true)
    {
        // The unsigned cast rejects negative slots and slots of 100 or more with a single
        // comparison.
        if ((uint)slot >= 100u)
            throw new ArgumentOutOfRangeException(nameof(slot));
        // Choosing the active slot again returns at once, so nothing is snapshotted or reloaded.
        if (slot == currentDictionarySlot)
            return;
        // A slot with no stored state loads as DictionarySlotState.Empty.
        var next = dictionarySlots.GetValueOrDefault(slot) ?? DictionarySlotState.Empty;
        // The outgoing slot's glyphs, path, dirty flag, backup choice, search text, label input
        // and selected rows are captured before any field is overwritten below.
        var current = new DictionarySlotState(
            vision.GetGlyphs(),
            dictionaryPath,
            dirty,
            autoBackup.Checked,
            glyphSearch.Text,
            glyphInput.Text,
            SelectedGlyphIndices());
        vision.ReplaceGlyphs(next.Entries);
        // Only slots that still hold something are kept in the map; an outgoing slot with no state
        // is removed, so the map stays sparse.
        if (current.HasState)
            dictionarySlots[currentDictionarySlot] = current;
        else
            dictionarySlots.Remove(currentDictionarySlot);
        currentDictionarySlot = slot;
        dictionaryPath = next.Path;
        dirty = next.Dirty;
        autoBackup.Checked = next.Backup;
        glyphInput.Text = next.Label;
        glyphEntries = next.Entries;
        // The flag is raised only while the search text is assigned and is cleared in finally even
        // if that assignment throws, so code that checks it can tell this assignment apart from a
        // user edit.
        updatingDictionarySlot = true;
        try
        {
            glyphSearch.Text = next.Search;
        }
        finally
        {
            updatingDictionarySlot = false;
        }
        // Refreshes the glyph list with the incoming slot's saved selection.
        DisplayGlyphs(next.Selection);
        // The selector may not exist yet when this runs before DictionarySlots has built it.
        if (dictionarySlotSelector is not null)
            dictionarySlotSelector.SelectedIndex = slot;
        // Silent switches are used by ConfirmDictionaryWorkspaceClose, which changes slots only
        // briefly.
        if (announce)
            SetStatus($"已切换到字库槽位 {slot}。识别与编辑使用当前槽位。");
    }

    private bool ConfirmDictionaryWorkspaceClose()
    {
        // Re-entry guard: a nested call made during the walk below returns false at once instead
        // of starting a second walk.
        if (checkingLibraryClose)
            return false;
        var previousSlot = currentDictionarySlot;
        // Stored states are checked for the inactive slots, but the active slot's dirty flag lives
        // in the dirty field rather than the map, so it is added separately. For example, stored
        // dirty slot 3 and an active dirty slot 7 give the ordered list [3, 7].
        var slots = dictionarySlots
            .Where(item => item.Key != previousSlot && item.Value.Dirty)
            .Select(item => item.Key)
            .Concat(dirty ? [previousSlot] : [])
            .Order()
            .ToArray();
        var accepted = true;
        checkingLibraryClose = true;
        try
        {
            // Each dirty slot is made active silently so ConfirmDictionaryChange acts on that
            // slot's dictionary; the first refusal stops the walk and the close is rejected.
            foreach (var slot in slots)
            {
                SelectDictionarySlot(slot, false);
                if (!ConfirmDictionaryChange())
                {
                    accepted = false;
                    break;
                }
            }
        }
        catch (Exception error) when (IsExpected(error))
        {
            SetStatus(error.Message, true);
            accepted = false;
        }
        finally
        {
            try
            {
                // The previously active slot is always restored, even after a refusal or error; a
                // failure here also rejects the close, and the guard flag is cleared last in every
                // case.
                SelectDictionarySlot(previousSlot, false);
            }
            catch (Exception error) when (IsExpected(error))
            {
                SetStatus(error.Message, true);
                accepted = false;
            }
            finally
            {
                checkingLibraryClose = false;
            }
        }
        return accepted;
    }

    private void NewDictionary()
    {
        // Returns with nothing changed if the user does not confirm leaving the current
        // dictionary.
        if (!ConfirmDictionaryChange()) return;
        vision.ClearDictionary();
        // Clears the path and dirty state through the shared load path after emptying the
        // recognizer's dictionary, so the new dictionary exists only in the current slot.
        ApplyLoadedDictionary(null, false);
        SetStatus($"已在槽位 {currentDictionarySlot} 新建字库。");
    }
}
