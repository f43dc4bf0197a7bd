/*
 * Shows a topmost, non-activating result window in the bottom-right of the primary screen that
 * refuses to close for about five seconds. A 200 ms timer counts down on the button, then sets
 * permitted, which the FormClosing handler checks. ForceClose sets forced to close at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

class ResultPopup : Form {
    /// <summary>
    /// Either flag lets FormClosing proceed.
    /// </summary>
    bool permitted = false, forced = false;
    DateTime opened;
    Button close;
    Timer timer;
    protected override bool ShowWithoutActivation => true; // 不抢占正在播放的画面

    public ResultPopup(string text) {
        Text = "视频检测结果";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ControlBox = false; ShowInTaskbar = false; TopMost = true;
        Width = 420; Height = 255;
        StartPosition = FormStartPosition.Manual;
        Font = new Font("Microsoft YaHei UI", 10);
        Rectangle r = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(r.Right - Width - 12, r.Bottom - Height - 12);   // 右下角不挡播放器

        Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(16), Text = text });
        close = new Button { Dock = DockStyle.Bottom, Height = 38, Text = "5秒后可关闭", Enabled = false };
        Controls.Add(close);
        close.Click += (s, e) => Close();

        FormClosing += (s, e) => { if (!permitted && !forced) e.Cancel = true; };  // 5 秒内拦截 Alt+F4 等关闭方式

        opened = DateTime.UtcNow;
        timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) => {
            // Elapsed seconds are truncated, so at 2.7 s the button shows 5 - 2 = 3. Max keeps
            // late ticks from going negative.
            int left = Math.Max(0, 5 - (int)(DateTime.UtcNow - opened).TotalSeconds);
            if (left == 0) { permitted = true; close.Enabled = true; close.Text = "关闭"; timer.Stop(); }
            else close.Text = left + "秒后可关闭";
        };
        FormClosed += (s, e) => timer.Dispose();
        timer.Start();
    }

    public void ForceClose() { forced = true; Close(); }   // 绕过 5 秒限制
}
