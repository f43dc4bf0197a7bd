// Stand-in for the monitoring server at https://cart.example, which can't be had here: it serves the
// calls of shared/api.md on 127.0.0.1 from memory. The server's own video checks can't run here, so
// they come in on standard input ("check ID STATE [error]", "alert TEXT") through Check and Alert.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public class CartServer
{
    class Refused : Exception { public readonly int Status; public Refused(int status, string detail) : base(detail) { Status = status; } }
    class Video { public string Owner; public long Added; public object LastOn; public Dictionary<string, object> Row; }
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, string[]> accounts = new Dictionary<string, string[]>();
    readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
    readonly List<Video> videos = new List<Video>();
    readonly List<Dictionary<string, object>> results = new List<Dictionary<string, object>>(), alerts = new List<Dictionary<string, object>>();
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    bool Admin(string user) => accounts[user].Length > 2 && accounts[user][2] == "admin";

    /// <summary>Accounts are "name:password" or "name:password:admin".</summary>
    public CartServer(int port, IEnumerable<string> users)
    {
        foreach (var u in users) { var p = u.Split(':'); accounts[p[0]] = p; }
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
        new Thread(() => { while (true) Handle(listener.GetContext()); }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Records one server check as the server would: an off after an on is a pending drop, a dropped
    /// result carries the drop interval, and an on right after a drop carries the relink time.
    /// </summary>
    public void Check(long id, string state, string error)
    {
        lock (this)
        {
            var v = videos.Single(x => Convert.ToInt64(x.Row["id"]) == id); var row = v.Row; long now = Now; object ev = null;
            if (state == "dropped") ev = json.Serialize(new { type = "dropped", last_on = v.LastOn, first_off = row["pending_off"] ?? now, confirmed_at = now });
            else if (state == "on" && Equals(row["current_state"], "dropped")) ev = json.Serialize(new { type = "relinked", observed_at = now });
            if (state == "off" && Equals(row["current_state"], "on")) row["pending_off"] = now;
            if (state == "on" || state == "dropped") row["pending_off"] = null;
            if (state == "on") v.LastOn = now;
            row["current_state"] = state; row["last_check"] = now; row["error"] = error; row["next_check"] = Convert.ToInt32(row["active"]) == 1 ? now + 360 : (object)null;
            results.Add(new Dictionary<string, object> { { "id", results.Count + 1 }, { "video_id", id }, { "state", state }, { "checked", now }, { "error", error }, { "event", ev } });
        }
    }
    public void Alert(string text) { lock (this) alerts.Add(new Dictionary<string, object> { { "id", alerts.Count + 1 }, { "detail", text }, { "created", Now } }); }

    void Handle(HttpListenerContext c)
    {
        string text; int status = 200;
        try { lock (this) text = json.Serialize(Route(c.Request)); }
        catch (Exception e) { status = e is Refused ? ((Refused)e).Status : 400; text = json.Serialize(new { detail = e.Message }); }
        var bytes = Encoding.UTF8.GetBytes(text);
        c.Response.StatusCode = status; c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close();
    }
    object Route(HttpListenerRequest q)
    {
        string path = q.Url.AbsolutePath, method = q.HttpMethod, user;
        var body = q.HasEntityBody ? json.Deserialize<Dictionary<string, object>>(new StreamReader(q.InputStream, Encoding.UTF8).ReadToEnd()) : null;
        if (method == "POST" && path == "/api/login")
        {
            string[] a; var name = Convert.ToString(body["username"]);
            if (!accounts.TryGetValue(name, out a) || a[1] != Convert.ToString(body["password"])) throw new Refused(401, "用户名或密码错误");
            var token = Guid.NewGuid().ToString("N"); tokens[token] = name; return new { token, user = new { username = name } };
        }
        var auth = (q.Headers["Authorization"] ?? "").Replace("Bearer ", "");
        if (!tokens.TryGetValue(auth, out user)) throw new Refused(401, "登录已失效，请重新登录");
        long after = Convert.ToInt64(q.QueryString["after"] ?? "0");
        var mine = videos.Where(v => v.Owner == user);
        if (method == "GET" && path == "/api/me") return new { username = user, admin = Admin(user) ? 1 : 0 };
        if (method == "POST" && path == "/api/logout") { tokens.Remove(auth); return new { ok = true }; }
        if (method == "GET" && path == "/api/videos") return mine.Select(v => v.Row);
        if (method == "GET" && path == "/api/results") return results.Where(r => Convert.ToInt64(r["id"]) > after && mine.Any(v => Equals(v.Row["id"], r["video_id"])));
        if (method == "GET" && path == "/api/alerts") { if (!Admin(user)) throw new Refused(403, "仅管理员可查看登录提醒"); return alerts.Where(a => Convert.ToInt64(a["id"]) > after); }
        if (method == "POST" && path == "/api/videos")
        {
            var url = Convert.ToString(body["url"]);
            if (!url.StartsWith("http://") && !url.StartsWith("https://")) throw new Refused(400, "链接必须以 http:// 或 https:// 开头：" + url);
            long now = Now; var v = new Video { Owner = user, Added = now, Row = new Dictionary<string, object> { { "id", (long)videos.Count + 1 }, { "url", url }, { "current_state", null }, { "pending_off", null }, { "last_check", null }, { "next_check", now + 360 }, { "active", 1 }, { "error", null } } };
            videos.Add(v); return v.Row;
        }
        if (method == "PATCH" && path.StartsWith("/api/videos/"))
        {
            var v = mine.FirstOrDefault(x => x.Row["id"].ToString() == path.Substring(12)); if (v == null) throw new Refused(404, "没有这个视频");
            bool active = Convert.ToBoolean(body["active"]);
            v.Row["active"] = active ? 1 : 0; v.Row["next_check"] = active ? Convert.ToInt64(v.Row["last_check"] ?? v.Added) + 360 : (object)null; return v.Row;
        }
        throw new Refused(404, "没有这个接口");
    }

    static void Main(string[] args)
    {
        var server = new CartServer(int.Parse(args[0]), args.Skip(1)); string line;
        Console.WriteLine("服务器替身已启动：http://127.0.0.1:" + args[0]);
        while ((line = Console.ReadLine()) != null)
        {
            var p = line.Split(new[] { ' ' }, 4);
            try { if (p[0] == "check") server.Check(long.Parse(p[1]), p[2], p.Length > 3 ? p[3] : null); else if (p[0] == "alert" && p.Length > 1) server.Alert(line.Substring(6)); else throw new FormatException("应为 check ID STATE [说明] 或 alert 文本"); }
            catch (Exception e) { Console.Error.WriteLine("已跳过 “" + line + "”：" + e.Message); }
        }
        Thread.Sleep(Timeout.Infinite); // serves on when standard input ends, as when started in the background
    }
}
