/*
 * A Windows Forms tray client for a monitoring server. The user signs in, submits video links and
 * pauses or resumes them. A two-second timer polls the server for the video list, new check
 * results and, for admin accounts, login alerts. Results go into a per-account local history file
 * and appear one by one in a popup, with alerts shown ahead of ordinary results. The token,
 * username and both cursors are saved under DPAPI for the current user. The timer, button handlers
 * and Logout all share that session state, guarded by the busy flag and the generation counter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class MainForm : Form
{
    /// <summary>
    /// The CART_SERVER environment variable overrides the built-in address; the value is also
    /// opened in the browser from the tray menu and the admin button.
    /// </summary>
    readonly string Server = Environment.GetEnvironmentVariable("CART_SERVER") ?? "https://cart.example";
    /// <summary>
    /// The length limit is raised above the serializer's default so that long video lists and
    /// result batches can still be parsed.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 10000000 };
    readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// This folder holds session.dat and one .history file per account; the constructor creates it
    /// before anything is written there.
    /// </summary>
    readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CartMonitor");
    string token = "", username = "";
    /// <summary>
    /// Each cursor holds the highest result or alert id received so far and is sent as the after
    /// query, so each poll asks only for newer entries.
    /// </summary>
    long cursor = 0, alertCursor = 0;
    bool isAdmin = false;
    /// <summary>
    /// Logout increments this counter; Poll captures it at the start and drops its data if it
    /// changed across an await.
    /// </summary>
    int generation = 0;
    /// <summary>
    /// The busy flag stops a timer tick from starting a second Poll while one is still awaiting the
    /// server.
    /// </summary>
    bool quitting = false, busy = false;
    NotifyIcon tray;
    Panel loginPanel, workspace;
    TextBox userBox, passBox, links;
    Label info, account;
    DataGridView videos, history;
    Timer timer;
    Queue<string> notifications = new Queue<string>();
    /// <summary>
    /// ShowNext always takes from this queue before the ordinary notifications, so login alerts
    /// jump ahead of pending results.
    /// </summary>
    Queue<string> urgent = new Queue<string>();
    ResultPopup popup;
    /// <summary>
    /// These are the raw result dictionaries behind the history tab, oldest first, capped at 2000
    /// and written to the history file after each poll.
    /// </summary>
    List<Dictionary<string, object>> saved = new List<Dictionary<string, object>>();

    public MainForm()
    {
        Text = "视频挂车监测"; Width = 1180; Height = 760;
        MinimumSize = new Size(900, 600); StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10); BackColor = Color.FromArgb(240, 244, 249);
        Directory.CreateDirectory(folder);
        Build();
        tray = new NotifyIcon { Icon = SystemIcons.Information, Text = "视频挂车监测", Visible = true };
        var menu = new ContextMenuStrip();
        menu.Items.Add("打开客户端", null, (s, e) => ShowMain());
        menu.Items.Add("打开网站 / 管理用户", null, (s, e) => System.Diagnostics.Process.Start(Server));
        menu.Items.Add("退出程序", null, (s, e) => { quitting = true; Close(); });
        tray.ContextMenuStrip = menu; tray.DoubleClick += (s, e) => ShowMain();
        // The user's close only hides the window to the tray; the tray, timer and popup are cleaned
        // up after the exit menu sets quitting, or when Windows ends the session.
        FormClosing += (s, e) => { if (!quitting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } else { tray.Visible = false; tray.Dispose(); timer.Stop(); if (popup != null) popup.ForceClose(); } };
        // Restored once hidden: under Mono a form shown while still minimised gets another Resize
        // as Minimized and hides again, so the tray could never bring it back.
        Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) { Hide(); WindowState = FormWindowState.Normal; } };
        timer = new Timer { Interval = 2000 };
        // Every tick fires Poll, which returns at once when no one is signed in or a poll is
        // already running.
        timer.Tick += async (s, e) => await Poll();
        timer.Start();
        // A stored session is reused at startup. If decrypting it or the /api/me call fails, the
        // token is cleared so polling stays off and the user must sign in again.
        Shown += async (s, e) => { try { LoadSession(); if (token != "") await EnterSession(); } catch(Exception ex) { token=""; info.Text="请重新登录："+ex.Message; } };
    }
    void ShowMain() { Show(); WindowState = FormWindowState.Normal; Activate(); }
    Button ButtonAt(string text, int x, int y, int width, Control parent)
    {
        var b = new Button { Text = text, Left = x, Top = y, Width = width, Height = 36 };
        parent.Controls.Add(b); return b;
    }
    void Build()
    {
        info = new Label { Dock = DockStyle.Bottom, Height = 45, Padding = new Padding(12), Text = "服务器持续检测，客户端用于录入和接收结果。" };
        Controls.Add(info);
        loginPanel = new Panel { Dock = DockStyle.Fill }; Controls.Add(loginPanel);
        loginPanel.Controls.Add(new Label { Text = "登录视频监测服务", Left = 55, Top = 55, Width = 500, Font = new Font(Font.FontFamily, 22) });
        userBox = new TextBox { Left = 60, Top = 125, Width = 320 }; passBox = new TextBox { Left = 60, Top = 185, Width = 320, UseSystemPasswordChar = true };
        loginPanel.Controls.Add(new Label { Text = "用户名", Left = 60, Top = 100 }); loginPanel.Controls.Add(userBox);
        loginPanel.Controls.Add(new Label { Text = "密码", Left = 60, Top = 160 }); loginPanel.Controls.Add(passBox);
        var login = ButtonAt("登录", 60, 235, 320, loginPanel); login.Click += async (s, e) => {
            login.Enabled = false;
            // The cursor is reset so a fresh sign-in fetches every result that the account's
            // history (LoadHistory) does not already hold.
            try{ var r=await Api("/api/login","POST",new{username=userBox.Text.Trim(),password=passBox.Text}); token=Str(r,"token"); var u=(Dictionary<string,object>)r["user"]; username=Str(u,"username"); passBox.Clear(); cursor=0; SaveSession(); await EnterSession(); }
            catch(Exception ex){info.Text=ex.Message;} finally{login.Enabled=true;}
        };

        workspace = new Panel { Dock = DockStyle.Fill }; Controls.Add(workspace); workspace.BringToFront();
        var top = new Panel { Dock = DockStyle.Top, Height = 160 }; workspace.Controls.Add(top);
        account = new Label { Left = 16, Top = 12, Width = 480, Height = 26 }; top.Controls.Add(account);
        var logout = ButtonAt("退出登录", 1000, 8, 120, top); logout.Anchor = AnchorStyles.Top|AnchorStyles.Right;
        logout.Click += async (s, e) => await Logout();
        var admin = ButtonAt("网站 / 用户管理", 820, 8, 170, top); admin.Anchor = AnchorStyles.Top|AnchorStyles.Right;
        admin.Click += (s, e) => System.Diagnostics.Process.Start(Server);
        links = new TextBox { Left = 16, Top = 48, Width = 900, Height = 65, Multiline = true, ScrollBars = ScrollBars.Vertical, Anchor = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right }; top.Controls.Add(links);
        var add = ButtonAt("保存到服务器", 930, 48, 190, top); add.Anchor = AnchorStyles.Top|AnchorStyles.Right;
        add.Click += async (s, e) => {
            add.Enabled = false;
            // The links are posted one per non-empty line, in order. If one fails, the loop stops
            // with the earlier links already saved, and the text box is left as it was. The saved
            // count is shown only after every line succeeded.
            try { int n = 0; foreach (var raw in links.Text.Split(new[]{'\r','\n'}, StringSplitOptions.RemoveEmptyEntries)) { await Api("/api/videos", "POST", new { url = raw.Trim() }); n++; } links.Clear(); info.Text="已保存 "+n+" 条链接"; await Poll(); }
            catch(Exception ex){info.Text=ex.Message;} finally{add.Enabled=true;}
        };
        top.Controls.Add(new Label { Text = "每行一个完整视频链接；默认约6分钟复查，失败退避。关闭窗口后驻留托盘。", Left = 16, Top = 120, Width = 960 });
        var tabs = new TabControl { Dock = DockStyle.Fill }; workspace.Controls.Add(tabs); tabs.BringToFront();
        var videoPage = new TabPage("监测视频"); var historyPage = new TabPage("检测历史"); tabs.TabPages.Add(videoPage); tabs.TabPages.Add(historyPage);
        videos = Grid("ID","视频链接","当前状态","最近检查","下次检查","启用","说明"); videoPage.Controls.Add(videos);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 45 }; videoPage.Controls.Add(actions);
        var toggle = new Button { Text = "暂停 / 恢复选中视频", Width = 220, Height = 34 }; actions.Controls.Add(toggle);
        // The request sends the opposite of the displayed 启用 value: a row showing "是" is sent
        // active=false, and any other value is sent active=true.
        toggle.Click += async (s, e) => { if (videos.CurrentRow == null) return; var row=videos.CurrentRow; try{ await Api("/api/videos/"+row.Cells[0].Value,"PATCH",new{active=Convert.ToString(row.Cells[5].Value)!="是"}); await Poll(); }catch(Exception ex){info.Text=ex.Message;} };
        history = Grid("记录ID","视频ID","检查时间","结果","变化 / 说明"); historyPage.Controls.Add(history);
        // Hidden only now: a hidden panel is not laid out, so the Top|Right anchors above would be
        // taken against its 200-px default width and push those buttons off the window.
        workspace.Visible = false;
    }
    /// <summary>
    /// Each name serves as both the column key and its header text.
    /// </summary>
    DataGridView Grid(params string[] names)
    {
        var g = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false };
        foreach (string n in names) g.Columns.Add(n, n); return g;
    }
    /// <summary>
    /// Returns an empty string for a missing key or a null value, so callers never need to check
    /// for null.
    /// </summary>
    static string Str(Dictionary<string,object> d,string k){return d.ContainsKey(k)&&d[k]!=null?Convert.ToString(d[k]):"";}
    /// <summary>
    /// The value is read as Unix seconds and shown in local time. For example, 0 becomes 1970-01-01
    /// 00:00:00 UTC converted to the local zone, while null or non-numeric input shows "—".
    /// </summary>
    static string Date(object o){ if(o==null)return "—"; double t; if(!double.TryParse(Convert.ToString(o),out t))return "—"; return new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(t).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"); }
    /// <summary>
    /// Any state not listed here, including the empty string, is shown as failed or awaiting check.
    /// </summary>
    static string State(string s){switch(s){case "on":return "有车";case "off":return "无车";case "initial_off":return "初次检测无车";case "dropped":return "已确认掉车";case "login_alert":return "服务器登录提醒";default:return "检测失败 / 待检测";}}
    /// <summary>
    /// The response body is parsed as JSON even on error statuses, so the server's detail field can
    /// become the exception message. A body that cannot be parsed raises a generic error instead.
    /// The return type is object because list endpoints come back as object arrays.
    /// </summary>
    async Task<object> Request(string path,string method,object data)
    {
        using(var req=new HttpRequestMessage(new HttpMethod(method),Server+path)){if(token!="")req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
        if(data!=null)req.Content=new StringContent(json.Serialize(data),Encoding.UTF8,"application/json");
        using(var r=await http.SendAsync(req)){var text=await r.Content.ReadAsStringAsync();object o;try{o=json.DeserializeObject(text);}catch{throw new Exception("服务器返回异常，请稍后重试");}
        if(!r.IsSuccessStatusCode){var d=o as Dictionary<string,object>;throw new Exception(d!=null?Str(d,"detail"):"服务器请求失败");} return o;}}
    }
    /// <summary>
    /// This helper is only for endpoints whose response is a JSON object; the cast fails if an
    /// array comes back.
    /// </summary>
    async Task<Dictionary<string,object>> Api(string path,string method="GET",object data=null){return (Dictionary<string,object>)await Request(path,method,data);}
    async Task EnterSession()
    {
        // History is loaded only after the username is known, because the history file path
        // depends on it; busy keeps the timer's polls from saving over that file before then.
        busy=true;Dictionary<string,object> me;try{me=await Api("/api/me");}finally{busy=false;}username=Str(me,"username");isAdmin=Convert.ToInt32(me["admin"])==1;LoadHistory();account.Text="当前账户："+username;loginPanel.Visible=false;workspace.Visible=true;info.Text="已登录；服务器负责持续检测。";SaveSession();await Poll();
    }
    async Task Logout(){generation++;try{await Api("/api/logout","POST",null);}catch{}generation++;
        // The generation is bumped before the logout request is awaited, so a poll already in
        // flight throws away its data, and again after it, so a poll the timer started meanwhile
        // does too; the logout call's own failure is ignored so local sign-out still happens.
        token="";username="";cursor=0;alertCursor=0;isAdmin=false;notifications.Clear();urgent.Clear();saved.Clear();videos.Rows.Clear();history.Rows.Clear();if(popup!=null)popup.ForceClose();File.Delete(Path.Combine(folder,"session.dat"));workspace.Visible=false;loginPanel.Visible=true;}
    /// <summary>
    /// Fetches in a fixed order: the videos first, then results after the cursor, then alerts for
    /// admins. The generation is checked after each await.
    /// </summary>
    async Task Poll()
    {
        if(token==""||busy)return;busy=true;int gen=generation;
        try{
            var rows=(object[])await Request("/api/videos","GET",null);
            if(gen!=generation)return;
            // The selected video is selected again after the refill, so the toggle acts on it.
            var sel=videos.CurrentRow?.Cells[0].Value;
            // A non-null pending_off value takes precedence over current_state and is shown as a
            // suspected drop awaiting confirmation.
            videos.Rows.Clear(); foreach(Dictionary<string,object> r in rows)videos.Rows.Add(r["id"],r["url"],r["pending_off"]!=null?"疑似掉车，待确认":State(Str(r,"current_state")),Date(r["last_check"]),Date(r["next_check"]),Convert.ToInt32(r["active"])==1?"是":"否",r["error"]);
            foreach(DataGridViewRow x in videos.Rows)if(Equals(x.Cells[0].Value,sel))videos.CurrentCell=x.Cells[0];
            var results=(object[])await Request("/api/results?after="+cursor,"GET",null);
            if(gen!=generation)return;
            // The cursor becomes the largest id in the batch, whatever the order. For example, ids
            // 5, 9 and 7 leave the cursor at 9.
            foreach(Dictionary<string,object> r in results){saved.Add(r);cursor=Math.Max(cursor,Convert.ToInt64(r["id"]));AddHistory(r);notifications.Enqueue("视频："+Str(r,"video_id")+"\n结果："+State(Str(r,"state"))+"\n检查："+Date(r["checked"])+"\n"+Detail(r));}
            if(isAdmin){
                var alerts=(object[])await Request("/api/alerts?after="+alertCursor,"GET",null);
                if(gen!=generation)return;
                foreach(Dictionary<string,object> a in alerts){
                    alertCursor=Math.Max(alertCursor,Convert.ToInt64(a["id"]));
                    urgent.Enqueue("服务器 TikTok 登录状态提醒\n"+Str(a,"detail")+"\n时间："+Date(a["created"])+"\n请打开网站的服务器登录状态页处理。");
                    // An alert is stored as a result-shaped entry whose id is the string "登录 #N".
                    // LoadHistory strips the four leading characters to recover N, so "登录 #12"
                    // yields 12.
                    var h=new Dictionary<string,object>{{"id","登录 #"+a["id"]},{"video_id","服务器 TikTok"},{"checked",a["created"]},{"state","login_alert"},{"error",a["detail"]},{"event",null}};
                    saved.Add(h);AddHistory(h);
                }
            }
            // Entries beyond 2000 are cut from the front, where the oldest sit. Saving the history
            // and session after each poll keeps the stored cursors in line with the stored
            // entries.
            if(saved.Count>2000)saved.RemoveRange(0,saved.Count-2000); SaveHistory(); SaveSession(); ShowNext(); info.Text="最近同步："+DateTime.Now.ToString("HH:mm:ss")+"；待展示通知 "+notifications.Count+" 条。";
        }catch(Exception ex){info.Text="同步失败（服务器任务不受影响）："+ex.Message;}
        finally{busy=false;}
    }
    /// <summary>
    /// The event field holds a JSON string. A dropped type shows the interval between the last-on
    /// and first-off times plus the confirmation time; any other type shows when the video was seen
    /// attached again.
    /// </summary>
    string Detail(Dictionary<string,object>r){if(Str(r,"event")=="")return Str(r,"error");var e=json.Deserialize<Dictionary<string,object>>(Str(r,"event"));return Str(e,"type")=="dropped"?"掉车区间："+Date(e["last_on"])+" 至 "+Date(e["first_off"])+"；确认："+Date(e["confirmed_at"]):"重新挂车："+Date(e["observed_at"]);}
    /// <summary>
    /// Each row goes in at the top, so the newest entry is shown first. Rows past 2000 are removed
    /// from the bottom, the oldest end.
    /// </summary>
    void AddHistory(Dictionary<string,object>r){history.Rows.Insert(0,r["id"],r["video_id"],Date(r["checked"]),State(Str(r,"state")),Detail(r));while(history.Rows.Count>2000)history.Rows.RemoveAt(history.Rows.Count-1);}
    /// <summary>
    /// Only one popup is open at a time. Its close handler schedules the next one through
    /// BeginInvoke unless the program is quitting.
    /// </summary>
    void ShowNext(){ if(popup!=null||(notifications.Count==0&&urgent.Count==0))return; popup=new ResultPopup(urgent.Count>0?urgent.Dequeue():notifications.Dequeue()); popup.FormClosed+=(s,e)=>{popup=null;if(!quitting)BeginInvoke(new Action(ShowNext));}; popup.Show(); }
    /// <summary>
    /// Nothing is written while signed out. The blob is DPAPI-encrypted for the current Windows
    /// user only.
    /// </summary>
    void SaveSession(){ if(token=="")return; byte[] data=Encoding.UTF8.GetBytes(json.Serialize(new{token=token,username=username,cursor=cursor,alertCursor=alertCursor})); File.WriteAllBytes(Path.Combine(folder,"session.dat"),ProtectedData.Protect(data,null,DataProtectionScope.CurrentUser)); }
    /// <summary>
    /// The alertCursor key may be absent from the stored session and then defaults to 0; the cursor
    /// key must be present.
    /// </summary>
    void LoadSession(){ string f=Path.Combine(folder,"session.dat"); if(!File.Exists(f))return; string p=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(f),null,DataProtectionScope.CurrentUser)); var d=json.Deserialize<Dictionary<string,object>>(p); token=Str(d,"token");username=Str(d,"username");cursor=Convert.ToInt64(d["cursor"]);alertCursor=d.ContainsKey("alertCursor")?Convert.ToInt64(d["alertCursor"]):0; }
    /// <summary>
    /// The file name is the uppercase hex SHA-256 of the username, 64 characters, which gives each
    /// account its own history.
    /// </summary>
    string HistoryPath(){string hash=BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(username))).Replace("-","");return Path.Combine(folder,hash+".history");}
    void SaveHistory(){File.WriteAllText(HistoryPath(),json.Serialize(saved),Encoding.UTF8);}
    /// <summary>
    /// The cursors are raised past the entries the history already holds, so signing in again
    /// does not fetch, show and notify them twice; alerts are kept with the id "登录 #N".
    /// </summary>
    void LoadHistory(){saved.Clear();history.Rows.Clear();if(File.Exists(HistoryPath())){try{saved=json.Deserialize<List<Dictionary<string,object>>>(File.ReadAllText(HistoryPath(),Encoding.UTF8));foreach(var r in saved){AddHistory(r);if(Str(r,"state")=="login_alert")alertCursor=Math.Max(alertCursor,Convert.ToInt64(Str(r,"id").Substring(4)));else cursor=Math.Max(cursor,Convert.ToInt64(r["id"]));}}catch{saved.Clear();}}}
}

/// <summary>
/// Windows Forms needs a single-threaded apartment on the UI thread.
/// </summary>
static class Program { [STAThread] static void Main() => Application.Run(new MainForm()); }
