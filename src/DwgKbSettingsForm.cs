/*
 * Modal dialog that edits the knowledge-base URL and API key, which the caller reads through
 * UrlValue and ApiKeyValue after it closes. Save and Cancel carry DialogResult values, so clicking
 * them closes the dialog without handlers, and Enter and Esc map to them. The test button runs a
 * synchronous health check through DwgKbClient.Check and writes the outcome into a label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorleNix
{
    /// <summary>
    /// 知识库配置对话框 —— URL 输入框 + API key + 测试连接 + 保存 / 取消。
    /// </summary>
    internal sealed class DwgKbSettingsForm : Form
    {
        private readonly TextBox _url;
        private readonly TextBox _key;
        private readonly Label _testResult;

        public string UrlValue { get { return _url.Text.Trim(); } }
        public string ApiKeyValue { get { return _key.Text.Trim(); } }

        public DwgKbSettingsForm(string url, string apiKey)
        {
            this.Text = "@lisp MCP 托盘 - 知识库设置";
            this.Width = 520;
            this.Height = 220;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;
            this.Icon = IconFactory.Create(ServerState.Starting);

            var lblUrl = new Label { Text = "知识库地址", Location = new Point(16, 18), Width = 460 };
            _url = new TextBox { Location = new Point(18, 40), Width = 460, Text = url ?? "" };

            var lblKey = new Label { Text = "API Key（知识库设置了 DWG_KB_API_KEY 时必填，可留空）", Location = new Point(16, 72), Width = 460 };
            // The system password character masks the key on screen; Text still holds the plain
            // value.
            _key = new TextBox { Location = new Point(18, 94), Width = 460, UseSystemPasswordChar = true, Text = apiKey ?? "" };

            _testResult = new Label { Text = "", Location = new Point(16, 124), Width = 470, Height = 24, ForeColor = Color.DimGray };

            var btnTest = new Button { Text = "测试连接", Location = new Point(18, 152), Width = 96, Height = 28 };
            btnTest.Click += (_, __) => TestConnection();

            // A button with a DialogResult closes a dialog shown with ShowDialog and returns that
            // result.
            var btnSave = new Button { Text = "保存", Location = new Point(296, 152), Width = 84, Height = 28, DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = "取消", Location = new Point(394, 152), Width = 84, Height = 28, DialogResult = DialogResult.Cancel };

            Controls.Add(lblUrl);
            Controls.Add(_url);
            Controls.Add(lblKey);
            Controls.Add(_key);
            Controls.Add(_testResult);
            Controls.Add(btnTest);
            Controls.Add(btnSave);
            Controls.Add(btnCancel);

            // Enter activates Save and Esc activates Cancel.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
        }

        private void TestConnection()
        {
            string url = _url.Text.Trim();
            if (url.Length == 0)
            {
                _testResult.Text = "请填写地址。";
                return;
            }
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "http://" + url;
            }
            // Runs on the UI thread and blocks until Check returns, bounded by its 2500 ms connect
            // and read timeouts.
            DwgKbStatus status = DwgKbClient.Check(url, 2500);
            if (status.Reachable)
            {
                // Triples of 0, including when the field was absent, shows "已加载" instead of a
                // count; 12345 formats with N0 in the current culture, e.g. "12,345" under en-US.
                _testResult.Text = "连接成功：v" + (status.Version ?? "?") +
                                   " · " + (status.Triples > 0 ? status.Triples.ToString("N0") + " 三元组" : "已加载");
                _testResult.ForeColor = Color.ForestGreen;
            }
            else
            {
                _testResult.Text = "不可达：" + status.Error;
                _testResult.ForeColor = Color.Firebrick;
            }
        }
    }
}
