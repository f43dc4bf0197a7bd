/*
 * Starts the client for a test by queuing its entry point on the shared UI thread, then polls
 * Application.OpenForms every 50 ms, for up to 30 seconds, until an undisposed MainForm has a
 * handle and is visible. Every later read or action runs on that form's thread through Invoke and
 * reaches private fields by name, while the test thread waits in Until for a condition to turn
 * true. Dispose exits through the tray menu unless the entry point has already returned, then
 * waits for it to end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs the client as its users start it, through Program.Main, and reaches the form's private
/// members by reflection, on its thread through Invoke. Every run shares one STA thread, since
/// Mono's WindowsFormsSynchronizationContext posts awaits to the first UI thread it met.
/// </summary>
class Client : IDisposable
{
    /// <summary>
    /// Actions run one after another, so one Client's run holds the thread until its entry point
    /// returns, and the next Client's run cannot start before that.
    /// </summary>
    static readonly BlockingCollection<Action> runs = new BlockingCollection<Action>();
    static Client()
    {
        var ui = new Thread(() => { foreach (var run in runs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA); ui.Start();
    }
    readonly ManualResetEventSlim ended = new ManualResetEventSlim();
    public Form Form;
    public Client()
    {
        // Setting ended in finally marks the end even when the entry point throws.
        runs.Add(() => { try { Assembly.Load("CartMonitor").EntryPoint.Invoke(null, null); } finally { ended.Set(); } });
        for (var end = DateTime.Now.AddSeconds(30); Form == null || !Form.IsHandleCreated; Thread.Sleep(50))
        {
            if (DateTime.Now > end) throw new TimeoutException("no window");
            Form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MainForm" && !f.IsDisposed);
        }
        Until(() => Form.Visible); // buttons take clicks only once shown
    }
    public T On<T>(Func<T> f) => (T)Form.Invoke(f);
    public void Do(Action a) => Form.Invoke(a);
    public T Field<T>(string name) => (T)Form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    public void Until(Func<bool> ok, int seconds = 20)
    {
        // On timeout the exception message is the info label's text, which is the client's last
        // status.
        for (var end = DateTime.Now.AddSeconds(seconds); !On(ok); Thread.Sleep(50)) if (DateTime.Now > end) throw new TimeoutException(On(() => Field<Label>("info").Text));
    }
    public string Text(string name) => On(() => Field<Control>(name).Text);
    public bool Shown(string name) => On(() => Field<Control>(name).Visible);
    public string[][] Rows(string grid) => On(() => Field<DataGridView>(grid).Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(x => Convert.ToString(x.Value)).ToArray()).ToArray());
    public Form Popup => On(() => Field<Form>("popup"));
    /// <summary>
    /// Searches depth first, the control itself included, for an exact match; it gives null when
    /// nothing matches, and Click then throws.
    /// </summary>
    static Control Find(Control c, string text) => c.Text == text ? c : c.Controls.Cast<Control>().Select(x => Find(x, text)).FirstOrDefault(x => x != null);
    public Button Button(string text) => On(() => (Button)Find(Form, text));
    public void Click(string text) => Do(() => ((Button)Find(Form, text)).PerformClick());
    public void Menu(string text) => Do(() => Field<NotifyIcon>("tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick());
    /// <summary>Every text the bottom bar shows from now on, since a poll soon overwrites it.</summary>
    public List<string> Watch()
    {
        var seen = new List<string>(); var info = Field<Label>("info");
        Do(() => info.TextChanged += (s, e) => seen.Add(info.Text)); return seen;
    }
    public void SignIn(string user, string password, bool ok = true)
    {
        Do(() => { Field<TextBox>("userBox").Text = user; Field<TextBox>("passBox").Text = password; });
        Click("登录"); if (ok) Until(() => Field<Panel>("workspace").Visible);
    }
    public void Save(string links) { Do(() => Field<TextBox>("links").Text = links); Click("保存到服务器"); }
    public bool Ended => ended.IsSet;
    /// <summary>
    /// A second Dispose skips the menu, and Wait gives up without an error after 20 seconds.
    /// </summary>
    public void Dispose() { if (!Ended) Menu("退出程序"); ended.Wait(20000); }
}
