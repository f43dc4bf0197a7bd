/*
 * Drives the client end to end against an in-process CartServer: each test points the process-wide
 * XDG_DATA_HOME at its own temporary folder and CART_SERVER at a freshly started server on a free
 * loopback port, then acts through Client. Results and alerts are fed in with server.Check and
 * server.Alert while the test waits for grids, labels, queues and popups to show them. Later tests
 * call a private MainForm method by reflection, or swap the form's HttpClient for one whose Gate
 * holds a chosen call, to force the order of a poll against sign-in or sign-out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// One test a job of shared/jobs.md, then the rules they rest on. Each test gets its own stand-in
/// server and data folder; both are process-wide settings, so the tests run one at a time.
/// </summary>
public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a folder of its own.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "cart-" + Guid.NewGuid().ToString("N"));
    CartServer server;
    string Session => Path.Combine(data, "CartMonitor", "session.dat");
    /// <summary>
    /// The file name is the SHA-256 of the UTF-8 user name as 64 uppercase hex digits, since
    /// BitConverter gives dash-separated uppercase pairs and Replace drops the dashes, followed by
    /// ".history".
    /// </summary>
    string History(string user) => Path.Combine(data, "CartMonitor", BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(user))).Replace("-", "") + ".history");
    /// <summary>
    /// Both variables are set before any Client starts, and being process-wide they hold for every
    /// Client the test creates.
    /// </summary>
    public JobTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); Serve(); }
    void Serve()
    {
        // Binding port 0 lets the system pick a free port, which is released again so the server's
        // HttpListener can take it.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        Environment.SetEnvironmentVariable("CART_SERVER", "http://127.0.0.1:" + port);
        // alice is a plain account and bob an admin, in the stub's name:password[:admin] form.
        server = new CartServer(port, new[] { "alice:secret", "bob:pw:admin" });
    }
    static Client SignedIn(string user = "alice", string password = "secret") { var c = new Client(); c.SignIn(user, password); return c; }
    /// <summary>
    /// On a fresh server the first saved video gets id 1, which is the id the tests pass to
    /// server.Check.
    /// </summary>
    static void OneVideo(Client c) { c.Save("https://v.example/1"); c.Until(() => c.Rows("videos").Length == 1); }
    /// <summary>
    /// The field is set on the UI thread; requests already awaited keep the old client, and only
    /// later ones go through the gate.
    /// </summary>
    static void Use(Client c, Gate gate) => c.Do(() => c.Form.GetType().GetField("http", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(c.Form, new HttpClient(gate)));

    [Fact]
    public void Start()
    {
        using (var c = new Client())
        {
            Assert.Equal("视频挂车监测", c.On(() => c.Form.Text));
            // With no session file in the fresh folder, the login panel shows and the workspace
            // stays hidden.
            Assert.True(c.Shown("loginPanel") && !c.Shown("workspace") && c.Field<NotifyIcon>("tray").Visible);
            // The two-second poll timer already runs before anyone signs in.
            Assert.True(c.Field<Timer>("timer").Enabled); Assert.Equal(2000, c.Field<Timer>("timer").Interval);
        }
    }

    [Fact]
    public void SignIn()
    {
        using (var c = new Client())
        {
            // ok is false because a refused sign-in never shows the workspace to wait for.
            c.SignIn("alice", "wrong", false);
            c.Until(() => c.Field<Label>("info").Text == "用户名或密码错误"); Assert.True(c.Shown("loginPanel"));
            c.SignIn("alice", "secret");
            Assert.Equal("当前账户：alice", c.Text("account"));
            // The saved session must not hold the token as plain text.
            Assert.DoesNotContain(c.Field<string>("token"), File.ReadAllText(Session));
            // Laid out before it was hidden, the workspace keeps these buttons inside the window.
            foreach (var b in new[] { "退出登录", "网站 / 用户管理", "保存到服务器" }) Assert.InRange(c.On(() => c.Button(b).Right), 900, c.On(() => c.Form.ClientSize.Width));
        }
    }

    [Fact]
    public void RestoreSession()
    {
        // Exiting through the tray menu does not sign out, so the session file stays for the next
        // Client, which opens straight into the workspace.
        using (SignedIn()) { }
        using (var c = new Client()) { c.Until(() => c.Shown("workspace")); Assert.Equal("当前账户：alice", c.Text("account")); }
        // Serve also moves CART_SERVER to the new port, so the third client sends its restored
        // token to the server that never issued it.
        Serve(); // a new server knows no token
        // That token is refused with 401, and the client falls back to the login panel.
        using (var c = new Client()) { c.Until(() => c.Text("info").StartsWith("请重新登录：")); Assert.True(c.Shown("loginPanel") && !c.Shown("workspace")); }
    }

    [Fact]
    public void SaveLinks()
    {
        using (var c = SignedIn())
        {
            // The watcher is attached before saving because a poll soon replaces the saved
            // message.
            var seen = c.Watch();
            // The blank line between the two links is skipped, so exactly 2 links are saved and
            // the box is cleared.
            c.Save("https://v.example/1\r\n\r\nhttps://v.example/2");
            c.Until(() => seen.Contains("已保存 2 条链接")); Assert.Equal("", c.Text("links"));
            // The first link is valid and the second lacks a scheme, so the server refuses only
            // the second with 400; the box keeps the typed text, yet the grid reaches 3 rows
            // because link 3 was saved first.
            c.Save("https://v.example/3\r\nv.example/4"); var typed = c.Text("links");
            c.Until(() => seen.Any(s => s.StartsWith("链接必须以"))); Assert.Equal(typed, c.Text("links"));
            c.Until(() => c.Rows("videos").Length == 3);
        }
    }

    [Fact]
    public void ListVideos()
    {
        using (var c = SignedIn())
        {
            c.Save("https://v.example/1\r\nhttps://v.example/2"); c.Until(() => c.Rows("videos").Length == 2);
            // Video 1 goes on then off, which sets its pending_off and shows it as a suspected
            // drop; video 2 gets an initial_off with an error text.
            server.Check(1, "on", null); server.Check(1, "off", null); server.Check(2, "initial_off", "页面打不开");
            c.Until(() => c.Rows("videos")[1][2] == "初次检测无车");
            var rows = c.Rows("videos");
            Assert.Equal(new[] { "1", "https://v.example/1", "疑似掉车，待确认" }, rows[0].Take(3));
            // The last-check column shows a local time as yyyy-MM-dd HH:mm:ss.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", rows[0][3]);
            // Skip(5) leaves the active column, shown as 是, and the error column.
            Assert.Equal(new[] { "是", "页面打不开" }, rows[1].Skip(5));
            Assert.StartsWith("最近同步", c.Text("info")); // a non-admin asks for no alerts
        }
    }

    [Fact]
    public void PauseResume()
    {
        using (var c = SignedIn())
        {
            c.Save("https://v.example/1\r\nhttps://v.example/2"); c.Until(() => c.Rows("videos").Length == 2);
            // select makes row i current by putting CurrentCell on its first cell.
            Action<int> select = i => c.Do(() => { var g = c.Field<DataGridView>("videos"); g.CurrentCell = g.Rows[i].Cells[0]; });
            // A paused video gets a null next_check on the server, and column 4 then shows a dash.
            select(0); c.Click("暂停 / 恢复选中视频"); c.Until(() => c.Rows("videos")[0][5] == "否"); Assert.Equal("—", c.Rows("videos")[0][4]);
            // Resuming sets next_check to last_check, or to the time the video was added, plus 360
            // seconds.
            select(0); c.Click("暂停 / 恢复选中视频"); c.Until(() => c.Rows("videos")[0][5] == "是");
            // The second video stays selected through a poll's refill of the grid.
            select(1); var seen = c.Watch(); c.Until(() => seen.Count(s => s.StartsWith("最近同步")) > 1);
            // Before this click the test has seen two sync messages with row 1 selected, so at
            // least one poll refilled the grid in between; the click must still pause video 2 and
            // leave video 1 active.
            c.Click("暂停 / 恢复选中视频"); c.Until(() => c.Rows("videos")[1][5] == "否"); Assert.Equal("是", c.Rows("videos")[0][5]);
        }
    }

    [Fact]
    public void Results()
    {
        using (var c = SignedIn())
        {
            OneVideo(c);
            // Handle takes the same lock, so a poll sees none or all four checks. Traced: on adds
            // no event; off after on sets pending_off and carries 超时; dropped carries the interval
            // from pending_off and confirms it; on after dropped carries the relink time.
            lock (server) { server.Check(1, "on", null); server.Check(1, "off", "超时"); server.Check(1, "dropped", null); server.Check(1, "on", null); }
            c.Until(() => c.Rows("history").Length == 4);
            var h = c.Rows("history");
            Assert.Equal(new[] { "有车", "已确认掉车", "无车", "有车" }, h.Select(r => r[3]));
            // The history is newest first: the relinked on, the confirmed drop with its interval,
            // then the off with its error.
            Assert.StartsWith("重新挂车：", h[0][4]); Assert.Matches("^掉车区间：.+ 至 .+；确认：", h[1][4]); Assert.Equal("超时", h[2][4]);
            // Four results arrived at once: one shows in the popup and the other 3 wait in the
            // queue.
            Assert.Contains("结果：有车", c.On(() => c.Popup.Controls[0].Text)); Assert.Equal(3, c.On(() => c.Field<Queue<string>>("notifications").Count));
        }
        using (var c = new Client())
        {
            // The restored session loads the four results from the history file, and none of them
            // is shown in a popup again.
            c.Until(() => c.Text("info").StartsWith("最近同步"));
            Assert.Equal(4, c.Rows("history").Length); Assert.Null(c.Popup);
        }
        Assert.True(File.Exists(History("alice")));
    }

    [Fact]
    public void AdminAlerts()
    {
        using (var c = SignedIn("bob", "pw"))
        {
            // Signing out first makes the result and both alerts arrive while bob is away, so all
            // three are fetched at the next sign-in.
            OneVideo(c); c.Click("退出登录"); c.Until(() => c.Shown("loginPanel"));
            server.Check(1, "on", null); server.Alert("甲地登录"); server.Alert("乙地登录");
            c.SignIn("bob", "pw"); c.Until(() => c.Rows("history").Length == 3);
            // Alerts appear as 登录 #id, newest first, above the video result.
            Assert.Equal(new[] { "登录 #2", "登录 #1", "1" }, c.Rows("history").Select(r => r[0]));
            Assert.Contains("甲地登录", c.On(() => c.Popup.Controls[0].Text));
            // The popup shows alert #1, alert #2 waits in the urgent queue and the video result in
            // notifications, so alerts come first, oldest first.
            Assert.Equal(1, c.On(() => c.Field<Queue<string>>("urgent").Count)); Assert.Equal(1, c.On(() => c.Field<Queue<string>>("notifications").Count));
            // Signed in again, the account's history holds them all: nothing is fetched or shown twice.
            c.Click("退出登录"); c.Until(() => c.Shown("loginPanel")); c.SignIn("bob", "pw"); c.Until(() => c.Text("info").StartsWith("最近同步"));
            Assert.Equal(3, c.Rows("history").Length); Assert.Null(c.Popup);
        }
    }

    [Fact]
    public void ResultPopup()
    {
        using (var c = SignedIn())
        {
            OneVideo(c);
            // On then off gives two results: one for the popup and one queued.
            server.Check(1, "on", null); server.Check(1, "off", null);
            c.Until(() => c.Popup != null && c.Field<Queue<string>>("notifications").Count == 1);
            var first = c.Popup; var close = (Button)c.On(() => first.Controls[1]); var area = Screen.PrimaryScreen.WorkingArea;
            // The popup sits 12 pixels in from the bottom-right corner of the primary screen's
            // working area.
            c.Until(() => first.Right == area.Right - 12 && first.Bottom == area.Bottom - 12); // the window manager may report it late
            c.Do(() => first.Close());
            // Closed before its countdown ends, the popup stays visible with a disabled close
            // button that counts the seconds.
            Assert.True(c.On(() => first.Visible && !close.Enabled && close.Text.EndsWith("秒后可关闭")));
            Assert.Single(c.On(() => Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "ResultPopup").ToList()));
            // After at most 8 seconds the button reads 关闭; clicking it disposes this popup and the
            // queued result opens a new one.
            c.Until(() => close.Text == "关闭", 8); c.Do(() => close.PerformClick());
            c.Until(() => c.Popup != null && c.Popup != first); Assert.True(first.IsDisposed);
        }
    }

    [Fact]
    public void SignOut()
    {
        using (var c = SignedIn())
        {
            OneVideo(c); server.Check(1, "on", null); server.Check(1, "off", null);
            c.Until(() => c.Rows("history").Length == 2 && c.Popup != null);
            // The token is read before signing out so that it can be tried against the server
            // afterwards.
            var token = c.Field<string>("token");
            c.Click("退出登录"); c.Until(() => c.Shown("loginPanel"));
            Assert.True(c.On(() => c.Rows("videos").Length + c.Rows("history").Length + c.Field<Queue<string>>("notifications").Count == 0 && c.Popup == null));
            Assert.False(File.Exists(Session));
            var web = new WebClient(); web.Headers["Authorization"] = "Bearer " + token;
            // The server dropped the token at logout, so /api/me answers 401, which WebClient
            // raises as a WebException.
            Assert.Throws<WebException>(() => web.DownloadString(Environment.GetEnvironmentVariable("CART_SERVER") + "/api/me"));
        }
    }

    [Fact]
    public void TrayAndWindow()
    {
        using (var c = SignedIn())
        {
            Func<bool> visible = () => c.Form.Visible;
            // Closing the window only hides it, and the tray item 打开客户端 shows it again.
            c.Do(() => c.Form.Close()); Assert.False(c.On(visible));
            c.Menu("打开客户端"); c.Until(visible);
            c.Do(() => c.Form.WindowState = FormWindowState.Minimized); c.Until(() => !visible());
            Thread.Sleep(1000); // as a user's click would, let the window manager finish restoring the hidden window
            // OnDoubleClick raises the tray icon's DoubleClick event as a user's double-click
            // would.
            c.Do(() => typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c.Field<NotifyIcon>("tray"), new object[] { EventArgs.Empty }));
            c.Until(visible);
            OneVideo(c); server.Check(1, "on", null); c.Until(() => c.Popup != null); var popup = c.Popup;
            // Dispose runs again at the end of using, but Ended is then true, so the menu is not
            // clicked twice and the wait returns at once.
            c.Dispose(); // 退出程序
            // Exiting also disposes the popup that was still open.
            Assert.True(c.Ended && popup.IsDisposed);
        }
    }

    // The rules the jobs rest on.

    [Fact]
    public void DateShowsADashOrLocalTime()
    {
        // Date is a private static method of MainForm, reached by reflection.
        var date = Type.GetType("MainForm, CartMonitor").GetMethod("Date", BindingFlags.NonPublic | BindingFlags.Static);
        Func<object, string> show = o => (string)date.Invoke(null, new[] { o });
        // Both null and a value that is not a number show as a dash.
        Assert.Equal("—", show(null)); Assert.Equal("—", show("soon"));
        // Zero is the Unix epoch, shown in local time.
        Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), show(0));
    }

    [Fact]
    public void HistoryKeepsTheNewest2000()
    {
        var old = Enumerable.Range(1, 2100).Select(i => new Dictionary<string, object> { { "id", i }, { "video_id", 1 }, { "checked", 0 }, { "state", "on" }, { "error", null }, { "event", null } });
        Directory.CreateDirectory(Path.GetDirectoryName(History("alice"))); File.WriteAllText(History("alice"), new JavaScriptSerializer().Serialize(old));
        // The history file already holds 2100 results with ids 1 to 2100. The gate holds the
        // /api/me reply while a 2000 ms timer tick passes, which tests that no poll writes the
        // history before it has been loaded.
        using (var c = new Client())
        {
            // The profile reply comes after a timer tick: no poll may save over the history first.
            var me = new Gate("/api/me"); Use(c, me); c.SignIn("alice", "secret", false); c.Until(() => me.Held); Thread.Sleep(2500); me.Open.SetResult(true);
            c.Until(() => c.Text("info").StartsWith("最近同步"));
            // Only the newest 2000 remain: 2100 − 2000 + 1 = 101 is the oldest kept, and the grid
            // lists them newest first, from 2100 down to 101.
            var rows = c.Rows("history"); Assert.Equal(2000, rows.Length); Assert.Equal(new[] { "2100", "101" }, new[] { rows[0][0], rows[1999][0] });
            // The saved list runs oldest first, so id 101 is at index 0.
            var saved = c.On(() => c.Field<List<Dictionary<string, object>>>("saved")); Assert.Equal(2000, saved.Count); Assert.Equal(101, saved[0]["id"]);
        }
    }

    [Fact]
    public void SignOutDuringAPollLeavesTheGridsEmpty()
    {
        using (var c = SignedIn())
        {
            OneVideo(c);
            // A poll's /api/videos reply is fetched and then held.
            var gate = new Gate("/api/videos"); Use(c, gate);
            c.Until(() => gate.Held);
            c.Click("退出登录"); c.Until(() => c.Shown("loginPanel"));
            // The released reply arrives after sign-out; busy turning false marks the end of that
            // poll, which must leave the grid empty.
            gate.Open.SetResult(true); c.Until(() => !c.Field<bool>("busy"));
            Assert.Empty(c.Rows("videos"));
            // A poll the timer starts while the logout request is awaited stops too.
            c.SignIn("alice", "secret"); c.Until(() => c.Rows("videos").Length == 1);
            // The logout request is held before it is sent, so the client is still awaiting it.
            var logout = new Gate("/api/logout"); Use(c, logout); c.Click("退出登录"); c.Until(() => logout.Held);
            // The poll that the timer starts meanwhile goes through the new gate, while the
            // awaited logout keeps the earlier client and its gate.
            var poll = new Gate("/api/videos"); Use(c, poll); c.Until(() => poll.Held);
            logout.Open.SetResult(true); c.Until(() => c.Shown("loginPanel"));
            poll.Open.SetResult(true); c.Until(() => !c.Field<bool>("busy"));
            Assert.Empty(c.Rows("videos"));
        }
    }

    /// <summary>Holds one call until the test opens it: a GET with its reply already fetched, any other before it is sent.</summary>
    class Gate : DelegatingHandler
    {
        /// <summary>
        /// The test completes Open to release the held call; after that, later calls to the same
        /// path are no longer held.
        /// </summary>
        public readonly TaskCompletionSource<bool> Open = new TaskCompletionSource<bool>();
        /// <summary>
        /// Held is set on a handler thread and read by the test thread, and it stays true once set.
        /// </summary>
        public volatile bool Held;
        readonly string path;
        public Gate(string path) : base(new HttpClientHandler()) { this.path = path; }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage q, CancellationToken t)
        {
            if (q.RequestUri.AbsolutePath != path) return await base.SendAsync(q, t);
            // A GET is sent first and only its reply is held; any other method is held before it
            // is sent, so the server sees it only after Open.
            var r = q.Method == HttpMethod.Get ? await base.SendAsync(q, t) : null;
            Held = true; await Open.Task;
            return r ?? await base.SendAsync(q, t);
        }
    }
}
