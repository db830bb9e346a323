/*
 * Holds two workbench asset dialogs and the state of a dictionary slot. The import dialog reads or
 * decodes a copy of an asset on a worker thread and passes the bytes to the owning form. The glyph
 * editor dialog wraps a GlyphGrid, which keeps the working bool grid, a list of undo/redo
 * snapshots and a running foreground count. GlyphGrid raises PixelChanged after each change so the
 * dialog can refresh its buttons and status line. Mouse strokes are drawn into cells, and a
 * finished stroke becomes one history entry. On apply, the grid is turned back into a row-major
 * BinaryPreview and passed to the caller's save callback.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DesktopAutomation;

namespace DesktopAutomation.Workbench;

internal sealed partial class WorkbenchForm
{
    private sealed partial class DamoImportDialog : Form
    {
        private async void Import(WorkbenchForm owner, Control layout)
        {
            bool directMode = direct.Checked;
            // Direct mode needs the source plus all three credential fields; the other mode needs
            // only the source path.
            if (source.TextLength == 0 || (directMode && (password.TextLength == 0 ||
                registrationCode.TextLength == 0 || registrationExtra.TextLength == 0)))
            {
                status.Text = directMode ? "请选择素材并填写原口令、注册码和附加码。" : "请选择要导入的已解密副本。";
                return;
            }
            bool dictionaryImport = dictionary.Checked;
            // Confirmation is asked before any file is read, so declining leaves the dialog
            // untouched and still editable.
            if (dictionaryImport && !owner.ConfirmDictionaryChange()) return;
            // Control text is copied into locals here because the lambdas below run on a
            // thread-pool thread, which must not read WinForms controls.
            string sourcePath = source.Text;
            string secret = password.Text;
            string registration = registrationCode.Text;
            string extra = registrationExtra.Text;
            running = true;
            status.Text = directMode ? "正在授权并处理临时副本…" : "正在读取素材副本…";
            status.ForeColor = Subtle;
            // The whole layout is disabled while the read is in flight, so the user cannot start a
            // second import or edit the inputs.
            layout.Enabled = false;
            byte[]? bytes = null;
            try
            {
                bytes = directMode
                    ? await Task.Run(() => DamoAssetMigration.DecodeCopy(sourcePath, secret, registration, extra))
                    : await Task.Run(() => DamoAssetMigration.ReadPlainCopy(sourcePath));
                try { owner.ImportDecodedDamoAsset(bytes, sourcePath, dictionaryImport); }
                catch (Exception exception) when (exception is ArgumentException or AutomationException)
                {
                    // Argument and automation failures from the owner's import are rewrapped with
                    // a message telling the user to decrypt and save a copy first. The message
                    // depends on whether a dictionary or an image was expected, and the original
                    // is kept as the inner exception.
                    throw new InvalidDataException(dictionaryImport ? "文件不是支持的明文点阵字库。请确认已在大漠工具解密并保存副本。" :
                        "文件不是支持的图片。请确认已在大漠工具解密并保存副本。", exception);
                }
                running = false;
                DialogResult = DialogResult.OK;
            }
            catch (Exception exception) when (IsExpected(exception) || exception is System.ComponentModel.Win32Exception)
            {
                status.ForeColor = Color.Firebrick;
                status.Text = exception.Message;
            }
            finally
            {
                running = false;
                // The decoded buffer is wiped on success and on failure alike, after the owner has
                // finished with it.
                if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
                // Once DialogResult is OK the form may close and be disposed before this
                // continuation runs, so controls are only touched while it is still alive.
                if (!IsDisposed)
                {
                    ClearCredentials();
                    layout.Enabled = true;
                }
            }
        }
    }

    private sealed record GlyphRow(int Index, GlyphEntry Entry);

    private sealed class GlyphEditorDialog : Form
    {
        private readonly GlyphGrid grid;
        private readonly Label status;
        private readonly Button undo;
        private readonly Button redo;
        private readonly Button save;

        internal GlyphEditorDialog(WorkbenchForm owner, string label, BinaryPreview source,
            Action<BinaryPreview> savePixels)
        {
            status = Caption("");
            Text = "编辑字形 · " + label;
            Font = owner.Font;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Paper;
            ForeColor = Ink;
            // Each glyph dot gets about 22 px, clamped to a usable window. For example, a 10×12
            // source gives 256 wide, raised to 360, and 380 high, which is within 280–760.
            ClientSize = new Size(Math.Clamp(source.Width * 22 + 36, 360, 900),
                Math.Clamp(source.Height * 22 + 116, 280, 760));
            TableLayoutPanel layout = Rows([31, -1, 35, 36]);
            layout.Padding = new Padding(12);
            Controls.Add(layout);
            layout.Controls.Add(Caption("左键绘制  ·  右键擦除  ·  拖动可连续修改"), 0, 0);
            grid = new GlyphGrid(source);
            Panel viewport = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = grid.BackColor };
            viewport.Controls.Add(grid);
            layout.Controls.Add(viewport, 0, 1);
            grid.PixelChanged += (_, _) => UpdateState();
            FlowLayoutPanel tools = Flow();
            undo = owner.ActionButton("撤销", null, false, true);
            redo = owner.ActionButton("重做", null, false, true);
            Button reset = owner.ActionButton("还原原样", null, false, true);
            undo.Click += (_, _) => grid.Undo();
            redo.Click += (_, _) => grid.Redo();
            reset.Click += (_, _) => grid.Reset();
            int[] scales = [0, 4, 8, 16, 24, 32];
            ComboBox zoom = new()
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = "点阵缩放",
                Width = 78,
                Margin = new Padding(2, 4, 3, 0)
            };
            zoom.Items.AddRange(["适应窗口", "4×", "8×", "16×", "24×", "32×"]);
            zoom.SelectedIndex = 0;
            // Index 0 in scales means fit to window. The largest scale that fits both axes is
            // used, after 16 px of slack, and then clamped to 1–32. A 400×300 viewport with a
            // 10×12 glyph gives min(384/10, 284/12) = min(38, 23) = 23.
            Action fitToWindow = () =>
            {
                int scale = scales[zoom.SelectedIndex];
                if (scale == 0)
                {
                    scale = Math.Clamp(Math.Min((viewport.ClientSize.Width - 16) / source.Width,
                        (viewport.ClientSize.Height - 16) / source.Height), 1, 32);
                }
                grid.SetScale(scale);
                viewport.AutoScrollPosition = Point.Empty;
            };
            zoom.SelectedIndexChanged += (_, _) => fitToWindow();
            // Refitting on resize also recomputes fixed zooms, and each refit scrolls back to the
            // top-left corner.
            viewport.SizeChanged += (_, _) => fitToWindow();
            Shown += (_, _) => fitToWindow();
            tools.Controls.AddRange([undo, redo, reset, zoom]);
            layout.Controls.Add(tools, 0, 2);
            TableLayoutPanel commands = Columns([-1, 70, 70]);
            commands.Controls.Add(status, 0, 0);
            Button cancel = owner.ActionButton("取消", null, false, true);
            cancel.DialogResult = DialogResult.Cancel;
            save = owner.ActionButton("应用", null, true, true);
            save.Click += (_, _) =>
            {
                // Apply refuses an empty glyph even though UpdateState already disables the
                // button, since AcceptButton can still route Enter here.
                if (grid.ForegroundCount == 0)
                {
                    status.ForeColor = Color.Firebrick;
                    status.Text = "至少保留一个前景像素。";
                    return;
                }
                try
                {
                    savePixels(grid.ToPreview());
                    DialogResult = DialogResult.OK;
                }
                catch (Exception exception) when (IsExpected(exception))
                {
                    status.Text = exception.Message;
                    status.ForeColor = Color.Firebrick;
                }
            };
            commands.Controls.Add(cancel, 1, 0);
            commands.Controls.Add(save, 2, 0);
            layout.Controls.Add(commands, 0, 3);
            CancelButton = cancel;
            AcceptButton = save;
            grid.Focus();
            UpdateState();
        }

        private void UpdateState()
        {
            undo.Enabled = grid.CanUndo;
            redo.Enabled = grid.CanRedo;
            save.Enabled = grid.ForegroundCount > 0;
            // Any pixel change resets the status to the neutral colour, so an earlier save error
            // disappears after the next edit.
            status.ForeColor = Subtle;
            status.Text = grid.ForegroundCount == 0
                ? "至少保留一个前景像素。"
                : $"{grid.WidthPixels} × {grid.HeightPixels} 点阵   前景 {grid.ForegroundCount} 像素";
        }
    }

    private sealed class GlyphGrid : Control
    {
        /// <summary>
        /// Margin in client pixels around the dot area. Mouse mapping and painting both offset by
        /// it.
        /// </summary>
        private const int Edge = 7;
        /// <summary>
        /// Maximum number of snapshots kept. At the limit, Commit drops the oldest before adding.
        /// </summary>
        private const int HistoryLimit = 96;
        private readonly bool[,] initial;
        private readonly List<bool[,]> history = [];
        /// <summary>
        /// Side length of one dot in pixels. It stays 1 until the dialog first calls SetScale.
        /// </summary>
        private int cell = 1;
        /// <summary>
        /// Position of the snapshot that matches the current pixels. Entries after it are redo
        /// states.
        /// </summary>
        private int historyIndex;
        private bool[,] pixels;
        /// <summary>
        /// Previous cell of the current stroke, or null after the pointer left the grid, so
        /// re-entry starts a new segment instead of drawing a line across the outside.
        /// </summary>
        private Point? last;
        private MouseButtons drawingButton;
        private int foregroundCount;
        /// <summary>
        /// Set when a stroke altered any cell. FinishStroke uses it so that clicks which change
        /// nothing add no history entry.
        /// </summary>
        private bool strokeChanged;

        internal event EventHandler? PixelChanged;

        internal GlyphGrid(BinaryPreview source)
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(27, 37, 48);
            Cursor = Cursors.Cross;
            AccessibleName = "字形点阵";
            // Source pixels are row-major, with index y * Width + x, and any nonzero byte counts
            // as foreground.
            pixels = new bool[source.Height, source.Width];
            for (int y = 0; y < source.Height; y++)
            {
                for (int x = 0; x < source.Width; x++)
                    pixels[y, x] = source.Pixels[y * source.Width + x] != 0;
            }
            initial = Clone(pixels);
            // The initial state is snapshot 0. Reset compares against the initial field, so it
            // still works after the history limit has dropped this entry.
            history.Add(initial);
            foregroundCount = CountInk();
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserMouse, true);
        }

        internal int WidthPixels => pixels.GetLength(1);
        internal int HeightPixels => pixels.GetLength(0);
        internal int ForegroundCount => foregroundCount;
        internal bool CanUndo => historyIndex > 0;
        internal bool CanRedo => historyIndex + 1 < history.Count;

        /// <summary>
        /// Resizing the control to the whole grid plus margins lets the scrolling viewport handle
        /// grids larger than the window.
        /// </summary>
        internal void SetScale(int size)
        {
            cell = size;
            Size = new Size(WidthPixels * cell + Edge * 2, HeightPixels * cell + Edge * 2);
            Invalidate();
        }

        internal BinaryPreview ToPreview()
        {
            byte[] data = new byte[pixels.Length];
            for (int y = 0; y < HeightPixels; y++)
            {
                // This is the reverse of the constructor's mapping, writing foreground as 1 and
                // background as 0.
                for (int x = 0; x < WidthPixels; x++) data[y * WidthPixels + x] = pixels[y, x] ? (byte)1 : (byte)0;
            }
            return new BinaryPreview(WidthPixels, HeightPixels, data);
        }

        internal void Undo()
        {
            if (!CanUndo) return;
            historyIndex--;
            Restore(history[historyIndex]);
        }

        internal void Redo()
        {
            if (!CanRedo) return;
            historyIndex++;
            Restore(history[historyIndex]);
        }

        internal void Reset()
        {
            // Reset goes through Commit, so returning to the original is itself undoable. It does
            // nothing when the pixels already match.
            if (!pixels.Cast<bool>().SequenceEqual(initial.Cast<bool>())) { Restore(initial); Commit(); }
        }

        private void Restore(bool[,] snapshot)
        {
            // Pixels always get a copy, so later strokes cannot change the stored history snapshot
            // in place.
            pixels = Clone(snapshot);
            foregroundCount = CountInk();
            Invalidate();
            PixelChanged?.Invoke(this, EventArgs.Empty);
        }

        private int CountInk()
        {
            int count = 0;
            foreach (bool value in pixels)
                if (value) count++;
            return count;
        }

        private void Commit()
        {
            // A new edit after undo discards all redo states beyond the current index.
            if (historyIndex + 1 < history.Count)
                history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
            if (history.Count == HistoryLimit) history.RemoveAt(0);
            history.Add(Clone(pixels));
            historyIndex = history.Count - 1;
            PixelChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.FillRectangle(Brushes.White, Edge, Edge, WidthPixels * cell, HeightPixels * cell);
            using Pen grid = new(Color.FromArgb(95, 119, 137));
            Rectangle dirty = e.ClipRectangle;
            // Only cells overlapping the clip rectangle are visited. The start row and column come
            // from the clip's top-left corner less the margin, divided by the cell size.
            for (int y = Math.Max(0, (dirty.Top - Edge) / cell); y < HeightPixels && Edge + y * cell <= dirty.Bottom; y++)
            {
                for (int x = Math.Max(0, (dirty.Left - Edge) / cell); x < WidthPixels && Edge + x * cell <= dirty.Right; x++)
                {
                    if (pixels[y, x]) e.Graphics.FillRectangle(Brushes.Black, Edge + x * cell, Edge + y * cell, cell, cell);
                    // Grid lines are drawn only from 4 px cells upward, because smaller cells
                    // would be mostly line.
                    if (cell >= 4) e.Graphics.DrawRectangle(grid, Edge + x * cell, Edge + y * cell, cell, cell);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A second button pressed mid-stroke is ignored, and a press outside the dot area
            // starts no stroke.
            if (drawingButton != MouseButtons.None ||
                e.Button is not (MouseButtons.Left or MouseButtons.Right) ||
                !TryPoint(e.Location, out Point point)) return;
            drawingButton = e.Button;
            last = point;
            PaintStroke(point, point);
            // Capturing the mouse keeps move and up events coming when the pointer leaves the
            // control during a drag.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (drawingButton == MouseButtons.None) return;
            if (!TryPoint(e.Location, out Point point))
            {
                last = null;
                return;
            }
            PaintStroke(last ?? point, point);
            last = point;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only releasing the button that started the stroke ends it.
            if (e.Button != drawingButton) return;
            if (TryPoint(e.Location, out Point point)) PaintStroke(last ?? point, point);
            FinishStroke();
            Capture = false;
        }

        /// <summary>
        /// If capture is lost, for example to another window, the stroke is still committed. After
        /// a normal mouse-up this second call finds nothing pending.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            if (!Capture) FinishStroke();
        }

        private void FinishStroke()
        {
            drawingButton = MouseButtons.None;
            last = null;
            if (!strokeChanged) return;
            strokeChanged = false;
            Commit();
        }

        /// <summary>
        /// Bresenham's line algorithm fills every cell between two sampled points so that fast
        /// drags leave no gaps. From (0,0) to (3,1) it visits (0,0), (1,0), (2,1) and (3,1). The
        /// left button sets cells and the right clears them. The foreground count is adjusted only
        /// when a cell really flips.
        /// </summary>
        private void PaintStroke(Point start, Point end)
        {
            int x = start.X, y = start.Y;
            int dx = Math.Abs(end.X - x), dy = -Math.Abs(end.Y - y);
            int sx = Math.Sign(end.X - x), sy = Math.Sign(end.Y - y), error = dx + dy;
            bool value = drawingButton == MouseButtons.Left;
            bool changed = false;
            while (true)
            {
                if (pixels[y, x] != value)
                {
                    pixels[y, x] = value;
                    foregroundCount += value ? 1 : -1;
                    changed = true;
                }
                if (x == end.X && y == end.Y) break;
                int doubled = error * 2;
                // Both branches may run in one step, giving a diagonal move.
                if (doubled >= dy) { error += dy; x += sx; }
                if (doubled <= dx) { error += dx; y += sy; }
            }
            if (!changed) return;
            strokeChanged = true;
            Invalidate();
            PixelChanged?.Invoke(this, EventArgs.Empty);
        }

        private bool TryPoint(Point location, out Point point)
        {
            int left = location.X - Edge;
            int top = location.Y - Edge;
            // Integer division truncates toward zero, so small negative offsets would map to
            // column or row 0. The left >= 0 and top >= 0 tests reject them. With an 8 px cell, x
            // = 10 gives offset 3, which maps to column 0.
            point = new Point(left / cell, top / cell);
            return left >= 0 && top >= 0 && point.X < WidthPixels && point.Y < HeightPixels;
        }

        private static bool[,] Clone(bool[,] source)
        {
            bool[,] copy = new bool[source.GetLength(0), source.GetLength(1)];
            Array.Copy(source, copy, source.Length);
            return copy;
        }
    }

    private sealed partial record DictionarySlotState(
        IReadOnlyList<GlyphEntry> Entries,
        string? Path,
        bool Dirty,
        bool Backup,
        string Search,
        string Label,
        IReadOnlyCollection<int> Selection)
    {
        /// <summary>
        /// A Backup of false counts as state, so the baseline this compares against has Backup set
        /// to true.
        /// </summary>
        internal bool HasState => Entries.Count > 0 || Path is not null || Dirty || !Backup ||
            Search.Length > 0 || Label.Length > 0;
    }
}
