using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Beldetro.Client;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using static Beldetro.Tests.Sandbox;

// The job tests change process-wide settings (LocalApplicationData, the browser's arguments), so no
// other test may run beside them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Beldetro.Tests;

using Map = Dictionary<string, object>;

/// <summary>Runs a class's tests in the order they are written.</summary>
public sealed class WrittenOrder : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
        cases.OrderBy(c => ((IReflectionMethodInfo)c.TestMethod.Method).MethodInfo.MetadataToken);
}

[CollectionDefinition("desk")] public sealed class DeskCollection : ICollectionFixture<Desk> { }

/// <summary>
/// The program as a user runs it: the stand-in servers (on free ports, with a copy of the data file)
/// and the real LiveWindow on its own UI thread with the stand-in browser, LocalApplicationData in a
/// folder of its own. Also starts an installed copy of the client as a process (for the updater).
/// Dispose closes the window and ends every process started here.
/// </summary>
public sealed class Desk : IDisposable
{
    internal const string Room = "7380012345678901234";
    internal readonly string Root = NewFolder();
    internal string Repo, DataFile, RecordDir, Origin, Data;
    internal int PlatformPort;
    internal LiveWindow W;
    Thread thread;
    string[] saved;
    int port;
    Process server;
    readonly List<string> said = new List<string>();

    public Desk()
    {
        try { Setup(); } catch { Dispose(); throw; }
    }

    void Setup()
    {
        Repo = RepoRoot();
        DataFile = Path.Combine(Root, "data.json"); Copy(Path.Combine(Repo, "stubs", "server", "data.json"), DataFile);
        RecordDir = Path.Combine(Root, "records"); Data = Path.Combine(Root, "home");
        port = FreePort(); PlatformPort = FreePort(); Origin = "http://127.0.0.1:" + port;
        StartServer();
        saved = new[] { "XDG_DATA_HOME", "HOME", "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS" }.Select(Environment.GetEnvironmentVariable).ToArray();
        // Mono reads HOME once at start (the client's downloads folder stays under the real one);
        // the browsers it starts from here on get this one.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data); Environment.SetEnvironmentVariable("HOME", Data);
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", $"--host-resolver-rules=\"MAP buyin.jinritemai.com 127.0.0.1:{PlatformPort}, MAP compass.jinritemai.com 127.0.0.1:{PlatformPort}\" --ignore-certificate-errors");
        // An installed copy: the launcher's folder layout under a LocalApplicationData of its own.
        string inst = Path.Combine(Root, "inst"), dir = Path.Combine(inst, "Programs", "BeldetroWorkspace", Policy.Version);
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.GetFiles(Path.Combine(Repo, "Beldetro.Client", "bin", "Release", "net48"))) Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        Start(Path.Combine(dir, "云木工作台.exe"), inst);
        thread = new Thread(() => { PostHere(); W = new LiveWindow(Origin); Application.Run(W); });
        thread.SetApartmentState(ApartmentState.STA); thread.IsBackground = true; thread.Start();
        Until(() => W != null && W.IsHandleCreated, 30, "window");
        Ui(() => { foreach (var label in new[] { F<ToolStripStatusLabel>(W, "status"), F<ToolStripStatusLabel>(W.Business, "status") }) label.TextChanged += (s, e) => { lock (said) said.Add(((ToolStripItem)s).Text); }; });
        try { Until(() => Ui(() => W.Business.Ready) && Source().EndsWith("/departments.html") && Ready(), 60, "the workbench"); }
        catch (XunitException e) { throw new XunitException(e.Message + ": " + Status() + " " + Source()); }
    }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext posts every continuation through one static control,
    /// made on the first thread that used it (maybe another test's, long gone): it is made again here,
    /// so the window's awaits resume on this thread.
    /// </summary>
    static void PostHere()
    {
        var context = typeof(WindowsFormsSynchronizationContext);
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(context.TypeHandle);
        var control = new Control(); control.CreateControl();
        context.GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, control);
    }
    /// <summary>Mono's File.Copy can spin forever here (seen in runs), so files are copied by hand.</summary>
    internal static void Copy(string from, string to) => File.WriteAllBytes(to, File.ReadAllBytes(from));
    /// <summary>The repository: the first folder above the test assembly that holds stubs/server.</summary>
    internal static string RepoRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "server"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }
    static int FreePort() { var l = new TcpListener(System.Net.IPAddress.Loopback, 0); l.Start(); int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    /// <summary>Starts the stand-in servers and waits until they answer.</summary>
    internal void StartServer()
    {
        var i = new ProcessStartInfo("dotnet", string.Join(" ", Path.Combine(Repo, "stubs", "server", "bin", "Release", "net10.0", "Server.dll"), "--data", DataFile, "--records", RecordDir, "--business-port", port, "--platform-port", PlatformPort)) { UseShellExecute = false, RedirectStandardOutput = true };
        server = Process.Start(i);
        server.BeginOutputReadLine();
        using (var http = new System.Net.Http.HttpClient())
            Until(() => { try { return http.GetAsync(Origin + "/api/auth/status").Result.IsSuccessStatusCode; } catch { return false; } }, 30, "server");
    }

    /// <summary>A managed program run by mono with LocalApplicationData and HOME in the given folder.</summary>
    internal static Process Start(string exe, string home, string args = "")
    {
        var i = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        i.EnvironmentVariables["XDG_DATA_HOME"] = i.EnvironmentVariables["HOME"] = home;
        var p = Process.Start(i); p.BeginOutputReadLine(); p.BeginErrorReadLine();
        return p;
    }

    /// <summary>Processes (other than this one) whose command line passes the test.</summary>
    internal static int[] Pids(Func<string, bool> match) => Directory.GetDirectories("/proc")
        .Select(d => int.TryParse(Path.GetFileName(d), out int pid) && pid != Process.GetCurrentProcess().Id ? pid : 0)
        .Where(pid => { try { return pid > 0 && match(File.ReadAllText("/proc/" + pid + "/cmdline")); } catch { return false; } }).ToArray();
    internal static void Kill(int pid) { try { using (var p = Process.GetProcessById(pid)) p.Kill(); } catch { } }
    /// <summary>Ends every process whose command line names this folder (chromium, the servers, clients).</summary>
    internal static void KillUnder(string folder)
    {
        for (int round = 0; round < 20; round++)
        {
            var found = Pids(c => c.Contains(folder));
            if (found.Length == 0) return;
            foreach (int pid in found) Kill(pid);
            Thread.Sleep(250);
        }
    }

    public void Dispose()
    {
        try
        {
            // Dialogs a failed test left open are closed first, each ending its own message loop.
            for (int i = 0; i < 20 && thread != null && thread.IsAlive; i++)
            {
                var on = W.IsHandleCreated ? W : Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated);
                if (on == null) break;
                try { on.BeginInvoke((Action)(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).Reverse().ToArray()) f.Close(); if (W.IsDisposed) Application.ExitThread(); else { Set(W, "closeApproved", true); W.Close(); } })); } catch (InvalidOperationException) { }
                thread.Join(1000);
            }
            // The stand-in browser's own exit step: closes this program's pages and browsers.
            typeof(Microsoft.Web.WebView2.Core.CoreWebView2).Assembly.GetType("Microsoft.Web.WebView2.Core.BrowserProcess").GetMethod("ShutdownAll", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }
        finally
        {
            KillUnder(Root);
            if (saved != null)
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved[0]); Environment.SetEnvironmentVariable("HOME", saved[1]);
                Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", saved[2]);
            }
            LiveWindow.UpdateToken = null;
        }
    }

    // ---------- the UI thread ----------
    internal T Ui<T>(Func<T> f) => (T)W.Invoke(f);
    internal void Ui(Action a) => W.Invoke(a);
    /// <summary>Queues an action (a click that may open a modal dialog) without waiting for it.</summary>
    internal void Later(Action a) => W.BeginInvoke(a);

    internal static void Until(Func<bool> ok, int seconds, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try { if (ok()) return; } catch (Exception) when (DateTime.UtcNow < end) { }
            if (DateTime.UtcNow > end) throw new XunitException("timed out after " + seconds + " s waiting for " + what);
            Thread.Sleep(200);
        }
    }

    // ---------- private members (walking base types) ----------
    static MemberInfo Member(Type t, string name)
    {
        for (; t != null; t = t.BaseType)
        {
            var m = (MemberInfo)t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                ?? t.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (m != null) return m;
        }
        throw new MissingMemberException(name);
    }
    internal static T F<T>(object o, string name) { var m = Member(o.GetType(), name); return (T)(m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o)); }
    internal static object Call(object o, string name, params object[] args)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            var m = t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
            if (m != null) return m.Invoke(o, args);
        }
        throw new MissingMethodException(name);
    }

    // ---------- what the user sees ----------
    internal string Status() => Ui(() => F<ToolStripStatusLabel>(W, "status").Text);
    /// <summary>Status texts are written by many steps; each one shown is kept, Said looks for one shown since a Mark.</summary>
    internal int Mark() { lock (said) return said.Count; }
    internal bool Said(int mark, string text) { lock (said) return said.Skip(mark).Contains(text); }
    internal string UploadStatus() => Ui(() => F<ToolStripStatusLabel>(W, "uploadStatus").Text);
    internal static IEnumerable<ToolStripItem> Items(Control form) => form.Controls.OfType<ToolStrip>().Where(s => !(s is StatusStrip)).SelectMany(s => s.Items.Cast<ToolStripItem>())
        .SelectMany(i => new[] { i }.Concat(i is ToolStripDropDownItem d ? d.DropDownItems.Cast<ToolStripItem>() : new ToolStripItem[0]));
    internal ToolStripItem Item(string text, Control form = null) => Ui(() => Items(form ?? W).First(i => i.Text == text));
    /// <summary>Clicks a toolbar or 更多 menu item (of the main window unless another is given).</summary>
    internal void Press(string text, Control form = null) { var i = Item(text, form); Later(() => i.PerformClick()); }
    internal Form Dialog(Func<Form, bool> match, int seconds = 20)
    {
        Form found = null;
        Until(() => (found = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f)))) != null, seconds, "a dialog");
        return found;
    }
    /// <summary>A message box (Mono's is a Form) whose text contains the words.</summary>
    internal Form Message(string words, int seconds = 20) => Dialog(f => f.GetType().Name == "MessageBoxForm" && F<string>(f, "msgbox_text").Contains(words), seconds);
    internal void Push(Control root, string text) { var b = Ui(() => All(root).OfType<Button>().First(x => x.Text == text)); Later(() => b.PerformClick()); }
    internal static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    // ---------- pages ----------
    internal WebView2 Page => W.Business.Browser;
    internal string Source(WebView2 v = null) => Ui(() => (v ?? Page).CoreWebView2?.Source ?? "");
    internal string Js(WebView2 v, string script) { var t = Ui(() => v.ExecuteScriptAsync(script)); Assert.True(t.Wait(20000), "script timed out"); return t.Result; }
    internal object Eval(WebView2 v, string script) => Json.DeserializeObject(Js(v, script));
    internal bool Ready(WebView2 v = null) => (string)Eval(v ?? Page, "document.readyState") == "complete";
    internal bool Has(WebView2 v, string selector) => Equals(Eval(v, "!!document.querySelector(" + Json.Serialize(selector) + ")"), true);
    internal string Text(WebView2 v, string selector) => (string)Eval(v, "(document.querySelector(" + Json.Serialize(selector) + ")||{}).innerText||''");
    internal void GoTo(string path)
    {
        Ui(() => Page.CoreWebView2.Navigate(Origin + path));
        Until(() => Source() == Origin + path && Ready(), 30, path);
    }
    /// <summary>A mouse click in the middle of the element, forwarded by the view as a user's click.</summary>
    internal void Click(WebView2 v, string selector)
    {
        var at = (object[])Eval(v, "(()=>{const e=document.querySelector(" + Json.Serialize(selector) + ");e.scrollIntoView({block:'center'});const r=e.getBoundingClientRect();return [r.left+r.width/2,r.top+r.height/2];})()");
        Later(() =>
        {
            var e = new MouseEventArgs(MouseButtons.Left, 1, (int)(Convert.ToDouble(at[0]) * v.ZoomFactor), (int)(Convert.ToDouble(at[1]) * v.ZoomFactor), 0);
            Call(v, "OnMouseDown", e); Call(v, "OnMouseUp", e);
        });
    }
    /// <summary>Types text into the focused element through the view's key handling.</summary>
    internal void Type(WebView2 v, string text) => Ui(() => { foreach (char c in text) Call(v, "OnKeyPress", new KeyPressEventArgs(c)); });
    internal void Key(WebView2 v, Keys keys) => Ui(() => Call(v, "OnKeyDown", new KeyEventArgs(keys)));

    // ---------- the stand-in servers' files ----------
    internal List<Map> Records(string route)
    {
        string path = Path.Combine(RecordDir, route + ".jsonl");
        if (!File.Exists(path)) return new List<Map>();
        string[] lines; using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) lines = new StreamReader(s).ReadToEnd().Split('\n');
        return lines.Where(l => l.Trim().Length > 0).Select(Parse).ToList();
    }
    internal static object V(Map m, string key) => m != null && m.TryGetValue(key, out var v) ? v : null;
    internal static Map Body(Map record) => (Map)record["body"];
    internal void EditData(Action<Map> change)
    {
        var data = Parse(File.ReadAllText(DataFile)); change(data);
        File.WriteAllText(DataFile + ".tmp", Json.Serialize(data)); File.Replace(DataFile + ".tmp", DataFile, null);
    }
    internal static Map LiveRoom(Map data) => (Map)data["live_room"];

    // ---------- states several jobs start from ----------
    internal string Account() => Ui(() => F<string>(W, "accessUser"));
    /// <summary>Signs in on the business page's own form, signing out first through its button.</summary>
    internal void SignIn(string name, string password, string id)
    {
        if (Account() == id) return;
        // The production page sends no one elsewhere, unlike the home page (landing pages).
        GoTo("/production.html");
        Until(() => Has(Page, "#body"), 20, "the production page");
        if (Has(Page, "#logout")) Click(Page, "#logout"); else GoTo("/departments.html");
        Until(() => Has(Page, "#loginForm") && Account() == "", 30, "signed out");
        Js(Page, "(()=>{const f=document.querySelector('#loginForm');f.username.value=" + Json.Serialize(name) + ";f.password.value=" + Json.Serialize(password) + ";f.requestSubmit();})()");
        Until(() => Account() == id, 30, "signed in as " + name);
    }
    internal void Linqing() => SignIn("linqing", "live123", "7");
    internal void Boss() => SignIn("boss", "boss123", "9");
    /// <summary>A popup of the workbench: the home page's target=_blank link, clicked by a signed-in user.</summary>
    internal ClientWindow Popup()
    {
        ClientWindow Child() => Ui(() => F<List<ClientWindow>>(W.Business, "children").FirstOrDefault(c => !c.IsDisposed));
        if (Child() != null) return Child();
        Boss(); GoTo("/departments.html");
        Until(() => Has(Page, "a[target=_blank]"), 20, "the popup link");
        Click(Page, "a[target=_blank]");
        Until(() => Child() is ClientWindow c && Ui(() => c.Ready) && Ready(c.Browser) && Text(c.Browser, "#body").Length > 0, 30, "the popup");
        return Child();
    }
    internal bool Bound => Ui(() => W.Collector.Bound);
    /// <summary>Pairs through the 连接采集 dialog (once per fixture) and has capture on.</summary>
    internal void Paired()
    {
        Linqing();
        if (!Bound)
        {
            if (!Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "连接本机采集"))) Press("连接采集");
            Pair("YM-7K3Q-2025"); Until(() => Bound, 20, "paired");
        }
        if (!Ui(() => W.CaptureEnabled)) Press("开启自动采集");
        Until(() => Ui(() => W.CaptureEnabled), 20, "capture on");
    }
    /// <summary>Fills the open pairing dialog and presses its button; returns the dialog.</summary>
    internal Form Pair(string code)
    {
        var dialog = Dialog(f => f.Text == "连接本机采集");
        Ui(() => All(dialog).OfType<TextBox>().First().Text = code);
        Push(dialog, "连接并开启自动采集");
        return dialog;
    }
    internal WebView2[] Tabs() => Ui(() => W.Platforms.TabPages.Cast<TabPage>().Select(t => (WebView2)t.Tag).ToArray());
    internal WebView2 Current => Ui(() => W.Platforms.SelectedTab?.Tag as WebView2);
    internal Dictionary<WebView2, TabPage> Hidden => Ui(() => new Dictionary<WebView2, TabPage>(F<Dictionary<WebView2, TabPage>>(W, "backgroundTabs")));
    internal static string PathOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.AbsolutePath : "";
    /// <summary>
    /// Signed in, paired, logged in on the platform (through the login page 打开百应 shows), and the
    /// console open as a tab with the assistant.
    /// </summary>
    internal void Platform()
    {
        Paired();
        bool Login(WebView2 v) => PathOf(Source(v)).StartsWith("/mpa/account/login");
        bool Console() => Current is WebView2 c && PathOf(Source(c)) == "/dashboard/live/control" && Has(c, "#beldetro-live-assist");
        if (Console()) return;
        Press("打开百应");
        Until(() => Current != null && (Login(Current) || PathOf(Source(Current)) == "/dashboard/live/control") && Ready(Current), 60, "the platform page");
        // Every platform page showing its login form is logged in, as a user would.
        for (WebView2 v; (v = Tabs().FirstOrDefault(Login)) != null;)
        {
            Until(() => Ready(v) && Has(v, "form"), 20, "the login form");
            Js(v, "(()=>{const f=document.querySelector('form');f.account.value='13800138000';f.password.value='anchor123';f.submit();})()");
            Until(() => v.IsDisposed || !Login(v), 30, "the platform login");
        }
        Until(() => Hidden.Keys.Any(v => PathOf(Source(v)) == "/dashboard/live/control"), 60, "the console collector");
        if (!Console()) Press("打开百应");
        Until(Console, 60, "the console tab with the assistant");
    }
}
