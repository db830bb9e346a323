/*
 * Modal password prompt, used through Ask, with an optional second box that must match the first.
 * The OK button validates before closing, while Cancel or closing the window makes Ask return
 * null. After a confirmed entry, Ask copies the text out and clears both boxes before the dialog
 * is disposed.
 */
namespace DesktopAutomation.Workbench;

sealed class DictionaryPasswordDialog : Form
{
    readonly TextBox password;
    readonly TextBox confirmation;

    /// <summary>
    /// Private, so callers go through Ask, which owns the dialog's lifetime.
    /// </summary>
    DictionaryPasswordDialog(string title, string message, bool confirm)
    {
        password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, AccessibleName = "口令" };
        password.MaxLength = 1024;
        confirmation = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, AccessibleName = "确认口令" };
        confirmation.MaxLength = 1024;
        Text = title;
        Font = SystemFonts.MessageBoxFont ?? DefaultFont;
        AutoScaleMode = AutoScaleMode.Dpi;
        // The taller 195 height leaves room for the extra 34-pixel confirmation row.
        ClientSize = new(490, confirm ? 195 : 162);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new(12) };
        layout.ColumnStyles.Add(new(SizeType.Absolute, 78));
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Rows are 49 for the message and 34 for each input, and the remaining percent row holds
        // the buttons, which is why the actions row index is 2 or 3.
        layout.RowStyles.Add(new(SizeType.Absolute, 49));
        layout.RowStyles.Add(new(SizeType.Absolute, 34));
        if (confirm) layout.RowStyles.Add(new(SizeType.Absolute, 34));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        // UseMnemonic is off so an ampersand in the message is shown literally and not taken as an
        // access key.
        var label = new Label
        {
            Text = message,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            UseMnemonic = false
        };
        layout.Controls.Add(label, 0, 0);
        layout.SetColumnSpan(label, 2);
        layout.Controls.Add(LabelFor("口令"), 0, 1);
        layout.Controls.Add(password, 1, 1);
        if (confirm)
        {
            layout.Controls.Add(LabelFor("确认口令"), 0, 2);
            layout.Controls.Add(confirmation, 1, 2);
        }

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
        // Has no DialogResult, so Enter or a click runs the validation handler below instead of
        // closing at once.
        var acknowledge = new Button { Text = "确定", AutoSize = true };
        var show = new CheckBox { Text = "显示口令", AutoSize = true, Margin = new(6, 7, 12, 0) };
        // A right-to-left flow places the first added control at the right: Cancel, then OK, then
        // the checkbox.
        actions.Controls.AddRange([cancel, acknowledge, show]);
        int row = confirm ? 3 : 2;
        layout.Controls.Add(actions, 0, row);
        layout.SetColumnSpan(actions, 2);
        Controls.Add(layout);
        AcceptButton = acknowledge;
        CancelButton = cancel;
        Shown += (_, _) => password.Focus();
        show.CheckedChanged += (_, _) =>
        {
            // One checkbox unmasks or masks both boxes together.
            password.UseSystemPasswordChar = confirmation.UseSystemPasswordChar = !show.Checked;
        };
        acknowledge.Click += (_, _) =>
        {
            // An empty password is reported before a mismatch; the match check applies only in
            // confirm mode, and only a valid entry sets OK, which closes the modal.
            string? error = password.TextLength == 0 ? "请输入口令。" :
                confirm && password.Text != confirmation.Text ? "两次输入的口令不一致。" : null;
            if (error is null) DialogResult = DialogResult.OK;
            else MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
    }

    internal static string? Ask(IWin32Window owner, string title, string message, bool confirm = false)
    {
        using var dialog = new DictionaryPasswordDialog(title, message, confirm);
        // Any result other than OK, including closing the window, yields null.
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        string result = dialog.password.Text;
        // The boxes are cleared before disposal so the text does not linger in the controls; the
        // returned string stays with the caller.
        dialog.password.Clear();
        dialog.confirmation.Clear();
        return result;
    }

    static Label LabelFor(string value) => new() { Text = value, AutoSize = true, Anchor = AnchorStyles.Left };
}
