/*
 * A small modal dialog asks for one line of text, up to 200 characters, with OK and Cancel
 * buttons. Value returns the text trimmed. OK refuses to close while the input is blank, and
 * Cancel closes with a Cancel result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BravaLia
{
    internal sealed class ScreenshotTextDialog : Form
    {
        private readonly TextBox input;

        internal string Value
        {
            // Trimming happens on every read, so leading and trailing spaces are never returned.
            get { return input.Text.Trim(); }
        }

        internal ScreenshotTextDialog()
        {
            Text = "添加文字";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(340, 116);

            var layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Padding = new Padding(12);
            layout.RowCount = 2;
            layout.ColumnCount = 1;
            // The input row takes the remaining height, and the button row sizes to fit its
            // buttons.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            input = new TextBox();
            input.Dock = DockStyle.Fill;
            input.MaxLength = 200;
            input.Margin = new Padding(0, 0, 0, 10);
            layout.Controls.Add(input, 0, 0);

            var buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            // With right-to-left flow, cancel is added first and so sits at the far right, with OK
            // to its left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.WrapContents = false;

            var cancel = new Button();
            cancel.Text = "取消";
            cancel.DialogResult = DialogResult.Cancel;

            var ok = new Button();
            ok.Text = "确定";
            ok.Click += (sender, eventArgs) =>
            {
                // Blank input leaves the dialog open, so an OK result always comes with non-blank
                // Value. Pressing Enter runs this same check through AcceptButton.
                if (String.IsNullOrWhiteSpace(Value))
                {
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };

            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            layout.Controls.Add(buttons, 0, 1);
            Controls.Add(layout);
            AcceptButton = ok;
            CancelButton = cancel;
            Shown += (sender, eventArgs) => input.Focus();
        }
    }
}
