/*
 * Shows text in a dark, read-only, console-style window with a status line and Copy and Close
 * buttons. In task mode the window stands for a running job: closing only hides it until
 * SetFinished is called, and its owner streams output in through Append and SetStatus. Without
 * task mode it counts as finished from the start and closes normally. Its members touch WinForms
 * controls, so they must run on the UI thread.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TorleNix
{
    internal sealed class OutputForm : Form
    {
        private readonly TextBox _box;
        private readonly Label _status;
        private readonly Button _closeButton;
        private readonly bool _taskMode;
        private bool _finished;

        public OutputForm(string title, string text, bool taskMode)
        {
            _taskMode = taskMode;
            // A plain viewer counts as finished from the start, which is what lets its close
            // button and the title-bar close actually close it.
            _finished = !taskMode;
            Text = title;
            Width = 760;
            Height = 430;
            MinimumSize = new Size(480, 260);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            MinimizeBox = false;
            Icon = IconFactory.Create(ServerState.Starting);

            _status = new Label();
            _status.AutoSize = false;
            _status.Height = 30;
            _status.Dock = DockStyle.Fill;
            _status.Padding = new Padding(10, 7, 10, 0);
            _status.Text = taskMode ? "正在执行，请稍候…" : "就绪";
            _status.ForeColor = Color.DimGray;

            _box = new TextBox();
            _box.Multiline = true;
            _box.ReadOnly = true;
            _box.ScrollBars = ScrollBars.Both;
            _box.WordWrap = false;
            _box.Dock = DockStyle.Fill;
            _box.Font = new Font("Consolas", 9f);
            _box.BackColor = Color.FromArgb(25, 25, 28);
            _box.ForeColor = Color.Gainsboro;
            _box.BorderStyle = BorderStyle.None;
            _box.Text = text ?? "";

            var panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.Width = Width;
            var copy = new Button();
            copy.Text = "复制";
            copy.Width = 84;
            copy.Height = 28;
            copy.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Buttons are placed from the initial width and anchored right, so they keep their
            // distance from the right edge when the window is resized.
            copy.Location = new Point(Width - 210, 8);
            copy.Click += delegate
            {
                // Clipboard.SetText throws for empty text or when the clipboard is busy. Either
                // failure is ignored.
                try { Clipboard.SetText(_box.Text); } catch {}
            };

            _closeButton = new Button();
            _closeButton.Text = taskMode ? "隐藏" : "关闭";
            _closeButton.Width = 84;
            _closeButton.Height = 28;
            _closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _closeButton.Location = new Point(Width - 118, 8);
            // In task mode before SetFinished, this hides the window so the job and its output
            // remain. After that it closes.
            _closeButton.Click += delegate
            {
                if (_taskMode && !_finished)
                {
                    Hide();
                }
                else
                {
                    Close();
                }
            };
            panel.Controls.Add(copy);
            panel.Controls.Add(_closeButton);
            var layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 3;
            // A fixed 32-pixel status row, a text box that takes the remaining height, and a
            // 44-pixel button row.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.Controls.Add(_status, 0, 0);
            layout.Controls.Add(_box, 0, 1);
            layout.Controls.Add(panel, 0, 2);
            Controls.Add(layout);
            FormClosing += OnFormClosing;
            // Scrolls to the end so the latest output is visible when the window first appears.
            Shown += delegate
            {
                _box.SelectionStart = _box.TextLength;
                _box.ScrollToCaret();
            };
        }

        /// <summary>
        /// Also catches the title-bar close and other close requests, so an unfinished task window
        /// is hidden instead of disposed.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (_taskMode && !_finished)
            {
                e.Cancel = true;
                Hide();
            }
        }

        public bool IsFinished { get { return _finished; } }

        public void Append(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Appending stops once the box holds 2,000,000 characters. A chunk that starts below
            // the limit is still added whole, so the length can pass it.
            if (_box.TextLength < 2000000)
            {
                _box.AppendText(text);
            }
        }

        public void SetStatus(string text)
        {
            if (_status != null && !string.IsNullOrEmpty(text))
            {
                _status.Text = text;
            }
        }

        /// <summary>
        /// Switches the close button back to really closing and colours the status by outcome.
        /// exitCode is shown only on failure.
        /// </summary>
        public void SetFinished(bool ok, int exitCode)
        {
            _finished = true;
            _closeButton.Text = "关闭";
            if (ok)
            {
                _status.Text = "完成。";
                _status.ForeColor = Color.ForestGreen;
            }
            else
            {
                _status.Text = "失败（退出码 " + exitCode + "）。可复制日志反馈问题。";
                _status.ForeColor = Color.Firebrick;
            }
        }
    }
}
