/*
 * SearchDialog runs a search over a fixed region of the owner's image in one of four modes and
 * lists every hit. The constructor seeds per-mode text buffers from the owner's inputs, its
 * sampled points and any saved settings. Selecting a mode swaps the right buffer into the shared
 * text boxes, and each edit writes back to that buffer and clears the results. Run reads the
 * inputs on the UI thread, runs Search on the thread pool and fills the table. Mark hands the
 * selected hit back through DialogResult.OK, and a user close during a run waits until the run
 * finishes.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using DesktopAutomation;

namespace DesktopAutomation.Workbench;

internal sealed partial class WorkbenchForm : Form
{
    private sealed partial class SearchDialog : Form
    {
        private readonly ComboBox mode;
        private readonly ComboBox direction;
        /// <summary>
        /// Shared by all modes: in Template mode it edits the delta buffer, otherwise the
        /// colorPattern buffer.
        /// </summary>
        private readonly TextBox color;
        /// <summary>
        /// Shows the offsets buffer in MultiColor mode and the query buffer in Text mode; it is
        /// hidden in the other two modes.
        /// </summary>
        private readonly TextBox detail;
        private readonly TextBox fileDisplay;
        private readonly Label firstLabel;
        private readonly Label secondLabel;
        private readonly Label hint;
        private readonly Label summary;
        private readonly ListView hits;
        private readonly NumericUpDown similarity;
        private readonly ToolTip help;
        /// <summary>
        /// Template paths in the order the open-file dialog returned them; Search labels each
        /// template hit by indexing this array with the hit's Index.
        /// </summary>
        private string[] files;
        /// <summary>
        /// Per-mode buffers keep each mode's text while another mode is showing, so switching modes
        /// and back restores what was typed.
        /// </summary>
        private string offsets;
        private string query;
        private string delta;

        /// <summary>
        /// The cast relies on the mode combo's item order matching SearchMode's values.
        /// </summary>
        private SearchMode Mode => (SearchMode)mode.SelectedIndex;

        public SearchDialog(WorkbenchForm owner, Region area)
        {
            this.owner = owner;
            this.area = area;
            this.Font = owner.Font;
            Text = "多结果搜索";
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            BackColor = Paper;
            ForeColor = Ink;
            ClientSize = new Size(786, 506);
            MinimumSize = new Size(660, 430);
            mode = Choice("搜索类型", "单色全部命中", "多点找色", "多模板找图", "找字全部命中");
            direction = Choice("搜索方向", "左上 · 逐行", "左下 · 逐行", "右上 · 逐行", "右下 · 逐行",
                "中心向外", "左上 · 逐列", "右上 · 逐列", "左下 · 逐列", "右下 · 逐列");
            color = Input("颜色");
            detail = Input("搜索参数");
            fileDisplay = Input("模板列表");
            firstLabel = Caption("");
            secondLabel = Caption("");
            hint = Caption("");
            summary = Caption("");
            hits = ListTable();
            similarity = new NumericUpDown
            {
                DecimalPlaces = 2,
                Increment = 0.01M,
                Minimum = 0.01M,
                Maximum = 1.00M,
                Value = owner.similarityInput.Value,
                Dock = DockStyle.Fill,
                AccessibleName = "搜索相似度"
            };
            help = new ToolTip();
            files = [];
            // Seeding has three layers: the owner's inputs first, then GetSamplePattern overwrites
            // the pattern and offsets if at least two points were sampled, then saved settings
            // overwrite everything.
            colorPattern = owner.colorInput.Text.Trim();
            offsets = "";
            query = owner.testInput.Text.Trim();
            delta = "000000";
            GetSamplePattern();
            var saved = owner.searchSettings;
            if (saved is not null)
            {
                colorPattern = saved.Color;
                offsets = saved.Offsets;
                query = saved.Text;
                delta = saved.Delta;
                similarity.Value = saved.Similarity;
            }

            var grid = Rows(34, 35, 37, 30, -1, 35, 36);
            grid.Padding = new Padding(12, 8, 12, 6);
            Controls.Add(grid);

            var options = Columns(67, -1, 62, -1, 63, 68);
            options.Controls.Add(Caption("搜索类型"), 0, 0);
            options.Controls.Add(mode, 1, 0);
            options.Controls.Add(Caption("搜索方向"), 2, 0);
            options.Controls.Add(direction, 3, 0);
            options.Controls.Add(Caption("相似度"), 4, 0);
            options.Controls.Add(similarity, 5, 0);
            grid.Controls.Add(options, 0, 0);
            // Uses the saved direction when settings exist, otherwise the first direction.
            direction.SelectedIndex = saved?.Direction ?? 0;

            var input = Columns(79, -1, 122);
            input.Controls.Add(firstLabel, 0, 0);
            input.Controls.Add(color, 1, 0);
            go = owner.ActionButton("运行搜索", null, true);
            go.Click += async (_, _) => await Run();
            input.Controls.Add(go, 2, 0);
            grid.Controls.Add(input, 0, 1);

            var second = Columns(79, -1, 122);
            second.Controls.Add(secondLabel, 0, 0);
            var parameterHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(0, 4, 7, 6) };
            parameterHost.Controls.Add(detail);
            parameterHost.Controls.Add(fileDisplay);
            second.Controls.Add(parameterHost, 1, 0);
            fileDisplay.ReadOnly = true;
            pick = owner.ActionButton("");
            pick.Click += (_, _) => Pick();
            second.Controls.Add(pick, 2, 0);
            grid.Controls.Add(second, 0, 2);
            grid.Controls.Add(hint, 0, 3);
            hits.AccessibleName = "搜索结果表";
            hits.Columns.Add("结果", 203); hits.Columns.Add("索引", 62); hits.Columns.Add("X", 72);
            hits.Columns.Add("Y", 72); hits.Columns.Add("宽", 65); hits.Columns.Add("高", 65);
            grid.Controls.Add(hits, 0, 4);
            grid.Controls.Add(summary, 0, 5);
            var actions = Flow();
            actions.FlowDirection = FlowDirection.RightToLeft;
            var close = owner.ActionButton("关闭");
            close.DialogResult = DialogResult.Cancel;
            copy = owner.ActionButton("复制表格");
            copy.Click += (_, _) => Copy();
            mark = owner.ActionButton("标在原图");
            mark.Click += (_, _) => Mark();
            hits.DoubleClick += (_, _) => Mark();
            // Mark stays disabled while a search runs, even when a row is selected.
            hits.SelectedIndexChanged += (_, _) => mark.Enabled = hits.SelectedItems.Count > 0 && !running;
            actions.Controls.AddRange([close, mark, copy]);
            grid.Controls.Add(actions, 0, 6);
            CancelButton = close;
            AcceptButton = go;
            mode.SelectedIndexChanged += (_, _) => UpdateMode();
            color.TextChanged += (_, _) =>
            {
                // UpdateMode fills these boxes itself and clears the results once at its end; this
                // guard keeps those fills from also writing buffers and clearing results on every
                // field.
                if (switching) return;
                if (Mode == SearchMode.Template) delta = color.Text; else colorPattern = color.Text;
                InvalidateHits();
            };
            detail.TextChanged += (_, _) =>
            {
                if (switching) return;
                if (Mode == SearchMode.MultiColor) offsets = detail.Text;
                if (Mode == SearchMode.Text) query = detail.Text;
                InvalidateHits();
            };
            direction.SelectedIndexChanged += (_, _) => InvalidateHits();
            similarity.ValueChanged += (_, _) => InvalidateHits();
            // Set last, after every handler is attached, so the change event runs UpdateMode
            // against a fully built form; without saved settings it opens in MultiColor (index 1)
            // when the owner has two or more sampled points, else SingleColor.
            mode.SelectedIndex = saved?.Mode ?? (owner.sampled.Count >= 2 ? 1 : 0);
        }

        /// <summary>
        /// Refreshes the labels, visible controls, button text and hint for the current mode, and
        /// loads that mode's buffers into the shared boxes. In SingleColor and Template modes the
        /// detail box keeps its old text but is hidden.
        /// </summary>
        private void UpdateMode()
        {
            switching = true;
            var template = Mode == SearchMode.Template;
            var multi = Mode == SearchMode.MultiColor;
            var text = Mode == SearchMode.Text;
            color.Text = template ? delta : colorPattern;
            firstLabel.Text = template ? "模板色差" : multi ? "首点颜色" : "颜色";
            secondLabel.Text = multi ? "偏移颜色" : template ? "模板文件" : text ? "待找文字" : "";
            if (multi) detail.Text = offsets; else if (text) detail.Text = query;
            detail.Visible = multi || text;
            fileDisplay.Visible = template;
            pick.Visible = template || multi;
            pick.Text = template ? "选择模板…" : "使用取样点";
            hint.Text = Mode switch
            {
                SearchMode.MultiColor => "偏移颜色格式为 dx|dy|RGB，多点以逗号分隔。偏移以首点为原点。",
                SearchMode.Template => "结果按模板列表顺序分组，组内使用所选方向。索引从 0 开始。",
                SearchMode.Text => "使用当前字库。可用 | 隔开多个待找文字。",
                _ => "搜索当前选区，按方向列出所有命中的像素。"
            };
            switching = false;
            InvalidateHits();
        }

        /// <summary>
        /// The first sampled point is the anchor: its colour becomes the pattern and every later
        /// point becomes "dx|dy|RGB" relative to it. For example, samples at (10,20) and (13,18)
        /// give an offset of 3|-2 plus the second point's colour. With fewer than two points or no
        /// image, the buffers are left unchanged.
        /// </summary>
        private void GetSamplePattern()
        {
            if (owner.sampled.Count < 2 || owner.image is null) return;
            var first = owner.sampled[0];
            colorPattern = Rgb(owner.image.GetPixel(first.X, first.Y));
            // Invariant formatting keeps the numbers free of culture-specific signs or separators.
            offsets = string.Join(',', owner.sampled.Skip(1).Select(point =>
                FormattableString.Invariant($"{point.X - first.X}|{point.Y - first.Y}|{Rgb(owner.image.GetPixel(point.X, point.Y))}")));
        }

        /// <summary>
        /// One button with two jobs: in MultiColor mode it rebuilds the pattern from the sampled
        /// points; otherwise it picks template files.
        /// </summary>
        private void Pick()
        {
            if (Mode == SearchMode.MultiColor)
            {
                if (owner.sampled.Count < 2)
                {
                    summary.Text = "请先在原图取至少两个颜色点，再使用取样点。";
                    return;
                }
                GetSamplePattern();
                // Pushes the refreshed buffers into the visible boxes; it also clears the results.
                UpdateMode();
                return;
            }
            using var dialog = new OpenFileDialog
            {
                Title = "选择一张或多张模板",
                Filter = "图片|*.png;*.bmp;*.jpg;*.jpeg",
                Multiselect = true
            };
            // Cancelling keeps the previously chosen templates.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            files = dialog.FileNames;
            fileDisplay.Text = string.Join("、", files.Select(Path.GetFileName));
            help.SetToolTip(fileDisplay, fileDisplay.Text);
            InvalidateHits();
        }

        /// <summary>
        /// Any change to the inputs discards the listed hits, so the table never shows results from
        /// other parameters. The summary colour is reset because an earlier error leaves it red.
        /// </summary>
        private void InvalidateHits()
        {
            hits.Items.Clear();
            copy.Enabled = mark.Enabled = false;
            summary.ForeColor = Subtle;
            summary.Text = "搜索当前选区，结果使用" + owner.CoordinateLabel + "坐标。";
        }

        /// <summary>
        /// The running flag blocks a second concurrent run. All control values are read here, on
        /// the UI thread, because the background task must not touch controls.
        /// </summary>
        private async Task Run()
        {
            if (running) return;
            InvalidateHits();
            running = true;
            EnableInputs(false);
            var type = this.Mode;
            var order = (SearchDirection)direction.SelectedIndex;
            var sim = (double)similarity.Value;
            var first = color.Text.Trim();
            var detailText = detail.Text.Trim();
            summary.Text = "正在搜索选区…";
            try
            {
                // The await resumes on the form's thread; the dispose check covers the form being
                // disposed during the search.
                var found = await Task.Run(() => Search(type, order, sim, first, detailText));
                if (IsDisposed) return;
                hits.BeginUpdate();
                try
                {
                    foreach (var hit in found)
                    {
                        // Hits are stored in image coordinates and converted by the owner only for
                        // display; the Tag keeps the raw hit.
                        var shown = owner.DisplayPoint(hit.Origin);
                        hits.Items.Add(new ListViewItem(
                            [hit.Label, Number(hit.Index), Number(shown.X), Number(shown.Y),
                                hit.Bounds is { } width ? Number(width.Width) : "",
                                hit.Bounds is { } height ? Number(height.Height) : ""])
                        {
                            Tag = hit
                        });
                    }
                    // Running is still true here, so the selection does not enable Mark; the
                    // finally block does that.
                    if (hits.Items.Count > 0) hits.Items[0].Selected = true;
                }
                finally { hits.EndUpdate(); }
                copy.Enabled = found.Count > 0;
                summary.Text = $"找到 {found.Count} 项。结果使用{owner.CoordinateLabel}坐标。";
            }
            catch (Exception exception) when (IsExpected(exception))
            {
                if (!IsDisposed)
                {
                    summary.Text = exception.Message;
                    summary.ForeColor = Color.Firebrick;
                }
            }
            finally
            {
                // The finally block runs on success and on failure, so inputs are always
                // re-enabled. A close requested during the run is carried out here.
                running = false;
                if (!IsDisposed)
                {
                    EnableInputs(true);
                    mark.Enabled = hits.SelectedItems.Count > 0;
                    if (closeAfterRun) Close();
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool and uses only its arguments plus the dialog's area, files and
        /// owner. For template hits, the label is the file name at the hit's Index.
        /// </summary>
        private IReadOnlyList<SearchHit> Search(SearchMode type, SearchDirection order, double sim,
            string first, string queryOrOffsets)
        {
            // In this mode `first` holds the template colour-difference text from the shared box.
            if (type == SearchMode.Template)
                return owner.vision.FindAllImages(area, files, sim, first, order).Select(hit =>
                {
                    var bounds = hit.Area; return new SearchHit(new Point(bounds.X, bounds.Y), hit.Index,
                        Path.GetFileName(files[hit.Index]),
                        new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height));
                }).ToArray();
            IReadOnlyList<Match> found = type switch
            {
                SearchMode.SingleColor => owner.vision.FindAllColors(area, first, sim, order),
                SearchMode.MultiColor => owner.vision.FindMultiColors(area, first, queryOrOffsets, sim, order),
                _ => owner.vision.FindAllText(area, first, sim, queryOrOffsets, order)
            };
            // Labels are indexed by each hit's Index, so hits must have Index within range. For
            // example, the query "甲|乙" yields two labels, and a hit with Index 1 is labelled "乙".
            // Single-colour hits are labelled with the colour text.
            var labels = type == SearchMode.Text ? queryOrOffsets.Split('|') : new[] { type == SearchMode.MultiColor ? "多点配色" : first };
            return found.Select(hit => new SearchHit(new Point(hit.X, hit.Y), hit.Index, labels[hit.Index], null)).ToArray();
        }

        /// <summary>
        /// Close, Copy and Mark are not in this list: Close stays usable, and Run sets Copy and
        /// Mark from its results.
        /// </summary>
        private void EnableInputs(bool enabled)
        {
            go.Enabled = pick.Enabled = detail.Enabled = color.Enabled = similarity.Enabled =
                direction.Enabled = mode.Enabled = enabled;
        }

        /// <summary>
        /// Setting DialogResult closes the form when it is shown as a dialog; MarkedHit carries the
        /// chosen hit out.
        /// </summary>
        private void Mark()
        {
            if (running || hits.SelectedItems.Count == 0) return;
            MarkedHit = (SearchHit)hits.SelectedItems[0].Tag!;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Builds tab-separated text with a header row, followed by one line per listed hit in
        /// table order. AppendLine comes before each row, so there is no trailing newline.
        /// </summary>
        private void Copy()
        {
            var text = new StringBuilder(
                $"结果\t索引\t{owner.CoordinateLabel} X\t{owner.CoordinateLabel} Y\t宽\t高");
            foreach (ListViewItem item in hits.Items)
                text.AppendLine().AppendJoin('\t', item.SubItems.Cast<ListViewItem.ListViewSubItem>()
                    .Select(cell => cell.Text));
            try
            {
                // The clipboard can be held by another process, so a failure here is reported in
                // the summary instead of ending the dialog.
                Clipboard.SetText(text.ToString());
                summary.Text = $"已复制 {hits.Items.Count} 项，可粘贴到表格。";
            }
            catch (Exception exception) when (IsExpected(exception))
            {
                summary.Text = exception.Message;
                summary.ForeColor = Color.Firebrick;
            }
        }

        /// <summary>
        /// Only a user close during a run is deferred; other close reasons proceed. The finally
        /// block in Run closes the form once the search ends.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (running && e.CloseReason == CloseReason.UserClosing)
            {
                closeAfterRun = true;
                e.Cancel = true;
                summary.Text = "搜索完成后将关闭窗口…";
            }
            base.OnFormClosing(e);
        }
        protected override void Dispose(bool disposing)
        {
            // The ToolTip is not a child control, so the form does not dispose it automatically.
            if (disposing) help.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// DropDownList blocks typed text, so the selection is always one of the given items or
        /// none.
        /// </summary>
        private static ComboBox Choice(string label, params string[] items)
        {
            var result = new ComboBox
            {
                AccessibleName = label,
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 4, 6, 2)
            };
            result.Items.AddRange(items);
            return result;
        }
        private static TextBox Input(string label) => new()
        {
            AccessibleName = label,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 4, 7, 2)
        };

        /// <summary>
        /// Invariant culture keeps the table and copied text identical across system locales.
        /// </summary>
        private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
    }

    private sealed partial class TemplateEditorDialog : Form
    {
        private readonly Size pixelSize;
        private readonly int[] original;
        /// <summary>
        /// The only non-readonly field here, so the array itself can be replaced after
        /// construction.
        /// </summary>
        private bool[] removed;
        private readonly Button undoButton;
        private readonly Button redoButton;
    }
}
