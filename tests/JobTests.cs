using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Beldetro.Client;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static Beldetro.Tests.Desk;
using static Beldetro.Tests.Sandbox;

namespace Beldetro.Tests;

using Map = Dictionary<string, object>;

/// <summary>
/// One test per job of the workbench and the live window, each run as a user would: through
/// the real window, the stand-in browser and the stand-in servers of one shared Desk. They run in
/// the order written; each reaches the state it needs through Desk's idempotent steps.
/// </summary>
[Collection("desk"), TestCaseOrderer("Beldetro.Tests.WrittenOrder", "Beldetro.Tests")]
public class JobTests
{
    /// <summary>
    /// The collection fixture, built once for the "desk" collection and shared by every test in
    /// this class. Its window, servers and record files carry over from test to test.
    /// </summary>
    readonly Desk d;
    public JobTests(Desk desk) { d = desk; }
    /// <summary>
    /// Read through the fixture on each use. Members of the window must still be reached through
    /// d.Ui, because the window lives on Desk's own UI thread.
    /// </summary>
    LiveWindow W => d.W;
    /// <summary>
    /// The business view's own status label. d.Status reads the window's label instead.
    /// </summary>
    string BusinessStatus() => d.Ui(() => F<ToolStripStatusLabel>(W.Business, "status").Text);
    /// <summary>
    /// Desk points XDG_DATA_HOME and HOME at d.Data, so the client's workspace files are looked for
    /// under that folder.
    /// </summary>
    string Workspace(string file) => Path.Combine(d.Data, "Beldetro", "Workspace", file);
    /// <summary>
    /// Views a parsed JSON array as maps. An element that is not a Map makes the cast throw.
    /// </summary>
    static IEnumerable<Map> List(object o) => ((IEnumerable)o).Cast<Map>();

    /// <summary>
    /// First in written order, so no account is signed in yet and the home page is expected to
    /// carry the login title.
    /// </summary>
    [Fact]
    public void WorkbenchOpensAndTheTitleAndStatusFollowThePage()
    {
        d.GoTo("/departments.html");
        Until(() => d.Ui(() => W.Text) == "登录 · 云木工作台 · 电脑版", 20, "the login page's title");
        // Checked without waiting, because Desk's setup already waited for the business view to be
        // ready.
        Assert.Equal("已连接 · 原账号与权限 · 数据保存到服务器", BusinessStatus());
        d.GoTo("/production.html");
        Until(() => d.Ui(() => W.Text) == "生产工作台 · 电脑版", 20, "the production page's title");
    }

    [Fact]
    public void APopupSharesTheSignedInSession()
    {
        // Desk.Popup signs in as boss (id 9) when needed and opens the popup through the home
        // page's target=_blank link.
        var popup = d.Popup();
        Assert.EndsWith("/production-accounts.html", d.Source(popup.Browser));
        // The popup shows the boss's name, so it runs in the same signed-in session as the main
        // view.
        Assert.Contains("当前账号：王总", d.Text(popup.Browser, "#body"));
    }

    [Fact]
    public void BackHomeRefreshAndZoomWithTheUnsavedInputPrompt()
    {
        var popup = d.Popup(); var v = popup.Browser;
        d.Click(v, "#body a");
        // Waiting for 返回 to be enabled matters, because Press clicks whatever the item's state is
        // and a disabled back would do nothing.
        Until(() => d.Source(v).EndsWith("/production.html") && d.Ready(v) && d.Ui(() => d.Item("返回", popup).Enabled), 20, "the linked page");
        d.Press("返回", popup);
        Until(() => d.Source(v).EndsWith("/production-accounts.html") && d.Ready(v), 20, "back");
        d.Press("工作台", popup);
        Until(() => d.Source(v).EndsWith("/departments.html") && d.Ready(v) && d.Has(v, "#note"), 20, "home");
        d.Click(v, "#note"); d.Type(v, "交接");
        // Typing sets window.__beldetroClientEdited, and the client's refresh and close prompts
        // depend on that flag.
        Until(() => Equals(d.Eval(v, "window.__beldetroClientEdited"), true), 10, "the typed input");
        d.Press("刷新", popup);
        // Cancel must leave the page alone.
        d.Push(d.Message("本页输入过内容。请确认已经保存，再刷新。"), "Cancel");
        // Nothing signals that a reload did not happen, so the test waits a fixed second and then
        // checks that the typed text is still there.
        Thread.Sleep(1000);
        Assert.Equal("交接", d.Eval(v, "document.querySelector('#note').value"));
        d.Press("刷新", popup);
        d.Push(d.Message("再刷新"), "OK");
        // After OK the page reloads, and an empty #note proves it was reloaded.
        Until(() => d.Ready(v) && d.Has(v, "#note") && (string)d.Eval(v, "document.querySelector('#note').value") == "", 20, "the reloaded page");
        d.Press("放大   Ctrl + 加号", popup);
        // The zoom steps are 0.1 each, compared within 0.01 because they are doubles: the menu
        // takes 1.0 to 1.1, Ctrl+minus takes it back to 1.0, two Ctrl+plus reach 1.2, and Ctrl+0
        // restores exactly 1.
        Until(() => Math.Abs(d.Ui(() => v.ZoomFactor) - 1.1) < 0.01, 10, "zoom in from the menu");
        d.Key(v, Keys.Control | Keys.OemMinus);
        Until(() => Math.Abs(d.Ui(() => v.ZoomFactor) - 1.0) < 0.01, 10, "zoom out with Ctrl+minus");
        d.Key(v, Keys.Control | Keys.Oemplus); d.Key(v, Keys.Control | Keys.Oemplus);
        Until(() => Math.Abs(d.Ui(() => v.ZoomFactor) - 1.2) < 0.01, 10, "zoom in with Ctrl+plus");
        d.Key(v, Keys.Control | Keys.D0);
        Until(() => d.Ui(() => v.ZoomFactor) == 1, 10, "Ctrl+0");
        // The embedded tools are shown only for the check and hidden again, so later tests see the
        // toolbar as before.
        d.Ui(() => W.Business.ShowEmbeddedTools(true));
        Assert.True(d.Ui(() => F<ToolStrip>(W.Business, "tools").Visible));
        d.Ui(() => W.Business.ShowEmbeddedTools(false));
    }

    [Fact]
    public void TheAboutBoxNamesTheProductAndVersion()
    {
        var popup = d.Popup();
        d.Press("关于 / 更新说明", popup);
        // Message matches Mono's MessageBoxForm by its private text, so the product name and
        // version are checked in the box's body.
        var about = d.Message("博匠工作台 · Windows 电脑版 0.4.28");
        Assert.Equal("关于博匠工作台", d.Ui(() => about.Text));
        d.Push(about, "OK");
        Until(() => d.Ui(() => !about.Visible), 10, "the about box to close");
    }

    [Fact]
    public void ClosingAPageWithUnsavedInputAsksFirst()
    {
        var popup = d.Popup(); var v = popup.Browser;
        // An earlier test may have left the popup on another page, and #note exists only on the
        // home page.
        if (!d.Source(v).EndsWith("/departments.html")) { d.Press("工作台", popup); Until(() => d.Source(v).EndsWith("/departments.html") && d.Ready(v) && d.Has(v, "#note"), 20, "home"); }
        d.Click(v, "#note"); d.Type(v, "未保存");
        Until(() => Equals(d.Eval(v, "window.__beldetroClientEdited"), true), 10, "the typed input");
        // Queued with Later, because Close raises a modal prompt; a blocking d.Ui would wait on
        // that prompt and never return.
        d.Later(() => popup.Close());
        d.Push(d.Message("本页输入过内容。请确认已经保存，再关闭。"), "Cancel");
        Thread.Sleep(1000);
        // After Cancel the popup must still be alive. The fixed second gives a wrong close time to
        // happen first.
        Assert.False(d.Ui(() => popup.IsDisposed));
        d.Later(() => popup.Close());
        d.Push(d.Message("再关闭"), "OK");
        // Once disposed, the popup is skipped by Desk.Popup's lookup, and the next caller opens a
        // new one.
        Until(() => d.Ui(() => popup.IsDisposed), 10, "the popup to close");
    }

    [Fact]
    public void OnlyBusinessPagesOpenAndExternalLinksAskFirst()
    {
        d.Boss(); d.GoTo("/departments.html");
        Until(() => d.Has(d.Page, "a[href='https://example.com/']"), 20, "the home page");
        // The blocked-navigation counter and the status mark are taken first, so only this refusal
        // is counted.
        int blocked = d.Ui(() => W.Business.BlockedNavigations), mark = d.Mark();
        // A scripted navigation to another site is refused in the view: the counter rises by one
        // and the status says so.
        d.Js(d.Page, "location.href='https://example.com/'");
        Until(() => d.Ui(() => W.Business.BlockedNavigations) == blocked + 1 && d.Said(mark, "此链接不能在工作台中打开。"), 10, "the refused navigation");
        d.Click(d.Page, "a[href='https://example.com/']");
        // A user's click on the same external link is not refused outright. The client asks before
        // handing it to the system browser.
        var ask = d.Message("该链接将使用电脑浏览器打开：\nexample.com");
        d.Push(ask, "Cancel");
        Until(() => d.Ui(() => !ask.Visible), 10, "the question to close");
        // After Cancel the view must still be on the home page.
        Assert.Equal(d.Origin + "/departments.html", d.Source());
    }

    [Fact]
    public void ADownloadIsSavedWhereTheSaveDialogSays()
    {
        d.Boss(); d.GoTo("/departments.html");
        Until(() => d.Has(d.Page, "a[href='/export/todo.csv']"), 20, "the export link");
        int mark = d.Mark();
        d.Click(d.Page, "a[href='/export/todo.csv']");
        // Mono's save dialog is a DialogForm. Its file-name box and save button are reached by
        // reflection through its owner object.
        var dialog = d.Dialog(f => f.GetType().Name == "DialogForm");
        var owner = d.Ui(() => F<object>(dialog, "owner"));
        var name = d.Ui(() => F<ComboBox>(owner, "fileNameComboBox"));
        // The suggested name comes from the download and includes the signed-in user's name.
        Until(() => d.Ui(() => name.Text) == "待办导出-王总.csv", 10, "the suggested name");
        string chosen = Path.Combine(d.Root, "saved", "todo.csv"); Directory.CreateDirectory(Path.GetDirectoryName(chosen));
        // A full path typed into the name box saves to that path, here a folder inside the
        // fixture's Root.
        d.Ui(() => name.Text = chosen);
        d.Later(() => F<Button>(owner, "openSaveButton").PerformClick());
        // Checked for the CSV header line, so a file that was only created but not written does
        // not pass.
        Until(() => File.Exists(chosen) && File.ReadAllText(chosen).Contains("key,title,module,route"), 20, "the saved file");
        Until(() => d.Said(mark, "文件已保存 · todo.csv"), 10, "the saved status");
        d.Press("下载记录");
        var list = d.Dialog(f => f.Text == "下载");
        // Column 1 of the download list holds each download's state.
        Until(() => d.Ui(() => All(list).OfType<ListView>().Single().Items.Cast<ListViewItem>().Any(i => i.Text == "todo.csv" && i.SubItems[1].Text == "已完成")), 10, "the download in the list");
        d.Ui(() => list.Close());
    }

    [Fact]
    public void PrintingWritesAPdfToTheDownloadsFolder()
    {
        d.Boss(); d.GoTo("/departments.html");
        Until(() => d.Ui(() => W.Text) == "部门工作台 · 王总 · 电脑版", 20, "the home page");
        // Mono read HOME once at start, so printed PDFs land in the real user's Downloads folder
        // and not under d.Data.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "博匠");
        // Files already in that shared folder are left out, and only the one new PDF is checked.
        var before = Directory.GetFiles(folder, "*.pdf");
        d.Press("打印");
        string[] made = null;
        Until(() => (made = Directory.GetFiles(folder, "部门工作台 · 王总*.pdf").Except(before).ToArray()).Length == 1 && new FileInfo(made[0]).Length > 0, 30, "the PDF");
        // The first four bytes must be the PDF signature. The finally block deletes the file, so
        // the real folder is not left with it.
        try { Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(made[0]), 0, 4)); }
        finally { File.Delete(made[0]); }
    }

    [Fact]
    public void ANewBusinessReleaseShowsTheUpdateButtonUntilThePageReloads()
    {
        d.Boss(); d.GoTo("/departments.html");
        var button = W.Business.UpdateButton;
        Assert.False(d.Ui(() => button.Visible));
        // A random suffix makes the release differ from any version the page has seen, in every
        // run.
        d.EditData(data => data["release_version"] = "2026.12.19-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        int mark = d.Mark();
        // Going to another page makes the client see the changed release.
        d.GoTo("/production.html");
        Until(() => d.Ui(() => button.Visible) && d.Said(mark, "业务系统有更新，请保存后点击右上角刷新。"), 20, "the update button");
        // Pressing the update button reloads the page, and the button must then hide.
        d.Later(() => button.PerformClick());
        Until(() => !d.Ui(() => button.Visible) && d.Ready(), 20, "the button to go after the reload");
    }

    [Fact]
    public void AFailedLoadShowsTheFailurePanelAndRetryLoadsThePage()
    {
        // The server refuses the page (401) while the signed-in user is missing from its data file,
        // and serves it again once the user is back: 重新连接 must load it then.
        d.Boss();
        var panel = d.Ui(() => F<Panel>(W.Business, "failure"));
        Map boss = null;
        // Removes the user with id 9 from the data file and keeps the map, so that it can be put
        // back.
        d.EditData(data => { var users = (ArrayList)data["users"]; boss = List(users).First(u => Equals(u["id"], 9)); users.Remove(boss); });
        try
        {
            // Loaded straight in the view, so the refused request shows the view's failure panel.
            d.Ui(() => d.Page.CoreWebView2.Navigate(d.Origin + "/api/mobile/action-items"));
            Until(() => d.Ui(() => panel.Visible), 30, "the failure panel");
            Assert.Contains("暂时无法打开工作台", d.Ui(() => F<Label>(W.Business, "failureMessage").Text));
        }
        finally { d.EditData(data => ((ArrayList)data["users"]).Add(boss)); }
        // Putting the user back must not hide the panel by itself. Only 重新连接 may load the page
        // again.
        Thread.Sleep(2000);
        Assert.True(d.Ui(() => panel.Visible));
        d.Push(panel, "重新连接");
        // The retried API route returns JSON text, so the body holds "user_id":9.
        Until(() => !d.Ui(() => panel.Visible) && d.Ready() && d.Text(d.Page, "body").Contains("\"user_id\":9"), 30, "the page after retry");
    }

    [Fact]
    public void ASingleDepartmentUserLandsOnTheirPage()
    {
        // zhoujun (id 8) works in one department only, so after sign-in the client lands on that
        // department's page directly.
        d.SignIn("zhoujun", "prod123", "8");
        Until(() => d.Source() == d.Origin + "/production-accounts.html" && d.Ready() && d.Text(d.Page, "#body").Contains("请先修改生产密码"), 20, "the production accounts page");
    }

    [Fact]
    public void LiveAccessFollowsTheBusinessSignInAndThePageRequests()
    {
        // Returns an empty map while the status file is missing or half written, so Until keeps
        // polling.
        Map Access() { try { return Parse(File.ReadAllText(Workspace("desktop-access-status.json"))); } catch { return new Map(); } }
        // Live access is read from whether the 打开百应 toolbar item is visible.
        bool Live() => d.Ui(() => d.Item("打开百应").Visible);
        d.SignIn("kefu", "kefu123", "10");
        // V tolerates a missing phase key. The indexer on live_enabled can throw, and Until
        // swallows that until its deadline.
        Until(() => Equals(V(Access(), "phase"), "ready") && Equals(Access()["live_enabled"], false), 20, "kefu's access");
        Assert.False(Live());
        d.Linqing();
        Until(() => Equals(Access()["live_enabled"], true) && Live(), 20, "linqing's access");
        Until(() => d.Source() == d.Origin + "/modern.html" && d.Has(d.Page, "#openAttendance"), 20, "linqing's page");
        d.Click(d.Page, "#openAttendance");
        // The page's #openAttendance button asks the window to expand the attendance card.
        Until(() => d.Ui(() => W.Attendance.Expanded), 30, "the attendance card the page asked for");
        Until(() => d.Has(d.Page, "#logout"), 10, "the logout button");
        d.Click(d.Page, "#logout");
        // Signing out on the page must end live access and collapse the attendance card too.
        Until(() => Equals(Access()["phase"], "signed_out") && !Live() && !d.Ui(() => W.Attendance.Expanded), 20, "signed out");
    }

    [Fact]
    public void PairingWithACodeStoresTheDeviceAndStartsCapture()
    {
        d.Linqing();
        // Holds only because no earlier test in written order pairs the device.
        Assert.False(d.Bound);
        d.Press("连接采集");
        var dialog = d.Pair("YM-0000-0000");
        try
        {
            // The refused code keeps the dialog open and shows the server's error in a label.
            Until(() => d.Ui(() => All(dialog).OfType<Label>().Any(l => l.Text == "配对码无效或已停用，请向管理员确认后重试。")), 20, "the server's refusal");
            // Pair finds the same dialog again, because it is still open.
            d.Pair("YM-7K3Q-2025");
            Until(() => d.Ui(() => dialog.IsDisposed || !dialog.Visible), 20, "the dialog to close");
        }
        finally { d.Ui(() => { if (!dialog.IsDisposed) dialog.Close(); }); }
        Assert.True(File.Exists(Workspace("collector/device.bin")));
        Assert.Equal(31, Body(d.Records("pair").Last())["device_id"]);
        Until(() => d.Item("暂停自动采集") != null, 10, "capture on");
        // Pairing starts capture, but capture waits at the platform login.
        Until(() => d.UploadStatus().StartsWith("云木家居旗舰店 · 主播间") && d.UploadStatus().EndsWith("请登录百应后继续采集"), 30, "the collector waiting for the platform login");
    }

    [Fact]
    public void ConsoleTabsOpenSwitchCloseUpToEightAndStayOnThePlatform()
    {
        d.Platform();
        var console = d.Current;
        // The window's own navigation counter, separate from the business view's.
        int blocked = d.Ui(() => W.BlockedNavigations), mark = d.Mark();
        d.Js(console, "location.href='https://example.com/'");
        Until(() => d.Ui(() => W.BlockedNavigations) > blocked && d.Said(mark, "此入口暂不在测试范围：example.com/"), 10, "the refused navigation");
        // The console must stay on its page after the refusal.
        Assert.Equal("/dashboard/live/control", PathOf(d.Source(console)));
        int Views() => d.Ui(() => W.Views.Count);
        // New tabs are added only after earlier loads finish, so each one is counted once it has
        // settled.
        bool Settled() => d.Ui(() => F<HashSet<WebView2>>(W, "loadingPages").Count == 0);
        // Opens numbered pages until there are 8 views. For example, with 2 views open it opens
        // page-0 through page-5.
        for (int i = 0; Views() < 8; i++)
        {
            int n = Views();
            d.Js(console, "window.open('https://buyin.jinritemai.com/dashboard/page-" + i + "')");
            Until(() => Views() > n && Settled(), 30, "a new tab");
        }
        mark = d.Mark();
        // A ninth page is refused, and the status names the limit.
        d.Js(console, "window.open('https://buyin.jinritemai.com/dashboard/page-x')");
        Until(() => d.Said(mark, "已打开 8 个页面，请返回已有页面。"), 10, "the limit");
        Assert.Equal(8, Views());
        // Every tab but the console is closed through the toolbar. Later tests then find the
        // console as the current tab.
        foreach (var tab in d.Tabs().Where(v => v != console))
        {
            d.Ui(() => W.Platforms.SelectedTab = W.Platforms.TabPages.Cast<TabPage>().First(p => p.Tag == tab));
            Until(() => d.Current == tab, 10, "the selected tab");
            d.Press("关闭当前页");
            Until(() => !d.Tabs().Contains(tab), 10, "the tab to close");
        }
        Assert.Equal(new[] { console }, d.Tabs());
    }

    [Fact]
    public void CaptureFillsTheFiguresAndUploadsSamples()
    {
        d.Platform();
        Until(() => d.Ui(() => W.Sales.Text + " " + W.Orders.Text + " " + W.Viewers.Text) == "¥12,864.50 87 1,342", 30, "the live figures");
        Assert.StartsWith("直播中", d.Ui(() => W.CaptureStatus.Text));
        // An uploaded sample must come from the paired device 31, with state live and the room id.
        Until(() => d.Records("samples").Any(r => Equals(r["from"], "device 31") && List(Body(r)["samples"]).Any(s => Equals(s["state"], "live") && Equals(s["room_id"], Room))), 30, "an uploaded live sample");
    }

    [Fact]
    public void ScreenPagesOfTheRoomStayOpenInTheBackgroundAndAreTakenBack()
    {
        d.Platform();
        string target = "https://compass.jinritemai.com/screen/live/talent?live_room_id=" + Room;
        WebView2 screen = null;
        // Platform opens the room's screen page as a hidden background view. It is found by its
        // exact URL.
        Until(() => (screen = d.Hidden.Keys.FirstOrDefault(v => d.Source(v) == target)) != null, 60, "the hidden screen page");
        // The refunds reach the samples only through the screen page, here 25900 cents.
        Until(() => d.Records("samples").SelectMany(r => List(Body(r)["samples"])).Any(s => Equals(s["source_path"], "/screen/live/talent") && Equals(s["room_id"], Room) && Equals(V((Map)s["metrics"], "refund_cents"), 25900)), 40, "a screen sample with the room's refunds");
        int mark = d.Mark();
        // Moving the hidden page away must make the client navigate it back to the room's screen.
        d.Js(screen, "location.href='https://compass.jinritemai.com/elsewhere'");
        Until(() => d.Said(mark, "已返回本场直播大屏，正在补采成交等指标。"), 40, "the page taken back");
        Until(() => d.Source(screen) == target, 20, "the screen page again");
    }

    [Fact]
    public void CommentsAreCapturedUploadedAndAcknowledged()
    {
        d.Platform();
        // A random text, so that only this comment can match in the record file.
        string text = "评论 " + Guid.NewGuid().ToString("N").Substring(0, 8);
        // The id drops the first three characters of the text, which are the two-character word
        // and the space. For text "评论 1a2b3c4d" the id is "c-1a2b3c4d".
        d.EditData(data => ((ArrayList)LiveRoom(data)["comments"]).Add(new Map { ["id"] = "c-" + text.Substring(3), ["nickname"] = "测试", ["content"] = text, ["type"] = "question", ["time"] = "2026-12-18 10:40:00" }));
        Until(() => d.Records("comments").Any(r => List(Body(r)["events"]).Any(e => Equals(e["content"], text) && Equals(e["event_type"], "question"))), 40, "the uploaded comment");
        // Pending reaching zero shows that the server acknowledged the uploaded event.
        Until(() => d.Ui(() => W.Collector.Comments.Pending) == 0, 20, "the comment acknowledged");
    }

    [Fact]
    public void HeartbeatHealthFileAndTheStatusOnTheBusinessPage()
    {
        d.Platform();
        // Heartbeats and health.json are snapshotted first, so only new ones count.
        int beats = d.Records("heartbeat").Count;
        string health = File.ReadAllText(Workspace("collector/health.json"));
        d.GoTo("/modern.html");
        Until(() => d.Records("heartbeat").Skip(beats).Any(r => Equals(((Map)Body(r)["desktop"])["platform_state"], "live")), 40, "a heartbeat of the live room");
        Until(() => File.ReadAllText(Workspace("collector/health.json")) != health, 20, "health.json rewritten");
        Until(() => d.Text(d.Page, "#collector").Contains("云木家居旗舰店 · 主播间"), 20, "the collector status on the page");
    }

    [Fact]
    public void LiveStatusIsPublishedToTheBusinessServer()
    {
        d.Platform();
        int before = d.Records("status").Count;
        d.GoTo("/modern.html?published");
        // "user 7" is linqing, the account Platform signs in through Paired.
        Until(() => d.Records("status").Skip(before).Any(r => Equals(r["from"], "user 7") && Equals(Body(r)["state"], "live") && Equals(Body(r)["room_id"], Room)), 30, "a live status");
    }

    [Fact]
    public void TheAssistantExplainsTheProductsInTurn()
    {
        d.Platform();
        var console = d.Current;
        // The assistant acts only once it shows the live context.
        Until(() => d.Text(console, "#beldetro-live-assist .ctx").Contains("直播中"), 30, "the assistant's live context");
        int before = d.Records("explain").Count;
        // shorter sets the explain interval to 5 s, so two products are explained within the wait.
        d.Click(console, "#beldetro-live-assist [data-act=shorter]");
        Until(() => d.Text(console, "#beldetro-live-assist .every").Contains("5 秒"), 10, "a 5 s interval");
        d.Click(console, "#beldetro-live-assist [data-act=toggle]");
        Until(() => d.Records("explain").Count >= before + 2, 20, "two explained products");
        // Products are explained in turn, so the first two records name p01 and then p02.
        Assert.Equal(new object[] { "p01", "p02" }, d.Records("explain").Skip(before).Take(2).Select(r => Body(r)["product_id"]));
        d.Click(console, "#beldetro-live-assist [data-act=toggle]");
        Until(() => d.Text(console, "#beldetro-live-assist .msg") == "已手动停止讲解。", 10, "the assistant stopped");
    }

    [Fact]
    public void TheAttendanceCardOpensMovesRemembersAndCollapses()
    {
        d.Linqing();
        var card = W.Attendance;
        Until(() => d.Ui(() => card.EntryVisible), 20, "the 打卡 bubble");
        // A click on the bubble opens the compact card, which loads the live anchor of the modern
        // page.
        d.Later(() => ((Button)card.DragBubble).PerformClick());
        Until(() => d.Ui(() => card.Expanded) && d.Source(card.Client.Browser) == d.Origin + "/modern.html#live" && d.Has(card.Client.Browser, "html[data-beldetro-attendance]"), 30, "the compact attendance card");
        var before = d.Ui(() => card.PopupBounds);
        var title = card.DragTitle;
        d.Ui(() =>
        {
            // Pressed at (30,20) and released at (-90,60), a drag of -120 and +40 pixels.
            Call(title, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 30, 20, 0));
            Call(title, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, -90, 60, 0));
            Call(title, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, -90, 60, 0));
        });
        var after = d.Ui(() => card.PopupBounds);
        // The card must move by exactly that drag. From a card at X 500, Y 300 the expected
        // position is X 380, Y 340.
        Assert.Equal(new[] { before.X - 120, before.Y + 40 }, new[] { after.X, after.Y });
        var saved = Parse(File.ReadAllText(Workspace("attendance-position.json")));
        // The file keeps the card's right edge as x and its top as y.
        Assert.Equal(new object[] { after.Right, after.Y }, new[] { saved["x"], saved["y"] });
        // The 收起 button sits on the main window, not on the card's page.
        d.Push(W, "收起");
        Until(() => d.Ui(() => card.Collapsed && card.EntryVisible), 10, "the card collapsed to the bubble");
    }

    [Fact]
    public void ToDoRemindersPopUpOpenTheItemPauseResumeAndTest()
    {
        d.Linqing();
        string Notice() => d.Ui(() => F<ToolStripStatusLabel>(W, "noticeStatus").Text);
        // Builds an action item for user 7. The random key makes each one new to the reminder
        // check.
        Map Item(string title, string route) => new Map { ["user_id"] = 7, ["key"] = "k" + Guid.NewGuid().ToString("N"), ["version"] = "1", ["title"] = title, ["detail"] = "", ["module"] = "直播", ["route"] = route };
        // Matches a visible ReminderPopup holding a control whose text is the title.
        Form Shown(string title, int seconds = 30) => d.Dialog(f => f is ReminderPopup && All(f).Any(c => c.Text == title), seconds);
        d.EditData(data => ((ArrayList)data["action_items"]).Add(Item("新待办 · 核对样品", "/modern.html?notice=914&notice_user=7")));
        d.Push(Shown("新待办 · 核对样品"), "去处理");
        Until(() => d.Source() == d.Origin + "/modern.html?notice=914&notice_user=7", 20, "the item's page");
        var toggle = d.Item("待办提醒开关");
        // The edit and the pause run in one Invoke, so nothing queued on the UI thread runs
        // between them.
        d.Ui(() =>
        {
            d.EditData(data => ((ArrayList)data["action_items"]).Add(Item("暂停时的新待办", "/modern.html#live")));
            toggle.PerformClick();
        });
        Until(() => Notice() == "待办提醒已暂停", 20, "paused");
        // While paused, the item added just before the pause must not pop up.
        Assert.DoesNotContain(d.Ui(() => Application.OpenForms.Cast<Form>().ToArray()), f => f is ReminderPopup && f.Visible && All(f).Any(c => c.Text == "暂停时的新待办"));
        d.Press("待办提醒开关");
        // Resuming must show the item that was held back.
        Shown("暂停时的新待办");
        Assert.Equal("待办提醒已开启 · 后台持续检查", Notice());
        d.Press("测试提醒");
        Shown("电脑版提醒测试", 10);
    }

    [Fact]
    public void RefundsAndAdCostsOfEndedRoomsAreBackfilled()
    {
        d.Platform();
        // Schedules the refresh for now, so the next maintenance pass runs it without waiting.
        d.Ui(() => W.Collector.Finance.Schedule(DateTime.UtcNow));
        // Queued with Later, so this thread does not wait for the maintenance pass to return.
        d.Later(() => Call(W, "MaintainCollector"));
        var ended = List(Parse(File.ReadAllText(d.DataFile))["ended_rooms"]).ToList();
        // An ended room counts as done once a refresh record has an empty error and all three
        // metrics equal to the data file's values.
        bool Done(Map room) => d.Records("financial-refresh").Select(Body).Any(b => Equals(b["room_id"], room["room_id"]) && Equals(b["error"], "")
            && new[] { "refund_cents", "ad_cost_cents", "cumulative_sales_cents" }.All(k => Equals(V((Map)b["metrics"], k), ((Map)room["metrics"])[k])));
        Until(() => ended.All(Done), 60, "a refresh for every ended room");
    }

    [Fact]
    public void TheEndOfTheLiveRoomIsDetectedAndReminded()
    {
        d.Platform();
        int mark = d.Mark();
        // Setting the room to idle in the data file makes the platform report the live room as
        // ended.
        d.EditData(data => LiveRoom(data)["state"] = "idle");
        Until(() => d.Said(mark, "检测到直播结束，请核对本班下播打卡。"), 90, "the end reminder");
    }

    [Fact]
    public void AfterAPageOrTheBrowserCrashesThePagesComeBack()
    {
        d.Platform();
        var console = d.Current;
        // The console's browser target id and its profile's DevToolsActivePort file give the
        // DevTools address of that one page.
        string profile = Workspace("LiveWebView2"), target = d.Ui(() => F<string>(console.CoreWebView2, "TargetId"));
        int mark = d.Mark();
        using (var socket = new ClientWebSocket())
        {
            // The first line of DevToolsActivePort holds the port.
            Assert.True(socket.ConnectAsync(new Uri("ws://127.0.0.1:" + File.ReadAllLines(Path.Combine(profile, "DevToolsActivePort"))[0].Trim() + "/devtools/page/" + target), CancellationToken.None).Wait(10000));
            // Page.crash crashes only the page's renderer. The browser process keeps running.
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"id\":1,\"method\":\"Page.crash\"}")), WebSocketMessageType.Text, true, CancellationToken.None).Wait(10000);
            Until(() => d.Said(mark, "页面已恢复，采集将继续；讲解等操作请确认后手动开始。"), 40, "the crashed page reloaded");
        }
        Until(() => d.Ready(console) && d.Has(console, "#liveRoom") && PathOf(d.Source(console)) == "/dashboard/live/control", 20, "the console again");
        int pages = d.Ui(() => W.Views.Count);
        mark = d.Mark();
        // Chromium's child processes carry --type=, so this matches only the main browser process
        // of the live profile.
        foreach (int pid in Pids(c => c.Contains("--user-data-dir=" + profile) && !c.Contains("--type="))) Kill(pid);
        // After the browser is killed, the pages reopen in a new browser and at least as many
        // views return.
        Until(() => d.Said(mark, "直播页面已恢复；自动采集继续，讲解等操作请手动重新开始。") && d.Ui(() => W.Views.Count) >= pages, 60, "the pages reopened in a new browser");
    }

    [Fact]
    public void OnlyTheInstalledCopyChecksForUpdates()
    {
        // This window does not run from the installed layout, so it shows this item in place of
        // checking for updates.
        Assert.NotNull(d.Item("软件更新：请使用安装版"));
        // The installed copy's status file, under the LocalApplicationData Desk gave that process.
        string log = Path.Combine(d.Root, "inst", "Beldetro", "Workspace", "Updates", "status.json");
        Until(() => File.Exists(log) && ((string)Parse(File.ReadAllText(log))["state"]).StartsWith("check_retry_"), 90, "the installed copy's update check");
        // The installed copy was placed in the folder named Policy.Version, and it reports that
        // version.
        Assert.Equal(Policy.Version, Parse(File.ReadAllText(log))["version"]);
    }

    [Fact]
    public void DuringAHandoffTheNewWindowWaitsForTheTicket()
    {
        // The new windows get a workspace of their own, away from the main window's handoff files.
        string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), data = Path.Combine(d.Root, "handoff");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            // UpdateToken is set before the constructor, so each new window starts waiting for
            // that token's ticket.
            LiveWindow Handoff(string token) => d.Ui(() => { LiveWindow.UpdateToken = token; var w = new LiveWindow(d.Origin); w.Show(); return w; });
            void Commit(string token, string text) { string f = Path.Combine(data, "Beldetro", "Workspace", "Updates", "handoff-" + token + ".committed"); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, text); }
            string first = Guid.NewGuid().ToString("N"), second = Guid.NewGuid().ToString("N");
            var shown = Handoff(first);
            Until(() => d.Ui(() => F<ToolStripStatusLabel>(shown, "status").Text) == "按账号进入自己的工作台；业务提醒已开启。", 60, "the new window's start");
            // While it waits for the ticket, the window is disabled and fully transparent.
            Assert.Equal(new object[] { false, 0.0 }, d.Ui(() => new object[] { shown.Enabled, shown.Opacity }));
            Commit(first, "show");
            Until(() => d.Ui(() => shown.Enabled && shown.Opacity == 1 && shown.Visible), 10, "the window shown");
            // closeApproved is set so that Close goes through without the exit question.
            d.Ui(() => { Set(shown, "closeApproved", true); shown.Close(); });
            var closed = Handoff(second);
            // A "close" ticket makes the waiting window close itself.
            Commit(second, "close");
            Until(() => d.Ui(() => closed.IsDisposed), 60, "the window closed");
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved); LiveWindow.UpdateToken = null; }
    }

    [Fact]
    public void CloseHidesToTheTrayAndExitAsksBeforeClosing()
    {
        d.Paired();
        // Queued with Later. Close only hides the window to the tray, and it must stay alive.
        d.Later(() => W.Close());
        Until(() => d.Ui(() => !W.Visible && !W.IsDisposed), 10, "the window hidden");
        var open = d.Ui(() => F<NotifyIcon>(W, "trayIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "打开"));
        d.Later(() => open.PerformClick());
        Until(() => d.Ui(() => W.Visible), 10, "the window restored from the tray");
        // Last test in written order: after OK the fixture's window is disposed, and Desk.Dispose
        // checks for that.
        d.Press("退出");
        d.Push(d.Message("确定关闭"), "Cancel");
        // A fixed wait, then a check that Cancel left the window open.
        Thread.Sleep(1000);
        Assert.True(d.Ui(() => W.Visible));
        d.Press("退出");
        d.Push(d.Message("确定关闭"), "OK");
        Until(() => W.IsDisposed, 30, "the window closed");
    }
}

/// <summary>The launcher run as a process over a LocalApplicationData of its own, with a marker program as the client.</summary>
public class LauncherJobTests
{
    /// <summary>
    /// Compiled once per run. The program writes an empty "started" file beside its own exe, so the
    /// file shows which version folder was launched.
    /// </summary>
    static readonly Lazy<string> marker = new Lazy<string>(() =>
    {
        string exe = Path.Combine(NewFolder(), "marker.exe");
        var made = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters { OutputAssembly = exe, GenerateExecutable = true },
            "class M { static void Main() { System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, \"started\"), \"\"); } }");
        // A compile error fails the test here, not later as a launch that never starts.
        Assert.Empty(made.Errors);
        return exe;
    });
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own LocalApplicationData.
    /// </summary>
    readonly string home = NewFolder();
    /// <summary>
    /// Folder("") is the BeldetroWorkspace folder itself, where current.json lives.
    /// </summary>
    string Folder(string version) => Path.Combine(home, "Programs", "BeldetroWorkspace", version);
    void Install(string version) { Directory.CreateDirectory(Folder(version)); Copy(marker.Value, Path.Combine(Folder(version), "云木工作台.exe")); }
    bool Started(string version) => File.Exists(Path.Combine(Folder(version), "started"));
    System.Diagnostics.Process Launch(string version, string previous)
    {
        Directory.CreateDirectory(Folder(""));
        // current.json names the active version and the previous one for the launcher to read.
        File.WriteAllText(Path.Combine(Folder(""), "current.json"), Json.Serialize(new { version, previous }));
        return Desk.Start(Path.Combine(RepoRoot(), "Beldetro.Launcher", "bin", "Release", "net48", "Beldetro.Launcher.exe"), home);
    }

    [Fact]
    public void StartsTheActiveVersion()
    {
        // Both versions are installed, so the launcher must pick the active one.
        Install("0.4.28"); Install("0.4.27");
        using (var p = Launch("0.4.28", "0.4.27"))
        {
            Until(() => Started("0.4.28"), 30, "the active version");
            // The launcher exits once the client has started.
            Assert.True(p.WaitForExit(10000));
        }
        // The previous version must not also have been started.
        Assert.False(Started("0.4.27"));
    }

    [Fact]
    public void FallsBackToThePreviousVersion()
    {
        // Only the previous version is installed, so starting the active one fails and the
        // launcher falls back.
        Install("0.4.27");
        using (Launch("0.4.28", "0.4.27")) Until(() => Started("0.4.27"), 30, "the previous version");
    }

    [Fact]
    public void ShowsTheRepairNoticeWhenNoVersionCanStart()
    {
        // Nothing is installed and there is no previous version. The launcher keeps running while
        // it shows its repair notice, so it is killed by folder in finally.
        using (var p = Launch("0.4.28", ""))
            try { Thread.Sleep(4000); Assert.False(p.HasExited, "the launcher should stay up showing its notice"); }
            finally { KillUnder(home); }
    }
}
