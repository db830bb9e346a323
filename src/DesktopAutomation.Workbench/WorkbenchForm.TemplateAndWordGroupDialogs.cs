/*
 * Two modal dialogs opened from the workbench. The template editor reads the source image's pixels
 * once and keeps a per-pixel bool mask of which pixels are transparent. Every edit builds a new
 * mask and passes it to Apply, which records history and re-renders. Saving renders the mask
 * either as an alpha PNG or as a 24-bit BMP where all transparent pixels share one unused color
 * and the four corners are forced transparent. The word-group dialog copies the workbench's
 * recognition settings into its inputs, runs a test when first shown and on demand, and clears
 * stale results whenever a setting that affects the test changes.
 */
using DesktopAutomation;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DesktopAutomation.Workbench;

sealed partial class WorkbenchForm : Form
{
    sealed partial class TemplateEditorDialog : Form
    {
        /// <summary>
        /// Shows the rendered preview. Clicks arrive as PixelPicked and drags as SelectionChanged,
        /// and the constructor handles both.
        /// </summary>
        readonly ImageCanvas canvas = new("")
        {
            Dock = DockStyle.Fill,
            SelectableImage = true,
            Checkerboard = true
        };
        /// <summary>
        /// Per-channel color distance, used only in click mode. At 0 only the exact RGB matches; at
        /// 255 every pixel matches.
        /// </summary>
        readonly NumericUpDown tolerance = new()
        {
            Minimum = 0,
            Maximum = 255,
            Width = 60,
            AccessibleName = "透明色容差",
            Margin = new Padding(0, 4, 12, 2)
        };
        readonly Label summary = Caption("");
        /// <summary>
        /// Index order matters: 0 removes by click, 1 makes a dragged box transparent, and 2
        /// restores it. The handlers and UpdateSummary test these indices.
        /// </summary>
        readonly ComboBox mode = new()
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 146,
            AccessibleName = "透明模板编辑模式",
            Margin = new Padding(0, 4, 7, 2)
        };
        /// <summary>
        /// Undo and redo stacks of whole masks, with the top at the end, each capped at six by
        /// Push. A stored mask is never written to afterwards, because every edit and Render clones
        /// before changing anything, so removed and a stack can share one array.
        /// </summary>
        readonly List<bool[]> undo = [];
        readonly List<bool[]> redo = [];

        public TemplateEditorDialog(WorkbenchForm owner, Bitmap source)
        {
            // The pixels are read once, and every later mask and render refers back to original.
            // removed starts all false, so nothing is transparent at first.
            pixelSize = source.Size;
            original = ReadOpaquePixels(source);
            removed = new bool[original.Length];
            Text = "编辑透明模板";
            Font = owner.Font;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new(764, 535);
            MinimumSize = new(650, 380);
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Paper;
            ForeColor = Ink;
            AutoScaleMode = AutoScaleMode.Font;

            var layout = Rows([38, -1, 29, 39]);
            layout.Padding = new(12, 8, 12, 6);
            Controls.Add(layout);
            var toolbar = Flow();
            toolbar.Controls.Add(mode);
            toolbar.Controls.Add(FlowCaption("色差"));
            toolbar.Controls.Add(tolerance);
            // Undo and redo share Step, with the two stacks swapped.
            undoButton = owner.ActionButton("撤销", () => Step(undo, redo), secondary: true);
            redoButton = owner.ActionButton("重做", () => Step(redo, undo), secondary: true);
            toolbar.Controls.Add(undoButton);
            toolbar.Controls.Add(redoButton);
            toolbar.Controls.Add(owner.ActionButton("恢复原图", Restore, secondary: true));
            layout.Controls.Add(toolbar, 0, 0);
            canvas.AccessibleName = "透明模板预览";
            canvas.Cursor = Cursors.Cross;
            layout.Controls.Add(canvas, 0, 1);
            layout.Controls.Add(summary, 0, 2);
            var buttons = Flow();
            buttons.FlowDirection = FlowDirection.RightToLeft;
            var close = owner.ActionButton("关闭");
            close.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(close);
            buttons.Controls.Add(owner.ActionButton("保存透明 PNG", () => Save(ImageFormat.Png), emphasized: true));
            buttons.Controls.Add(owner.ActionButton("保存找图 BMP", () => Save(ImageFormat.Bmp)));
            layout.Controls.Add(buttons, 0, 3);
            CancelButton = close;
            canvas.PixelPicked += MakeColorTransparent;
            // In the box modes a drag is applied once and the selection is cleared right away, so
            // no rectangle stays drawn. In click mode the drag is discarded.
            canvas.SelectionChanged += area =>
            {
                if (mode.SelectedIndex != 0) ApplyRegion(area, mode.SelectedIndex == 1);
                canvas.Selection = null;
            };
            mode.Items.AddRange(["点击去除同色", "框选设为透明", "框选恢复像素"]);
            mode.SelectedIndexChanged += (_, _) =>
            {
                canvas.PickPixel = mode.SelectedIndex == 0;
                tolerance.Enabled = canvas.PickPixel;
                UpdateSummary();
            };
            // Set after the handler is attached so that it runs now, turning on pixel picking and
            // the tolerance box and filling the summary. UpdatePreview then relies on undoButton
            // and redoButton already being created above.
            mode.SelectedIndex = 0;
            UpdatePreview();
        }

        static int[] ReadOpaquePixels(Bitmap source)
        {
            // Locking as 32bpp ARGB makes each pixel exactly one int whatever the source format,
            // so pixels[y * width + x] addresses it. The lock names the format because libgdiplus
            // keeps the source format when cloning.
            using var copy = source.Clone(new(Point.Empty, source.Size), PixelFormat.Format32bppArgb);
            // Rows are copied one at a time from Scan0 + Stride * row because the locked buffer's
            // row length is Stride bytes, which need not equal width times four, while pixels is
            // packed.
            var data = copy.LockBits(new(Point.Empty, copy.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var pixels = new int[copy.Width * copy.Height];
            try
            {
                for (var row = 0; row < copy.Height; row++)
                    Marshal.Copy(data.Scan0 + data.Stride * row, pixels, row * copy.Width, copy.Width);
            }
            finally { copy.UnlockBits(data); }
            return pixels;
        }

        /// <summary>
        /// Compares against the original colors, not the current mask, and only ORs into a copy, so
        /// this never restores a pixel. Alpha is ignored; R, G and B must each differ by at most
        /// the tolerance. Example: with tolerance 10 and a click on (100, 50, 50), the pixel (108,
        /// 45, 60) is removed since 8, 5 and 10 are all within 10, but (111, 50, 50) stays.
        /// </summary>
        void MakeColorTransparent(Point point)
        {
            var limit = (int)tolerance.Value;
            var color = original[point.Y * pixelSize.Width + point.X];
            var next = (bool[])removed.Clone();
            for (var i = 0; i < original.Length; i++)
            {
                var pixel = original[i];
                next[i] |= Math.Abs((pixel >> 16 & 255) - (color >> 16 & 255)) <= limit
                    && Math.Abs((pixel >> 8 & 255) - (color >> 8 & 255)) <= limit
                    && Math.Abs((pixel & 255) - (color & 255)) <= limit;
            }
            Apply(next);
        }

        void ApplyRegion(Rectangle region, bool makeTransparent)
        {
            var next = (bool[])removed.Clone();
            // Each rectangle row is one contiguous run starting at y * width + Left, so the
            // rectangle must lie inside the image or Array.Fill throws. Filling with true clears
            // the box; filling with false brings back the original pixels.
            for (var y = region.Top; y < region.Bottom; y++)
                Array.Fill(next, makeTransparent, y * pixelSize.Width + region.Left, region.Width);
            Apply(next);
        }

        /// <summary>
        /// Restoring goes through Apply like any edit, so it can itself be undone.
        /// </summary>
        void Restore() => Apply(new bool[original.Length]);

        void Apply(bool[] next)
        {
            // An edit that changes no pixel records no history and keeps the redo stack, so
            // clicking an already removed color costs nothing.
            if (next.AsSpan().SequenceEqual(removed)) return;
            Push(undo, removed);
            // Any real edit discards the redo branch.
            redo.Clear();
            removed = next;
            UpdatePreview();
        }

        static void Push(List<bool[]> history, bool[] state)
        {
            // Drops the oldest entry once six are held, so at most six steps can be undone or
            // redone.
            if (history.Count >= 6) history.RemoveAt(0);
            history.Add(state);
        }

        void Step(List<bool[]> from, List<bool[]> to)
        {
            // The current mask goes onto the opposite stack before the top of from becomes
            // current, so an undo followed by a redo returns to the same mask.
            if (from.Count == 0) return;
            Push(to, removed);
            removed = from[^1];
            from.RemoveAt(from.Count - 1);
            UpdatePreview();
        }

        Bitmap Render(bool asFindImageBitmap)
        {
            // For PNG the live mask is read directly, and masked pixels are written as
            // transparentKey's initial 0, which has zero alpha.
            var alpha = removed;
            var transparentKey = 0;
            // A find-image BMP has no alpha, so transparency is marked by one color. The four
            // corners are forced transparent on a copy, and the chosen color must be one that no
            // remaining visible pixel uses. With no removed pixel, every pixel is written opaque.
            if (asFindImageBitmap && removed.Contains(true))
            {
                alpha = (bool[])removed.Clone();
                // alpha[^pixelSize.Width] is the first pixel of the last row, so the four indices
                // are the top-left, top-right, bottom-left and bottom-right corners.
                alpha[0] = alpha[pixelSize.Width - 1] = alpha[^pixelSize.Width] = alpha[^1] = true;
                if (!alpha.Contains(false))
                    throw new InvalidOperationException("去掉透明像素和四角后没有可找图的内容，请恢复部分像素或扩大选区。");
                // One slot per 24-bit RGB value (16,777,216 entries), marked for each color a
                // visible pixel uses.
                var used = new bool[0x1000000];
                for (var i = 0; i < original.Length; i++)
                    if (!alpha[i]) used[original[i] & 0x00FFFFFF] = true;
                // The search starts at 0xFF00FF and falls back to the start of the table. For
                // example, if 0xFF00FF is used but 0xFF0100 is not, the key becomes 0xFF0100, made
                // opaque so it survives the conversion to 24 bits.
                var free = Array.IndexOf(used, false, 0xFF00FF);
                if (free < 0) free = Array.IndexOf(used, false);
                transparentKey = unchecked((int)0xFF000000) | free;
            }
            var bitmap = new Bitmap(pixelSize.Width, pixelSize.Height, PixelFormat.Format32bppArgb);
            try
            {
                var data = bitmap.LockBits(new(Point.Empty, bitmap.Size), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                try
                {
                    var row = new int[pixelSize.Width];
                    for (var y = 0; y < pixelSize.Height; y++)
                    {
                        for (var x = 0; x < pixelSize.Width; x++)
                            row[x] = alpha[y * pixelSize.Width + x] ? transparentKey : original[y * pixelSize.Width + x] | unchecked((int)0xFF000000);
                        Marshal.Copy(row, 0, data.Scan0 + data.Stride * y, row.Length);
                    }
                }
                finally { bitmap.UnlockBits(data); }
                // For PNG the caller takes ownership of this bitmap. For BMP it only feeds the
                // 24bpp copy below and is disposed in the inner finally.
                if (!asFindImageBitmap) return bitmap;
                // Drawing the ARGB bitmap onto a 24bpp surface gives the BMP its format. Every
                // pixel is opaque at this point, so the colors, the key included, carry over
                // unchanged.
                var clean = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb);
                try
                {
                    using var graphics = Graphics.FromImage(clean);
                    graphics.DrawImageUnscaled(bitmap, 0, 0);
                    return clean;
                }
                catch { clean.Dispose(); throw; }
                finally { bitmap.Dispose(); }
            }
            catch { bitmap.Dispose(); throw; }
        }

        void UpdatePreview()
        {
            // The new preview is installed before the old one is disposed, so the canvas never
            // holds a disposed bitmap.
            var next = Render(false);
            var old = canvas.Bitmap;
            canvas.ReplacePreview(next);
            old?.Dispose();
            // Buttons follow the stack sizes after every change, including undo and redo
            // themselves.
            undoButton.Enabled = undo.Count > 0;
            redoButton.Enabled = redo.Count > 0;
            UpdateSummary();
        }

        void UpdateSummary()
        {
            var action = mode.SelectedIndex switch { 0 => "点击像素，把同色像素设为透明。色差按 RGB 各通道计算。", 1 => "拖出矩形，把框内像素设为透明。", _ => "拖出矩形，恢复框内原色。" };
            summary.Text = $"{pixelSize.Width} × {pixelSize.Height}    {action}";
        }

        void Save(ImageFormat format)
        {
            var findImage = format.Equals(ImageFormat.Bmp);
            // Saving is refused when the mask hides every pixel, for both formats.
            if (!removed.Contains(false))
                throw new InvalidOperationException("模板所有像素均为透明，请先恢复目标内容。");
            // The prompt is skipped for PNG, for a BMP with no transparent pixel, and for a BMP
            // whose four corners are already transparent. Only a BMP export that would newly make
            // corners transparent asks first, and Cancel returns without saving.
            if (findImage && removed.Contains(true) && removed[0] && removed[pixelSize.Width - 1] && removed[^pixelSize.Width] && removed[^1]
                || !findImage || !removed.Contains(true) || MessageBox.Show(this, "找图 BMP 用四角颜色表示透明，导出时会将四个角设为透明。继续保存？", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
            {
                using var save = new SaveFileDialog
                {
                    Title = findImage ? "保存找图 BMP" : "保存透明 PNG",
                    Filter = findImage ? "BMP 图片|*.bmp" : "PNG 图片|*.png",
                    DefaultExt = findImage ? "bmp" : "png",
                    FileName = findImage ? "找图模板.bmp" : "透明模板.png"
                };
                if (save.ShowDialog(this) != DialogResult.OK) return;
                // Rendering happens after the file is chosen. Render can still throw here when the
                // corners plus the mask cover every pixel.
                using var bitmap = Render(findImage);
                SaveBitmap(save.FileName, bitmap, format);
                summary.Text = $"已保存 {Path.GetFileName(save.FileName)}。";
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The canvas holds the last preview rendered by UpdatePreview, which this dialog owns.
            if (disposing) canvas.Bitmap?.Dispose();
            base.Dispose(disposing);
        }
    }

    sealed partial class WordGroupDialog : Form
    {
        readonly ImageVisionSession session;
        readonly RadioButton withDictionary = new() { Text = "有字库", AutoSize = true };
        readonly RadioButton withoutDictionary = new() { Text = "无字库", AutoSize = true };
        internal NumericUpDown RowGap { get; } = GapInput("行间距");
        internal NumericUpDown ColumnGap { get; } = GapInput("列间距");
        internal NumericUpDown LineHeight { get; } = GapInput("平均行高");
        internal NumericUpDown WordSimilarity { get; } = SimilarityInput("词组相似度");
        internal CheckBox Precise { get; } = new()
        {
            Text = "精准识别",
            AutoSize = true,
            Margin = new Padding(3, 6, 8, 0)
        };
        readonly CheckBox useSpacing = new()
        {
            Text = "单独设置词间距",
            AutoSize = true,
            Margin = new Padding(0, 6, 5, 0)
        };
        readonly NumericUpDown spacing = GapInput("词间距");
        /// <summary>
        /// Null means no separate word spacing, so the spacing box's value is ignored while the box
        /// is unchecked.
        /// </summary>
        internal int? Spacing => useSpacing.Checked ? (int)spacing.Value : null;
        /// <summary>
        /// Starts from the owner's flag and becomes true once the user toggles Precise; nothing
        /// here sets it back to false.
        /// </summary>
        internal bool Configured { get; private set; }
        internal CheckBox ApplyToExtraction { get; } = new() { Text = "将间距用于批量提字", AutoSize = true };
        readonly Region sourceArea;
        readonly string color;
        readonly ImageCanvas preview = new("选区")
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        readonly ListView hits = ListTable();
        readonly Button run;
        readonly Button copy;
        readonly Label summary = Caption("");
        readonly FlowLayoutPanel options = Flow();
        readonly FlowLayoutPanel advanced = Flow();
        IReadOnlyList<WordGroup> groups = [];
        bool running;
        bool closeAfterRun;

        /// <summary>
        /// Gap inputs accept whole pixels from 0 to 255.
        /// </summary>
        static NumericUpDown GapInput(string label) => new()
        {
            AccessibleName = label,
            Minimum = 0,
            Maximum = 255,
            Width = 55,
            Margin = new Padding(0, 4, 12, 0)
        };

        /// <summary>
        /// Similarity ranges from 0.01 to 1 in steps of 0.01, so zero cannot be entered.
        /// </summary>
        static NumericUpDown SimilarityInput(string label) => new()
        {
            AccessibleName = label,
            Minimum = .01M,
            Maximum = 1,
            DecimalPlaces = 2,
            Increment = .01M,
            Width = 59,
            Margin = new Padding(0, 4, 12, 0)
        };

        /// <summary>
        /// Called on every change to a setting that affects the test, so the table, outlines and
        /// copy button never show results computed with other parameters.
        /// </summary>
        void ResetResults()
        {
            hits.Items.Clear();
            groups = [];
            preview.Selection = null;
            preview.Outlines = [];
            copy.Enabled = false;
            summary.ForeColor = Subtle;
            summary.Text = "参数已修改，点「运行测试」查看结果。";
        }

        internal WordGroupDialog(WorkbenchForm owner, Bitmap crop, Region area)
        {
            session = owner.vision;
            sourceArea = area;
            color = owner.colorInput.Text.Trim();
            Font = owner.Font;
            Text = "词组测试";
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            MinimumSize = new Size(750, 400);
            ClientSize = new Size(875, 490);
            BackColor = Paper;
            ForeColor = Ink;

            var layout = Rows([38, 35, 49, -1, 40]);
            layout.Padding = new Padding(12, 8, 12, 6);
            Controls.Add(layout);
            // run is also the AcceptButton, so pressing Enter starts a test.
            run = owner.ActionButton("运行测试", null, true);
            run.Click += async (_, _) => await RunTest();
            var optionsLine = Columns([-1, 88]);
            optionsLine.Controls.Add(options, 0, 0);
            optionsLine.Controls.Add(run, 1, 0);
            layout.Controls.Add(optionsLine, 0, 0);
            // Dictionary mode is preselected only when the owner has glyph entries.
            withDictionary.Checked = owner.glyphEntries.Count > 0;
            withoutDictionary.Checked = !withDictionary.Checked;
            RowGap.Value = owner.wordRowGap;
            ColumnGap.Value = owner.wordColumnGap;
            LineHeight.Value = owner.wordLineHeight;
            WordSimilarity.Value = owner.similarityInput.Value;
            // When the owner has no word spacing, the box shows 5 but stays disabled, and Spacing
            // returns null.
            var configuredSpacing = owner.wordSpacing;
            spacing.Value = configuredSpacing ?? 5;
            spacing.Enabled = useSpacing.Checked = configuredSpacing is not null;
            Precise.Checked = owner.preciseRecognition;
            Configured = owner.configuredRecognition;
            ApplyToExtraction.Checked = owner.useWordGapsForExtraction;
            withDictionary.Margin = new Padding(0, 6, 8, 0);
            withoutDictionary.Margin = new Padding(0, 6, 14, 0);
            options.Controls.AddRange([withDictionary, withoutDictionary,
                FlowCaption("行间距"), RowGap, FlowCaption("列间距"), ColumnGap]);
            advanced.Controls.AddRange([useSpacing, spacing, FlowCaption("平均行高"), LineHeight,
                FlowCaption("词组相似度"), WordSimilarity, Precise]);
            layout.Controls.Add(advanced, 0, 1);
            layout.Controls.Add(Caption("""
间距以原图像素计。启用词间距后，词组横向合并使用词间距，批量提字继续使用列间距。
平均行高为 0 时按行间距分行。设定行高后，优先在空白行处拆分过高的行带。
"""), 0, 2);

            var split = Columns([-54, -46]);
            var left = owner.Surface("选区与词组边界", [-1, 27]);
            left.Margin = new Padding(0, 0, 5, 0);
            preview.Bitmap = crop;
            left.Controls.Add(preview, 0, 1);
            left.Controls.Add(Caption($"原图选区  {area.X}, {area.Y}  /  {area.Width} × {area.Height}"), 0, 2);
            split.Controls.Add(left, 0, 0);
            var right = owner.Surface("词组结果", [-1, 34]);
            right.Margin = new Padding(5, 0, 0, 0);
            hits.AccessibleName = "词组结果表";
            hits.Columns.Add("文字", 105);
            hits.Columns.Add("原图 X", 58);
            hits.Columns.Add("原图 Y", 58);
            hits.Columns.Add("宽", 44);
            hits.Columns.Add("高", 44);
            // Rows map to outlines by index, so the table must hold one row per outline in the
            // same order. Selecting several rows or none clears the highlight.
            hits.SelectedIndexChanged += (_, _) => preview.Selection = hits.SelectedIndices.Count == 1
                ? preview.Outlines[hits.SelectedIndices[0]] : null;
            right.Controls.Add(hits, 0, 1);
            var copyLine = Flow();
            copy = owner.ActionButton("复制结果");
            copy.Enabled = false;
            copy.Click += (_, _) => CopyResults();
            copyLine.Controls.Add(copy);
            right.Controls.Add(copyLine, 0, 2);
            split.Controls.Add(right, 1, 0);
            layout.Controls.Add(split, 0, 3);

            var summaryLine = Columns([-1, 165, 68]);
            summaryLine.Controls.Add(summary, 0, 0);
            ApplyToExtraction.Margin = new Padding(0, 8, 0, 0);
            summaryLine.Controls.Add(ApplyToExtraction, 1, 0);
            var close = owner.ActionButton("关闭", secondary: true);
            close.DialogResult = DialogResult.Cancel;
            summaryLine.Controls.Add(close, 2, 0);
            layout.Controls.Add(summaryLine, 0, 4);
            CancelButton = close;
            AcceptButton = run;
            // Only withDictionary is watched, because the two radio buttons share a parent and
            // switching either one changes withDictionary's Checked state. Changing
            // ApplyToExtraction leaves the results in place.
            withDictionary.CheckedChanged += (_, _) => ResetResults();
            RowGap.ValueChanged += (_, _) => ResetResults();
            ColumnGap.ValueChanged += (_, _) => ResetResults();
            LineHeight.ValueChanged += (_, _) => ResetResults();
            WordSimilarity.ValueChanged += (_, _) => ResetResults();
            spacing.ValueChanged += (_, _) => ResetResults();
            useSpacing.CheckedChanged += (_, _) =>
            {
                spacing.Enabled = useSpacing.Checked;
                ResetResults();
            };
            Precise.CheckedChanged += (_, _) =>
            {
                Configured = true;
                ResetResults();
            };
            // A test runs as soon as the dialog appears, using the owner's settings copied above.
            Shown += async (_, _) => await RunTest();
        }
    }
}
