/*
 * Holds the nested helper classes behind several Workbench dialogs, plus an image refresh routine
 * and two native structs. The word-group test runs recognition on a worker thread and fills a list
 * whose row order matches the preview outlines. The colour rule editor keeps an expression text
 * box, format combo, background check box and gray slider in step, using a changing flag to break
 * event loops. Other helpers build colour expressions from hex RGB, look up a window by handle
 * before selecting it, and capture the cursor shape after a timer delay.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace DesktopAutomation.Workbench;

internal sealed partial class WorkbenchForm : Form
{
    private sealed partial class WordGroupDialog : Form
    {
        private async Task RunTest()
        {
            // A second click or run request while a test is in flight is dropped, not queued.
            if (running)
                return;

            ResetResults();
            running = true;
            // Controls that alter the settings stay disabled for the whole run and are re-enabled
            // in the finally block.
            advanced.Enabled = options.Enabled = run.Enabled = false;
            summary.Text = "正在分析选区…";
            // All control values are read here on the UI thread, so the Task.Run lambda only uses
            // captured locals and fields, never controls.
            int rowGap = (int)RowGap.Value;
            int columnGap = (int)ColumnGap.Value;
            bool useDictionary = withDictionary.Checked;
            double similarity = (double)WordSimilarity.Value;
            var settings = new RecognitionOptions(Precise.Checked, rowGap, columnGap, Spacing, (int)LineHeight.Value);
            // Picks the overload: any custom setting (Configured, a word gap, a positive line
            // height or an advanced colour) uses the RecognitionOptions overload. With line height
            // 0, no word gap, Configured false and a plain colour, the row/column gap overload
            // runs instead.
            bool custom = Configured || settings.WordGap.HasValue || settings.LineHeight > 0 || UsesAdvancedColor(color);

            try
            {
                IReadOnlyList<WordGroup> found = await Task.Run(() => custom
                    ? session.GetWordGroups(sourceArea, color, similarity, useDictionary, settings)
                    : session.GetWordGroups(sourceArea, color, similarity, useDictionary, rowGap, columnGap));

                // The dialog may have closed during the await, and touching disposed controls
                // would throw, so the results are dropped.
                if (IsDisposed)
                    return;

                groups = found;
                // Outlines must keep the same order as the rows added to hits, because
                // OnHitSelectionChanged indexes Outlines by list position. The preview shows the
                // cropped selection, so the outlines are moved by the selection's origin.
                preview.Outlines = found.Select<WordGroup, Rectangle>(x => new(x.Area.X - sourceArea.X, x.Area.Y - sourceArea.Y, x.Area.Width, x.Area.Height)).ToArray();
                // BeginUpdate suppresses a repaint per added row, and finally guarantees EndUpdate
                // even if adding a row throws.
                hits.BeginUpdate();

                try
                {
                    foreach (WordGroup item in groups)
                    {
                        // Empty text shows a dash, and multi-line text is flattened so each group
                        // stays one row.
                        hits.Items.Add(new ListViewItem([
                            item.Text.Length == 0 ? "—" : SingleLine(item.Text),
                            item.Area.X.ToString(),
                            item.Area.Y.ToString(),
                            item.Area.Width.ToString(),
                            item.Area.Height.ToString()
                        ]));
                    }
                }
                finally
                {
                    hits.EndUpdate();
                }

                // Selecting the first row raises OnHitSelectionChanged, which highlights its
                // outline in the preview.
                if (groups.Count > 0)
                    hits.Items[0].Selected = true;
                copy.Enabled = groups.Count > 0;
                // The wording depends on dictionary mode: recognised word groups versus plain
                // foreground blocks.
                summary.Text = useDictionary ? $"识别到 {groups.Count} 个词组。" : $"分出 {groups.Count} 个前景块。";
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                if (!IsDisposed)
                {
                    summary.ForeColor = Color.Firebrick;
                    summary.Text = ex.Message;
                }
            }
            finally
            {
                // running is cleared even after disposal, so the flag cannot stay set.
                running = false;
                if (!IsDisposed)
                {
                    advanced.Enabled = options.Enabled = run.Enabled = true;
                    // closeAfterRun is set by OnFormClosing when the user tried to close mid-run,
                    // and the deferred close happens here once the run has ended.
                    if (closeAfterRun)
                        Close();
                }
            }
        }

        private void CopyResults()
        {
            // Produces tab-separated rows with a header and no trailing newline, because each
            // row's newline is appended before it rather than after.
            var table = new StringBuilder("文字\t原图 X\t原图 Y\t宽\t高");
            foreach (WordGroup item in groups)
                table.AppendLine().Append($"{SingleLine(item.Text)}\t{item.Area.X}\t{item.Area.Y}\t{item.Area.Width}\t{item.Area.Height}");

            try
            {
                // Clipboard failures that IsExpected accepts are shown in the summary instead of
                // escaping the click handler.
                Clipboard.SetText(table.ToString());
                summary.Text = $"已复制 {groups.Count} 条结果，可粘贴到表格。";
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                summary.ForeColor = Color.Firebrick;
                summary.Text = ex.Message;
            }
        }

        /// <summary>
        /// Only "\n" and tab are replaced, so "ab\ncd\te" becomes "ab ↵ cd e" and cannot break the
        /// table's columns or rows.
        /// </summary>
        private static string SingleLine(string value)
            => value.Replace("\n", " ↵ ", StringComparison.Ordinal).Replace('\t', ' ');

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is cancelled and deferred during a run; other close reasons go
            // through unchanged.
            if (running && e.CloseReason == CloseReason.UserClosing)
            {
                closeAfterRun = true;
                e.Cancel = true;
                summary.Text = "测试完成后将关闭窗口…";
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// async void fits the event handler signature, and overlapping calls are filtered by
        /// RunTest's running check.
        /// </summary>
        private async void OnRunClick(object sender, EventArgs e) => await RunTest();

        /// <summary>
        /// The list index maps straight into Outlines, so row order and outline order must match;
        /// no selection or several selected rows clear the highlight.
        /// </summary>
        private void OnHitSelectionChanged(object sender, EventArgs e)
            => preview.Selection = hits.SelectedIndices.Count == 1 ? preview.Outlines[hits.SelectedIndices[0]] : null;

        private void OnCopyClick(object sender, EventArgs e) => CopyResults();

        /// <summary>
        /// Any parameter change makes the shown results stale.
        /// </summary>
        private void OnRowGapChanged(object sender, EventArgs e) => ResetResults();

        private void OnColumnGapChanged(object sender, EventArgs e) => ResetResults();

        private void OnLineHeightChanged(object sender, EventArgs e) => ResetResults();

        private void OnWordSimilarityChanged(object sender, EventArgs e) => ResetResults();

        private void OnPreciseChanged(object sender, EventArgs e) => ResetResults();

        private void OnDictionaryChanged(object sender, EventArgs e) => ResetResults();

        private void OnUseSpacingChanged(object sender, EventArgs e)
        {
            spacing.Enabled = useSpacing.Checked;
            ResetResults();
        }

        private void OnAdvancedOptionChanged(object sender, EventArgs e)
        {
            // Configured stays true, so every later run takes the RecognitionOptions overload.
            Configured = true;
            ResetResults();
        }

        private async void OnRunRequested(object sender, EventArgs e) => await RunTest();
    }

    /// <summary>
    /// changing is true while the controls are updated from the text, so the control events raised
    /// then do not write back into the text.
    /// </summary>
    private sealed class ColorRuleEditor
    {
        public TextBox color;
        public ComboBox format;
        /// <summary>
        /// One draft per format index holds the last expression seen in that format, so switching
        /// formats restores it.
        /// </summary>
        public string[] drafts;
        public CheckBox background;
        public TableLayoutPanel grayValues;
        public Label colorHint;
        public string[] examples;
        public TrackBar gray;
        public NumericUpDown tolerance;
        public Label grayValue;
        public bool changing;
        public WorkbenchForm owner;
        public NumericUpDown similarity;
        public Form dialog;

        internal void SyncFromExpression()
        {
            string expression = color.Text.Trim();
            // The case-insensitive "b@" prefix marks background exclusion and is stripped before
            // the format is guessed.
            bool excludeBackground = expression.StartsWith("b@", StringComparison.OrdinalIgnoreCase);
            if (excludeBackground)
                expression = expression[2..].TrimStart();

            string first = expression.Split(',', 2)[0];
            // The format is guessed from the first comma-separated rule: "#70-10" gives 2 (gray),
            // "120.50.60-0.0.0" gives 1 and "4EB8A4-000000" gives 0.
            int newIndex = first.StartsWith('#') ? 2 : first.Contains('.') ? 1 : 0;
            // An empty first rule keeps the current format unless none is selected yet, so
            // clearing the text does not jump to index 0.
            if (first.Length > 0 || format.SelectedIndex < 0)
            {
                format.SelectedIndex = newIndex;
                drafts[newIndex] = expression;
            }
            background.Checked = excludeBackground;
            UpdateGrayControls(first);
        }

        internal void UpdateGrayControls(string expressionText)
        {
            bool grayFormat = format.SelectedIndex == 2;
            grayValues.Enabled = grayFormat;
            int selected = format.SelectedIndex;
            colorHint.Text = "示例  " + examples[selected] + "。同类颜色可用 | 分隔。";
            // When TryReadGrayRule succeeds, its centre and tolerance are pushed into the slider
            // and box. The change events this raises reach WriteGrayRule, which returns while
            // changing is set.
            if (grayFormat && TryReadGrayRule(expressionText, out int center, out int grayTolerance))
            {
                gray.Value = center;
                tolerance.Value = grayTolerance;
            }
            if (grayFormat)
                colorHint.Text = "示例  #70-10。拖动滑杆或更改容差会使用单条灰度规则。";
            grayValue.Text = gray.Value.ToString(CultureInfo.InvariantCulture);
        }

        internal void WriteGrayRule()
        {
            // Skipped while syncing from the text, and whenever the gray format is not selected.
            if (changing || format.SelectedIndex != 2)
                return;
            // Only the first rule is rebuilt and everything from the first comma is kept. With
            // background checked, "b@#50-5,#90-3" at gray 70 and tolerance 10 becomes
            // "b@#70-10,#90-3".
            int rest = color.Text.IndexOf(',');
            string suffix = rest >= 0 ? color.Text[rest..] : string.Empty;
            color.Text = (background.Checked ? "b@" : "") + FormattableString.Invariant($"#{gray.Value}-{(int)tolerance.Value}") + suffix;
        }

        internal void OnColorTextChanged(object sender, EventArgs e)
        {
            // The finally block clears the flag even if syncing throws, so later edits are not
            // ignored.
            changing = true;
            try { SyncFromExpression(); }
            finally { changing = false; }
        }

        internal void OnFormatChanged(object sender, EventArgs e)
        {
            if (changing || format.SelectedIndex < 0)
                return;
            // Switching format swaps in that format's draft; setting Text then raises
            // OnColorTextChanged, which re-syncs the other controls.
            color.Text = (background.Checked ? "b@" : "") + drafts[format.SelectedIndex];
        }

        internal void OnBackgroundChanged(object sender, EventArgs e)
        {
            if (changing)
                return;
            // Any existing prefix is removed before the new one is applied, so "b@" is never
            // doubled.
            string expression = color.Text.Trim();
            if (expression.StartsWith("b@", StringComparison.OrdinalIgnoreCase))
                expression = expression[2..].TrimStart();
            color.Text = (background.Checked ? "b@" : "") + expression;
        }

        internal void OnGrayChanged(object sender, EventArgs e) => WriteGrayRule();

        internal void OnToleranceChanged(object sender, EventArgs e) => WriteGrayRule();

        internal void OnAcceptClick(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(color.Text))
            {
                color.Focus();
                return;
            }
            // With an image loaded, the expression is checked by running a preview on the selected
            // area; the result is discarded. An expected failure shows a warning and keeps the
            // dialog open. Without an image no check is made.
            if (owner.image is not null)
            {
                try { owner.vision.GetRecognitionPreview(owner.SelectedArea(), color.Text.Trim(), (double)similarity.Value); }
                catch (Exception ex) when (IsExpected(ex))
                {
                    _ = MessageBox.Show(dialog, ex.Message, "识别颜色无效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    color.SelectAll();
                    color.Focus();
                    return;
                }
            }
            // Setting DialogResult on the modal dialog closes it.
            dialog.DialogResult = DialogResult.OK;
        }
    }

    private sealed class ColorValueEditor
    {
        public TextBox expression;
        public WorkbenchForm owner;
        public Form dialog;
        public TextBox value;
        public Label description;
        public Panel swatch;
        public Button apply;
        public ColorValues initial;
        public ComboBox format;

        internal void CopyExpression()
        {
            // Clipboard.SetText rejects an empty string, so nothing is copied until an expression
            // exists.
            if (expression.Text.Length != 0)
                Clipboard.SetText(expression.Text);
        }

        internal void OnApplyClick(object sender, EventArgs e)
        {
            owner.colorInput.Text = expression.Text;
            dialog.DialogResult = DialogResult.OK;
        }

        internal void UpdateExpression()
        {
            // An optional leading '#' is dropped and exactly six hex digits are required.
            // "#4EB8A4" gives R 78, G 184, B 164.
            string text = value.Text.Trim().TrimStart('#');
            if (text.Length != 6 || !int.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int rgb))
            {
                description.Text = "输入六位十六进制 RGB，例如 4EB8A4。";
                expression.Clear();
                swatch.BackColor = Paper;
                apply.Enabled = false;
                return;
            }

            Color picked = Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
            swatch.BackColor = picked;
            // A read-only value box shows the initial ColorValues instead of recomputing them from
            // the RGB.
            var values = value.ReadOnly ? initial : ColorValues.FromRgb(picked);
            description.Text = $"HSV  {values.Hue}° / {values.Saturation}% / {values.Brightness}%     灰度  {values.Gray}";
            // Each format gets an exact-match expression with zero tolerance: "H.S.V-0.0.0",
            // "#gray-0" or "RRGGBB-000000".
            expression.Text = format.SelectedIndex switch
            {
                1 => $"{values.Hue}.{values.Saturation}.{values.Brightness}-0.0.0",
                2 => $"#{values.Gray}-0",
                _ => $"{Rgb(picked)}-000000"
            };
            apply.Enabled = true;
        }

        internal void OnValueChanged(object sender, EventArgs e) => UpdateExpression();

        internal void OnFormatChanged(object sender, EventArgs e) => UpdateExpression();
    }

    private sealed class PreviousWindowMatch
    {
        public WindowChoice previous;

        internal bool IsPrevious(WindowChoice item)
            => item.Handle == previous?.Handle && item.ProcessId == previous.ProcessId;
    }

    private sealed class WindowHandleLookup
    {
        public WindowChoice selected;
        public Button use;
        public TextBox input;
        public CheckBox hexadecimal;
        public TextBox data;
        public bool minimized;
        public WorkbenchForm owner;
        public Form dialog;

        internal void LookUp()
        {
            // Each lookup first clears the selection and disables the button, so a failed lookup
            // cannot leave a stale window usable.
            selected = null;
            use.Enabled = false;
            use.Text = "设为抓图目标";
            nint handle = ParseWindowHandle(input.Text, hexadecimal.Checked);
            WindowChoice choice = handle == 0 ? null : WindowPicker.GetWindow(handle);
            WindowProperties details = choice == null ? null : WindowPicker.GetProperties(choice);
            if (details == null)
            {
                data.Text = "请输入可见目标窗口的句柄，或先在主界面选择窗口。";
                return;
            }
            Rectangle client = details.ClientBounds;
            Rectangle window = details.WindowBounds;
            // A minimized window shows only its client size; otherwise the client area's screen
            // coordinates are listed as well.
            data.Text = string.Join(Environment.NewLine,
                "标题    " + details.Window.Title,
                $"句柄    0x{(long)details.Window.Handle:X} / {details.Window.Handle}",
                $"进程 ID    {details.Window.ProcessId}",
                "窗口类    " + details.ClassName,
                "状态    " + (details.Minimized ? "最小化" : "可见"),
                $"窗口外框    {window.X}, {window.Y} / {window.Width} × {window.Height}",
                details.Minimized ? $"客户区大小    {client.Width} × {client.Height}" : $"客户区屏幕坐标    {client.X}, {client.Y} / {client.Width} × {client.Height}");
            selected = choice;
            minimized = details.Minimized;
            // OnUseClick restores a minimized window before selecting it.
            if (minimized)
                use.Text = "恢复并选定目标";
            use.Enabled = true;
        }

        internal void OnInputChanged(object sender, EventArgs e)
        {
            // Editing the handle invalidates the last lookup until the user looks up again.
            use.Enabled = false;
            selected = null;
        }

        internal void OnHexadecimalChanged(object sender, EventArgs e)
        {
            // The text is parsed in the previous mode (the opposite of the new check state) and
            // then rewritten in the new mode. "1234" becomes "0x4D2" when hex is turned on; zero
            // or an unparsed value leaves the text unchanged.
            nint source = ParseWindowHandle(input.Text, !hexadecimal.Checked);
            if (source == 0)
                return;
            input.Text = hexadecimal.Checked
                ? $"0x{(long)source:X}"
                : source.ToString(CultureInfo.InvariantCulture);
            LookUp();
        }

        internal void OnLookUpClick(object sender, EventArgs e) => LookUp();

        internal void OnUseClick(object sender, EventArgs e)
        {
            // Availability is checked again at click time; a vanished or missing window triggers a
            // fresh lookup instead.
            if (selected is null || !WindowPicker.IsAvailable(selected))
            {
                LookUp();
                return;
            }
            // A refused restore keeps the dialog open with a message.
            if (minimized && !WindowPicker.Restore(selected))
            {
                data.Text = "Windows 未接受恢复请求，请先手动恢复目标窗口。";
                return;
            }
            owner.SelectWindow(selected);
            dialog.DialogResult = DialogResult.OK;
        }
    }

    private sealed class CursorShapeReader
    {
        public TextBox value;
        public Button copy;
        public Button read;
        public Label summary;
        public System.Windows.Forms.Timer timer;
        public ImageCanvas preview;

        internal void CopyValue() => Clipboard.SetText(value.Text);

        internal void OnReadClick(object sender, EventArgs e)
        {
            // Both buttons stay off until the timer fires, giving the user time to place the
            // mouse.
            copy.Enabled = read.Enabled = false;
            value.Clear();
            summary.Text = "请在 1 秒内把鼠标移到要读取的位置。";
            timer.Start();
        }

        internal void OnTimerTick(object sender, EventArgs e)
        {
            // Stopping first makes the timer one-shot per click.
            timer.Stop();
            read.Enabled = true;
            try
            {
                (Bitmap bitmap, Point hotspot, Point origin, string text) = CaptureCursorShape();
                // The new bitmap is assigned before the old one is disposed, so the canvas never
                // holds a disposed bitmap.
                Bitmap old = preview.Bitmap;
                preview.Bitmap = bitmap;
                old?.Dispose();
                value.Text = text;
                summary.Text = $"屏幕 {origin.X},{origin.Y}    热点 {hotspot.X},{hotspot.Y}    {bitmap.Width} × {bitmap.Height}";
                copy.Enabled = true;
            }
            catch (Exception ex) when (IsExpected(ex) || ex is Win32Exception)
            {
                summary.Text = ex.Message;
            }
        }
    }

    private async Task RefreshImage()
    {
        // The delegate is copied once, so the null check and the call use the same refresh source.
        Func<Task> refresh = refreshSource;
        if (refresh is null)
            return;
        if (capturing)
        {
            SetStatus("正在抓图，完成后即可刷新。", false);
            return;
        }

        // A successful refresh should advance imageRevision by exactly one. At revision 4 a result
        // of 5 restores the selection; 6 means another image change came between, so it is left
        // alone.
        int revision = imageRevision;
        Size? size = image?.Size;
        Rectangle area = selection;
        try
        {
            await refresh();
            if (!IsDisposed && revision + 1 == imageRevision)
            {
                // The old selection is reapplied only if the image size is unchanged (or both are
                // null) and the selection is not empty.
                bool sameSize = image is null ? !size.HasValue : size.HasValue && image.Size == size.Value;
                if (sameSize && area.Width > 0 && area.Height > 0)
                    SetSelection(area);
            }
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            SetStatus(ex.Message, true);
        }
    }

    private enum SearchMode
    {
        SingleColor,
        MultiColor,
        Template,
        Text
    }

    /// <summary>
    /// The field order mirrors the Win32 CURSORINFO structure: size, flags, cursor handle, then the
    /// screen point as X and Y.
    /// </summary>
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public nint Handle;
        public int X;
        public int Y;
    }

    /// <summary>
    /// The field order mirrors the Win32 ICONINFO structure; Mask and Color are bitmap handles.
    /// </summary>
    private struct IconInfo
    {
        public int IsIcon;
        public int XHotspot;
        public int YHotspot;
        public nint Mask;
        public nint Color;
    }
}
