/*
 * Handles the glyph-dictionary side of the workbench form: it reports match results, turns a
 * selected area into glyph entries, keeps the glyph list view in step with the vision dictionary,
 * and opens a dialog that fingerprints the desktop cursor. The list shows `glyphEntries`, a
 * snapshot of `vision.GetGlyphs()`. Each row's `Tag` holds that row's index into the snapshot, so
 * each change to `vision` is followed by a refresh before those indices are used again. Every edit
 * sets `dirty`, which `ConfirmDictionaryChange` checks before the dictionary may be replaced.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using DesktopAutomation;

namespace DesktopAutomation.Workbench;

internal sealed partial class WorkbenchForm : Form
{
    private void ShowMatch(string action, Match? match)
    {
        // Both canvas overlays are reset before the branch, so a miss also removes the previous
        // match marker.
        sourceCanvas.Outlines = [];
        sourceCanvas.Match = match is { } value ? new Point(value.X, value.Y) : null;
        if (match is not { } found)
        {
            output.Text = action + "未命中。";
            SetStatus(action + "测试完成。");
            return;
        }

        // The text reports the hit in display coordinates, named by `CoordinateLabel`, while the
        // canvas marker keeps the raw match point.
        Point displayed = DisplayPoint(new Point(found.X, found.Y));
        output.Text = $"{action}命中\r\nX = {displayed.X}    Y = {displayed.Y}    {CoordinateLabel}坐标\r\n索引 = {found.Index}";
        SetStatus(action + "测试完成。");
    }

    /// <summary>
    /// Returns true when the caller may go on: there is nothing unsaved, the user chose No and
    /// discards the changes, or the save succeeded. Cancel, or closing the box, returns false.
    /// </summary>
    private bool ConfirmDictionaryChange()
    {
        if (!dirty)
        {
            return true;
        }
        DialogResult answer = MessageBox.Show(this, $"字库槽位 {currentDictionarySlot} 有未保存的改动。是否保存？", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        if (answer == DialogResult.No)
        {
            return true;
        }
        // Any answer other than Yes or No, such as Cancel from the Escape key, stops the pending
        // change.
        if (answer != DialogResult.Yes)
        {
            return false;
        }
        // `saved` stays false unless `SaveDictionary` runs inside the action and returns true, so
        // a save that does not complete also blocks the change.
        bool saved = false;
        RunAction(() => saved = SaveDictionary(showCompletion: false));
        return saved;
    }

    /// <summary>
    /// Empty glyph text throws before any extraction. `multiple` is passed straight to
    /// `ExtractRecognizedGlyphs`.
    /// </summary>
    private void AddGlyphs(bool multiple)
    {
        Region area = SelectedArea();
        string text = glyphInput.Text.Trim();
        if (string.IsNullOrEmpty(text))
        {
            throw new InvalidOperationException("请输入与选区点阵对应的文字。");
        }

        string colors = colorInput.Text.Trim();
        IReadOnlyList<GlyphEntry> entries = ExtractRecognizedGlyphs(area, colors, text, multiple);
        // Only entries not already in the dictionary are counted, so a selection made entirely of
        // known patterns leaves `dirty` unchanged.
        int added = vision.AddDistinctGlyphs(entries);
        if (added > 0)
        {
            dirty = true;
            // Refreshes the list and selects its last entry.
            RefreshGlyphs(vision.GetGlyphs().Count - 1);
        }
        SetStatus(added == 0 ? "这些点阵已在当前字库。" : $"已添加 {added} 个字形。可用当前选区测试 OCR。");
    }

    /// <summary>
    /// Draws a 540×300 sample with three copies of a 5×7 letter, using 12-pixel cells, so each copy
    /// is 60 px wide.
    /// </summary>
    private void SetExample()
    {
        using Bitmap image = new(540, 300, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using Graphics graphics = Graphics.FromImage(image);
        graphics.Clear(Color.FromArgb(229, 238, 243));
        using SolidBrush header = new(Header);
        using SolidBrush ink = new(Color.FromArgb(20, 31, 37));
        using SolidBrush marker = new(Color.FromArgb(78, 184, 164));
        using SolidBrush white = new(Color.White);
        using Font titleFont = new("Microsoft YaHei UI", 15f, FontStyle.Bold);
        using Font labelFont = new("Microsoft YaHei UI", 10f);
        graphics.FillRectangle(header, 0, 0, 540, 50);
        graphics.DrawString("图色与点阵取样", titleFont, white, 23, 12);
        graphics.FillRectangle(white, 22, 70, 496, 200);
        graphics.DrawString("提取 A 后选「全图」测试词组，右侧两字相隔 2 像素", labelFont, ink, 43, 223);
        graphics.FillRectangle(marker, 386, 101, 82, 82);
        string[] letter = [".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#"];
        // Offsets 71, 169 and 231 give spans 71–130, 169–228 and 231–290. The last two copies are
        // 2 px apart (229 and 230 are empty), while the first stands 38 px from the second.
        foreach (int x in new[] { 71, 169, 231 })
        {
            for (int y = 0; y < letter.Length; y++)
            {
                for (int px = 0; px < letter[y].Length; px++)
                {
                    // A `#` marks a filled cell. Every row string is five characters wide.
                    if (letter[y][px] == '#')
                    {
                        graphics.FillRectangle(Brushes.Black, x + px * 12, 100 + y * 12, 12, 12);
                    }
                }
            }
        }
        LoadImage(image, "示例图");
        // A black-to-black range matches only the pure black cells drawn above.
        colorInput.Text = "000000-000000";
        glyphInput.Text = "A";
        testInput.Text = "A";
        // The selection covers x 62–141 and y 91–192, enclosing the first letter (x 71–130, y
        // 100–183) with a margin of about 9 px.
        SetSelection(new Rectangle(62, 91, 80, 102));
        // Registers `SetExample` itself as the way to rebuild this source.
        RememberSource(() =>
        {
            SetExample();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Opens a modal dialog in which Read starts a 3-second countdown and then captures whatever
    /// cursor is on screen.
    /// </summary>
    private void OpenCursorShape()
    {
        using Form dialog = new()
        {
            Text = "抓取鼠标特征",
            Font = Font,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(545, 300),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ShowInTaskbar = false,
            MinimizeBox = false,
            MaximizeBox = false,
            BackColor = Paper,
            ForeColor = Ink,
        };
        TableLayoutPanel layout = Rows([-1, 29, 31, 37]);
        layout.Padding = new Padding(12);
        dialog.Controls.Add(layout);
        ImageCanvas preview = new("等待读取光标") { Dock = DockStyle.Fill, Checkerboard = true };
        layout.Controls.Add(preview, 0, 0);
        Label summary = Caption("点击「延时读取」后，将鼠标移到目标位置。");
        layout.Controls.Add(summary, 0, 1);
        TextBox value = new() { AccessibleName = "光标特征码", Dock = DockStyle.Fill, ReadOnly = true };
        layout.Controls.Add(value, 0, 2);
        FlowLayoutPanel buttons = Flow();
        Button read = ActionButton("延时读取");
        Button copy = ActionButton("复制特征", () => Clipboard.SetText(value.Text), primary: false);
        copy.Enabled = false;
        Button close = ActionButton("关闭", primary: false);
        close.DialogResult = DialogResult.Cancel;
        buttons.Controls.AddRange([read, copy, close]);
        layout.Controls.Add(buttons, 0, 3);
        dialog.CancelButton = close;
        using var delay = new System.Windows.Forms.Timer { Interval = 1000 };
        // Shared by the Click and Tick handlers below.
        int remaining = 0;
        read.Click += (_, _) =>
        {
            remaining = 3;
            read.Enabled = false;
            copy.Enabled = false;
            // The old preview bitmap is disposed before it is cleared, so repeated reads do not
            // keep earlier captures alive.
            preview.Bitmap?.Dispose();
            preview.Bitmap = null;
            value.Text = string.Empty;
            summary.Text = "倒计时 3 秒";
            delay.Start();
        };
        delay.Tick += (_, _) =>
        {
            // Counting down from 3, the first two ticks show 2 and 1, and the third tick reaches 0
            // and captures, about three seconds after the click.
            if (--remaining > 0)
            {
                summary.Text = $"倒计时 {remaining} 秒";
                return;
            }
            delay.Stop();
            read.Enabled = true;
            // A failed capture puts its message in the summary and leaves Copy disabled.
            try
            {
                var (bitmap, hotspot, desktopPoint, hash) = CaptureCursorShape();
                preview.Bitmap?.Dispose();
                preview.Bitmap = bitmap;
                value.Text = hash;
                summary.Text = $"{bitmap.Width}×{bitmap.Height}，桌面坐标 {desktopPoint.X},{desktopPoint.Y}，热点偏移 {hotspot.X},{hotspot.Y}";
                copy.Enabled = true;
            }
            catch (Exception ex)
            {
                summary.Text = ex.Message;
            }
        };
        try
        {
            dialog.ShowDialog(this);
        }
        finally
        {
            // The timer is released by its `using`, but the last captured bitmap has to be
            // disposed here after the dialog closes.
            preview.Bitmap?.Dispose();
        }
    }

    // Query the desktop cursor directly and keep both its hotspot and its
    // desktop coordinate. `CopyIcon` duplicates the cursor rather than relying
    // on the handle inside the cursor-info structure.
    private static (Bitmap Bitmap, Point Hotspot, Point DesktopPoint, string PhysicalHash) CaptureCursorShape()
    {
        // `GetCursorInfo` requires `Size` to be set to the structure's size before the call.
        CursorInfo info = new() { Size = Marshal.SizeOf<CursorInfo>() };
        // Flag bit 1 means the cursor is showing. A hidden cursor or a null handle is refused.
        if (!GetCursorInfo(ref info) || (info.Flags & 1) == 0 || info.Handle == IntPtr.Zero)
        {
            throw new InvalidOperationException("当前桌面光标不可见。请将鼠标移到可见位置后重试。");
        }
        IntPtr owned = CopyIcon(info.Handle);
        if (owned == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        try
        {
            // `GetIconInfo` creates colour and mask bitmaps that the caller must delete. The inner
            // `finally` deletes them.
            if (!GetIconInfo(owned, out IconInfo metadata))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                using Icon icon = Icon.FromHandle(owned);
                Bitmap copy = icon.ToBitmap();
                try
                {
                    using MemoryStream encoded = new();
                    copy.Save(encoded, System.Drawing.Imaging.ImageFormat.Png);
                    // The hash input is the hotspot X and Y as two little-endian 32-bit values,
                    // followed by the PNG bytes. The same image with a different hotspot therefore
                    // gets a different code.
                    Span<byte> hotspot = stackalloc byte[8];
                    BinaryPrimitives.WriteInt32LittleEndian(hotspot, metadata.XHotspot);
                    BinaryPrimitives.WriteInt32LittleEndian(hotspot[4..], metadata.YHotspot);
                    using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    hash.AppendData(hotspot);
                    // `GetBuffer` can be longer than the data written, so only `Length` bytes are
                    // hashed.
                    hash.AppendData(encoded.GetBuffer(), 0, checked((int)encoded.Length));
                    // Returns a 64-character uppercase hex SHA-256 code. On success the caller
                    // owns the bitmap.
                    return (copy, new Point(metadata.XHotspot, metadata.YHotspot), new Point(info.X, info.Y), Convert.ToHexString(hash.GetHashAndReset()));
                }
                catch
                {
                    // If encoding or hashing fails, the bitmap is never handed out, so it is
                    // disposed here.
                    copy.Dispose();
                    throw;
                }
            }
            finally
            {
                if (metadata.Color != 0)
                {
                    _ = DeleteObject(metadata.Color);
                }
                if (metadata.Mask != 0)
                {
                    _ = DeleteObject(metadata.Mask);
                }
            }
        }
        finally
        {
            _ = DestroyIcon(owned);
        }
    }

    private void OpenDamoAssetImport()
    {
        using DamoImportDialog dialog = new(this);
        dialog.ShowDialog(this);
    }

    private void ImportDecodedDamoAsset(byte[] bytes, string path, bool dictionary)
    {
        if (dictionary)
        {
            // The decoded bytes replace the dictionary in the current slot. Passing a null path
            // leaves the slot without a file, which is why the status asks for Save As.
            vision.LoadDictionaryBytes(bytes);
            ApplyLoadedDictionary(path: null);
            SetStatus($"已将 {Path.GetFileName(path)} 导入槽位 {currentDictionarySlot}。请另存成工作台字库。");
            return;
        }

        using MemoryStream stream = new(bytes, writable: false);
        using Image image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: true);
        LoadImage(image, Path.GetFileName(path) + " · 大漠素材");
    }

    private Control DictionaryTools()
    {
        // Three columns: a 36 px caption, a filling search box, and a 110 px sort menu.
        TableLayoutPanel layout = Columns([36, -1, 110]);
        ComboBox sort = new()
        {
            AccessibleName = "排序整个字库",
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Margin = new Padding(0, 3, 0, 2),
        };
        sort.Items.AddRange(["排序字库", "文字升序", "文字降序"]);
        sort.SelectedIndex = 0;

        // Search does not need a button: text changes immediately filter the
        // currently loaded dictionary while keeping the selection, and an empty
        // query shows every glyph again.
        glyphSearch.TextChanged += (_, _) =>
        {
            // `updatingDictionarySlot` suppresses filtering while a slot switch is rewriting the
            // search text.
            if (!updatingDictionarySlot)
            {
                DisplayGlyphs(SelectedGlyphIndices());
            }
        };
        // The combo box works as a command menu. Item 0 is only a label and is restored at once,
        // so the same sort can be chosen again; 1 sorts ascending and 2 descending.
        sort.SelectionChangeCommitted += (_, _) =>
        {
            int choice = sort.SelectedIndex;
            sort.SelectedIndex = 0;
            if (choice > 0)
            {
                RunAction(() => SortDictionary(descending: choice == 2));
            }
        };

        layout.Controls.Add(Caption("搜索"), 0, 0);
        layout.Controls.Add(glyphSearch, 1, 0);
        layout.Controls.Add(sort, 2, 0);
        return layout;
    }

    /// <summary>
    /// Exactly one row must be selected. The result is an index into `glyphEntries`, not a list
    /// position.
    /// </summary>
    private int SelectedGlyph() =>
        glyphs.SelectedItems.Count == 1 && glyphs.SelectedItems[0].Tag is GlyphRow row
            ? row.Index
            : throw new InvalidOperationException("请只选中一条字库记录再改字。");

    /// <summary>
    /// Indices come from the row tags, so they stay valid under a search filter, where list
    /// positions differ.
    /// </summary>
    private int[] SelectedGlyphIndices() =>
        glyphs.SelectedItems.Cast<ListViewItem>()
            .Select(item => ((GlyphRow)item.Tag!).Index)
            .ToArray();

    private void RenameSelectedGlyph()
    {
        int index = SelectedGlyph();
        string text = glyphInput.Text.Trim();
        if (text.Length == 0)
        {
            throw new InvalidOperationException("请在字库下方输入新的文字。");
        }
        vision.RenameGlyph(index, text);
        dirty = true;
        RefreshGlyphs(index);
        SetStatus("已修改字形对应的文字。");
    }

    private void RemoveSelectedGlyph()
    {
        int[] indices = SelectedGlyphIndices();
        if (indices.Length == 0)
        {
            throw new InvalidOperationException("请先选中要删除的字库记录。");
        }

        vision.RemoveGlyphs(indices);
        dirty = true;
        RefreshGlyphs();
        SetStatus($"已删除 {indices.Length} 个字形。");
    }

    private void SortDictionary(bool descending)
    {
        // The selection is remembered by entry rather than by index, because sorting moves
        // indices. It is looked up again after the sort.
        HashSet<GlyphEntry> selected = SelectedGlyphIndices().Select(index => glyphEntries[index]).ToHashSet();
        // A false result means the order did not change, so `dirty` and the list are left alone.
        if (!vision.SortGlyphs(descending))
        {
            SetStatus("字库已是所选顺序。");
            return;
        }
        dirty = true;
        glyphEntries = vision.GetGlyphs();
        int[] selectedIndices = [.. Enumerable.Range(0, glyphEntries.Count).Where(index => selected.Contains(glyphEntries[index]))];
        DisplayGlyphs(selectedIndices);
        SetStatus(descending ? "已按文字降序排列整个字库。保存后可保留顺序。" : "已按文字升序排列整个字库。保存后可保留顺序。");
    }

    /// <summary>
    /// An index below zero refreshes with nothing selected.
    /// </summary>
    private void RefreshGlyphs(int selectedIndex = -1)
    {
        glyphEntries = vision.GetGlyphs();
        DisplayGlyphs(selectedIndex < 0 ? [] : [selectedIndex]);
    }

    private void RefreshGlyphsPreservingSelection()
    {
        int[] selected = SelectedGlyphIndices();
        glyphEntries = vision.GetGlyphs();
        DisplayGlyphs(selected);
    }

    /// <summary>
    /// Rebuilds the list from `glyphEntries`, keeping rows whose text or data contains the query,
    /// ignoring case. Each row keeps its original index. While `refreshingGlyphs` is set, selection
    /// events skip `UpdateGlyphPreview`, so the preview is updated once at the end.
    /// </summary>
    private void DisplayGlyphs(IReadOnlyCollection<int> selectedIndices)
    {
        string query = glyphSearch.Text.Trim();
        HashSet<int> wanted = [.. selectedIndices];
        ListViewItem? firstSelected = null;
        refreshingGlyphs = true;
        glyphs.BeginUpdate();
        try
        {
            glyphs.Items.Clear();
            for (int index = 0; index < glyphEntries.Count; index++)
            {
                GlyphEntry entry = glyphEntries[index];
                if (query.Length > 0
                    && !entry.Text.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && !entry.Data.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                ListViewItem item = new([entry.Text, entry.Data]) { Tag = new GlyphRow(index, entry) };
                glyphs.Items.Add(item);
                if (wanted.Contains(index))
                {
                    item.Selected = true;
                    firstSelected ??= item;
                }
            }
        }
        finally
        {
            glyphs.EndUpdate();
            refreshingGlyphs = false;
        }
        // Focusing the first selected row makes `UpdateGlyphPreview` show that row.
        if (firstSelected is not null)
        {
            firstSelected.Focused = true;
            firstSelected.EnsureVisible();
        }

        // With a filter the count reads as shown/total, for example 3/120.
        string shown = query.Length == 0 ? $"{glyphEntries.Count} 条" : $"{glyphs.Items.Count}/{glyphEntries.Count} 条";
        string name = dictionaryPath is null ? "新建字库" : Path.GetFileName(dictionaryPath);
        glyphInfo.Text = $"槽位 {currentDictionarySlot} · {name}{(dirty ? " *" : string.Empty)} · {shown}";
        UpdateGlyphPreview();
    }

    private void UpdateGlyphPreview()
    {
        if (refreshingGlyphs)
        {
            return;
        }
        if (glyphs.SelectedItems.Count == 0)
        {
            ReplaceBitmap(glyphCanvas, null);
            return;
        }

        // Prefers the focused row if it is selected, otherwise the first selected row.
        ListViewItem focused = glyphs.FocusedItem is { Selected: true } selected ? selected : glyphs.SelectedItems[0];
        if (focused.Tag is not GlyphRow row)
        {
            return;
        }
        RunAction(() => ReplaceBitmap(glyphCanvas, MaskBitmap(vision.PreviewGlyph(row.Entry))));
    }

    private void OpenGlyphEditor()
    {
        // Editing needs exactly one selected row.
        if (glyphs.SelectedItems.Count != 1 || glyphs.SelectedItems[0].Tag is not GlyphRow row)
        {
            throw new InvalidOperationException("请先选择一个字形，再编辑点阵。");
        }
        int index = row.Index;
        GlyphEntry entry = row.Entry;
        BinaryPreview current = vision.PreviewGlyph(entry);
        bool saved = false;
        using GlyphEditorDialog editor = new(this, entry.Text, current, edited =>
        {
            // The callback gets the index and entry captured before the dialog opened. `saved` is
            // true only when `ReplaceGlyphPixels` accepts the edit.
            saved = vision.ReplaceGlyphPixels(index, entry, edited);
        });
        // Cancelling, or an edit that was not applied, leaves `dirty` and the list unchanged.
        if (editor.ShowDialog(this) != DialogResult.OK || !saved)
        {
            return;
        }
        dirty = true;
        RefreshGlyphs(index);
        SetStatus($"已修改字形「{entry.Text}」。保存字库可写入文件。");
    }
}
