/*
 * Builds two modal dialogs and two small value types used by the workbench form. The floating
 * capture dialog is a topmost window whose magenta inner panel is see-through, so the user can
 * place it over the desktop with the mouse or arrow keys. Enter or the button hides the window,
 * copies that screen area into Frame and closes it with OK. The import dialog collects a source
 * file, a picture or dictionary choice and optional masked credentials, then hands the work to
 * Import. Each dialog keeps a running flag that blocks closing and input while work is in flight.
 */
using System.Buffers;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Windows.Forms;

namespace DesktopAutomation.Workbench;

internal sealed partial class WorkbenchForm : Form
{
    private sealed partial class FloatingCaptureDialog : Form
    {
        /// <summary>
        /// The form uses this colour as its TransparencyKey, so the aperture painted with it is
        /// see-through and shows the desktop beneath.
        /// </summary>
        private static readonly Color KeyColor = Color.FromArgb(255, 0, 255);
        private readonly Panel aperture = new()
        {
            Dock = DockStyle.Fill,
            BackColor = KeyColor,
            Margin = Padding.Empty
        };
        /// <summary>
        /// Shows the aperture's screen rectangle and size, refreshed on every move and resize.
        /// </summary>
        private readonly Label position = Caption("");

        public FloatingCaptureDialog(Rectangle? previous)
        {
            Text = "浮动抓图";
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            BackColor = Accent;
            TransparencyKey = KeyColor;
            MinimizeBox = false;
            MaximizeBox = false;
            MinimumSize = new Size(255, 145);

            var layout = Rows(-1, 34);
            // The 3-pixel padding leaves a thin Accent-coloured frame visible around the
            // transparent aperture.
            layout.Padding = new Padding(3);
            Controls.Add(layout);
            layout.Controls.Add(aperture, 0, 0);

            var footer = Columns(-1, 80);
            position.ForeColor = Color.White;
            position.Margin = new Padding(4, 0, 0, 0);
            var capture = new Button { Text = "抓图", Dock = DockStyle.Fill, Margin = new Padding(3, 3, 3, 2) };
            capture.Click += async (_, _) => await CaptureFrame();
            footer.Controls.Add(position, 0, 0);
            footer.Controls.Add(capture, 1, 0);
            layout.Controls.Add(footer, 0, 1);

            // Opens on the screen under the cursor, one fifth in from its working area's corner,
            // with client size capped at 476×300 or half the working area; a 1920×1040 area gives
            // offset 384,208 and a 476×300 client.
            var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(
                workingArea.Left + workingArea.Width / 5,
                workingArea.Top + workingArea.Height / 5);
            ClientSize = new Size(
                Math.Min(476, workingArea.Width / 2),
                Math.Min(300, workingArea.Height / 2));
            Shown += (_, _) =>
            {
                // Restores a saved capture area by moving and resizing the whole form until the
                // aperture, not the outer window, matches it; with Width 500, aperture width 470
                // and saved width 300, Width becomes 330.
                if (previous is { } saved &&
                    SystemInformation.VirtualScreen.Contains(saved))
                {
                    var area = Area;
                    Size = new Size(
                        Width + saved.Width - area.Width,
                        Height + saved.Height - area.Height);
                    Location = new Point(
                        Left + saved.X - area.X,
                        Top + saved.Y - area.Y);
                }

                UpdatePosition();
            };
            Move += (_, _) => UpdatePosition();
            Resize += (_, _) => UpdatePosition();
        }

        private Rectangle Area
        {
            get
            {
                // Screen coordinates of the aperture's client area; this is exactly the region
                // CopyDesktop copies.
                return aperture.RectangleToScreen(aperture.ClientRectangle);
            }
        }

        private void UpdatePosition()
        {
            var area = Area;
            position.Text = $"{area.X}, {area.Y}   {area.Width} × {area.Height}   ·   方向键微调";
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape is ignored during a capture so the window cannot close mid-copy.
            if (keyData == Keys.Escape && !running)
            {
                Close();
                return true;
            }

            if (keyData == Keys.Enter)
            {
                // Fires without awaiting; CaptureFrame itself ignores a second request while one
                // is running.
                _ = CaptureFrame();
                return true;
            }

            var step = keyData.HasFlag(Keys.Shift) ? 10 : 1;
            // Masking with KeyCode drops modifier bits, so Shift+Left and Ctrl+Left still match
            // Left.
            var delta = (keyData & Keys.KeyCode) switch
            {
                Keys.Left => new Point(-step, 0),
                Keys.Right => new Point(step, 0),
                Keys.Up => new Point(0, -step),
                Keys.Down => new Point(0, step),
                _ => Point.Empty
            };
            if (delta.IsEmpty)
            {
                // Keys other than arrows get normal processing.
                return base.ProcessCmdKey(ref msg, keyData);
            }
            if (running)
            {
                // Arrow keys are swallowed during a capture so the area cannot shift.
                return true;
            }

            if (keyData.HasFlag(Keys.Control))
            {
                // Ctrl+arrow resizes instead of moving, clamped so the window never shrinks below
                // MinimumSize.
                Size = new Size(
                    Math.Max(MinimumSize.Width, Width + delta.X),
                    Math.Max(MinimumSize.Height, Height + delta.Y));
            }
            else
            {
                Location = new Point(Left + delta.X, Top + delta.Y);
            }
            return true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user-initiated closes are cancelled while capturing; other close reasons still
            // proceed.
            if (running && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        private async Task CaptureFrame()
        {
            if (running)
            {
                return;
            }
            // The area is read while the window is visible. Opacity 0 then keeps the frame out of
            // the copy, and the 90 ms delay gives the screen time to repaint without it.
            var area = Area;
            running = true;
            try
            {
                Opacity = 0;
                await Task.Delay(90).ConfigureAwait(true);
                // The form may have been disposed during the delay; then nothing is copied.
                if (IsDisposed)
                {
                    return;
                }
                Frame = CopyDesktop(area);
                CapturedArea = area;
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                // For an expected failure the window is shown again and the error replaces the
                // position readout, leaving the dialog open for another try.
                if (IsDisposed)
                {
                    return;
                }
                Opacity = 1;
                position.Text = ex.Message;
            }
            finally
            {
                // Cleared in finally so a thrown exception cannot leave the dialog stuck in
                // capture mode.
                running = false;
            }

            if (Frame is not null)
            {
                // Setting DialogResult on a modal form closes it and reports OK to the caller.
                DialogResult = DialogResult.OK;
            }
        }

        internal static Bitmap CopyDesktop(Rectangle area)
        {
            // Rejects areas that reach outside the combined monitors or have no size.
            if (!SystemInformation.VirtualScreen.Contains(area) ||
                area.Width <= 0 || area.Height <= 0)
            {
                throw new InvalidOperationException("请将抓图框放到屏幕范围内。");
            }
            // Multiplying as long avoids int overflow: 50000 × 50000 is 2.5 billion, beyond int's
            // range.
            if (area.Width * (long)area.Height > MaxImagePixels)
            {
                throw new InvalidOperationException("抓图超过 1677 万像素，请缩小浮动框。");
            }
            var bitmap = new Bitmap(area.Width, area.Height,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                using var graphics = Graphics.FromImage(bitmap);
                // Copies from the area's screen origin into the bitmap's top-left corner.
                graphics.CopyFromScreen(area.Location, Point.Empty, area.Size,
                    CopyPixelOperation.SourceCopy);
                return bitmap;
            }
            catch
            {
                // On failure the half-built bitmap is released here; on success the caller owns
                // it.
                bitmap.Dispose();
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The captured bitmap is disposed together with the dialog.
                Frame?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Integer colour readouts derived from one RGB value: hue in degrees, saturation and
    /// brightness as percentages, gray as the channel mean.
    /// </summary>
    private readonly record struct ColorValues(
        Color Rgb, int Hue, int Saturation, int Brightness, int Gray)
    {
        public static ColorValues FromRgb(Color color)
        {
            var maximum = Math.Max(color.R, Math.Max(color.G, color.B));
            var minimum = Math.Min(color.R, Math.Min(color.G, color.B));
            // GetHue returns 0 to 360 degrees and gives 0 for pure grays.
            var hue = (int)Math.Round(color.GetHue(), MidpointRounding.AwayFromZero);
            // Adding maximum/2 rounds the percentage to nearest: for 255,128,0 it is (25500 + 127)
            // / 255 = 100.
            var saturation = maximum == 0
                ? 0
                : (100 * (maximum - minimum) + maximum / 2) / maximum;
            // Adding 127 rounds to the nearest percent: a maximum of 128 gives 12927 / 255 = 50.
            var brightness = (100 * maximum + 127) / 255;
            // Gray truncates the mean: 255,128,0 sums to 383, giving 127.
            return new ColorValues(color, hue, saturation, brightness,
                (color.R + color.G + color.B) / 3);
        }
    }

    private sealed record BackendChoice(string Label, CaptureBackend Mode)
    {
        /// <summary>
        /// List and combo controls show Label as the item text.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed partial class DamoImportDialog : Form
    {
        /// <summary>
        /// The three credential boxes are masked and emptied whenever direct mode is turned off.
        /// </summary>
        private readonly TextBox password;
        private readonly TextBox registrationCode;
        private readonly TextBox registrationExtra;
        private readonly TextBox source;
        private readonly RadioButton picture;
        private readonly RadioButton dictionary;
        private readonly CheckBox direct;
        private readonly Label status;
        /// <summary>
        /// True while an import runs; it blocks every close of the dialog.
        /// </summary>
        private bool running;

        internal DamoImportDialog(WorkbenchForm owner)
        {
            password = new TextBox
            {
                Dock = DockStyle.Fill,
                UseSystemPasswordChar = true,
                MaxLength = 1024,
                AccessibleName = "原口令"
            };
            registrationCode = new TextBox
            {
                Dock = DockStyle.Fill,
                UseSystemPasswordChar = true,
                MaxLength = 256,
                AccessibleName = "大漠注册码"
            };
            registrationExtra = new TextBox
            {
                Dock = DockStyle.Fill,
                UseSystemPasswordChar = true,
                MaxLength = 40,
                AccessibleName = "大漠附加码"
            };
            source = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, AccessibleName = "原文件" };
            picture = new RadioButton { Text = "导入图片", AutoSize = true, Checked = true };
            dictionary = new RadioButton { Text = "导入字库", AutoSize = true };
            direct = new CheckBox { Text = "使用自己的大漠授权直接解密", AutoSize = true };
            status = Caption("");
            Text = "导入大漠素材";
            Font = owner.Font;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(700, 394);

            // Rows 4 to 6 hold the credential rows, whose heights UpdateMode sets.
            var layout = Rows(67, 35, 33, 32, 34, 32, 32, -1, 36);
            layout.Padding = new Padding(12);
            Controls.Add(layout);

            var instructions = Caption(
                "先复制原文件。在大漠综合工具中，用「图片加解密」处理图片副本，" +
                "或打开字库副本后点「解密」。然后在这里选择已解密的副本。");
            instructions.AutoEllipsis = false;
            layout.Controls.Add(instructions, 0, 0);

            var kind = Flow();
            kind.Controls.AddRange(new Control[] { picture, dictionary });
            layout.Controls.Add(kind, 0, 1);

            var sourceRow = Columns(70, -1, 90);
            // The filter is built on each click, so it follows whichever kind is selected at that
            // moment.
            var choose = owner.ActionButton("选择文件", () =>
            {
                using var dialog = new OpenFileDialog
                {
                    Title = "选择大漠素材文件",
                    Filter = dictionary.Checked
                        ? "字库|*.txt;*.dict|所有文件|*.*"
                        : "图片|*.bmp;*.png;*.jpg;*.jpeg;*.gif;*.tif;*.tiff|所有文件|*.*"
                };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    source.Text = dialog.FileName;
                }
            }, false, false);
            sourceRow.Controls.Add(Caption("素材文件"), 0, 0);
            sourceRow.Controls.Add(source, 1, 0);
            sourceRow.Controls.Add(choose, 2, 0);
            layout.Controls.Add(sourceRow, 0, 2);

            direct.Margin = new Padding(0, 5, 0, 0);
            layout.Controls.Add(direct, 0, 3);
            var passRow = SecretRow("原口令", password);
            var codeRow = SecretRow("大漠注册码", registrationCode);
            var extraRow = SecretRow("大漠附加码", registrationExtra);
            layout.Controls.Add(passRow, 0, 4);
            layout.Controls.Add(codeRow, 0, 5);
            layout.Controls.Add(extraRow, 0, 6);

            status.Text = "导入字库会替换当前槽位。";
            status.AutoEllipsis = false;
            layout.Controls.Add(status, 0, 7);

            var actions = Flow();
            actions.FlowDirection = FlowDirection.RightToLeft;
            var close = owner.ActionButton("关闭", null, false, false);
            close.DialogResult = DialogResult.Cancel;
            var run = owner.ActionButton("导入副本", null, true, false);

            // These absolute row heights are not auto-scaled, so they are multiplied by the
            // screen's dpi/96 (CurrentAutoScaleDimensions in Dpi mode). At 144 dpi, 34 becomes
            // 51. A height of 0 collapses the credential rows.
            void UpdateMode()
            {
                // Hiding the rows alone would leave their space; the heights set below collapse it
                // as well.
                passRow.Visible = codeRow.Visible = extraRow.Visible = direct.Checked;
                var scale = CurrentAutoScaleDimensions.Width / 96f;
                layout.RowStyles[4].Height = direct.Checked ? 34 * scale : 0;
                layout.RowStyles[5].Height = direct.Checked ? 32 * scale : 0;
                layout.RowStyles[6].Height = direct.Checked ? 32 * scale : 0;
                run.Text = direct.Checked ? "授权并导入" : "导入副本";
                instructions.Text = direct.Checked
                    ? "本次操作会通过本机 32 位大漠组件验证你的授权，并调用大漠的收费解密接口处理副本。工作台不会保存凭据或修改原文件。"
                    : "先复制原文件。在大漠综合工具中，用「图片加解密」处理图片副本，或打开字库副本后点「解密」。然后在这里选择已解密的副本。";
                status.ForeColor = Subtle;
                status.Text = "导入字库会替换当前槽位。";
                if (!direct.Checked)
                {
                    // Leaving direct mode wipes any typed credentials so they do not sit in hidden
                    // fields.
                    ClearCredentials();
                }
            }
            direct.CheckedChanged += (_, _) => UpdateMode();

            // Import receives the layout so it can work with the dialog's controls.
            run.Click += (_, _) => Import(owner, layout);
            actions.Controls.AddRange(new Control[] { close, run });
            layout.Controls.Add(actions, 0, 8);
            AcceptButton = run;
            CancelButton = close;
            // Applies the initial unchecked state so the dialog opens in copy mode with credential
            // rows collapsed.
            UpdateMode();
        }

        private void ClearCredentials()
        {
            password.Clear();
            registrationCode.Clear();
            registrationExtra.Clear();
        }

        private static Control SecretRow(string label, TextBox input)
        {
            // Fixed 112-pixel label column with the input filling the rest.
            var row = Columns(112, -1);
            row.Controls.Add(Caption(label), 0, 0);
            row.Controls.Add(input, 1, 0);
            return row;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (running)
            {
                // Unlike the capture dialog, any close reason is cancelled during an import,
                // including the Cancel button and Escape.
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }
    }
}
