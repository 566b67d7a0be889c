/*
 * Hosts the seller console in embedded browser views, tracks per-view capture state and drives
 * reading, commenting and uploading from Windows Forms timers. Most state lives in dictionaries
 * and sets keyed by the view object itself, so every entry belongs to one browser tab. The shown
 * methods run scripts in a view, forward queued collector data and switch on automatic capture.
 * Each one awaits on the UI thread, so plain bool flags rather than locks stop calls from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Beldetro.Client {
    sealed partial class LiveWindow : Form {
        /// <summary>
        /// Address of the live control page, kept as a constant so every view can be pointed at the
        /// same page.
        /// </summary>
        internal const string ConsoleUrl = "https://buyin.jinritemai.com/dashboard/live/control";
        internal const string LoginUrl = "https://buyin.jinritemai.com/mpa/account/login";
        /// <summary>
        /// Only a request path with no host, unlike the two full addresses above it.
        /// </summary>
        internal const string OrderSource = "/compass_api/author/live/live_detail/today_live_room";
        internal readonly ClientWindow Business;
        internal readonly AttendanceFlyout Attendance;
        Panel metricsPanel;
        internal readonly TabControl Platforms;
        /// <summary>
        /// Views are visited in list order whenever every tab is refreshed.
        /// </summary>
        internal readonly List<WebView2> Views = new List<WebView2>();
        internal readonly Label CaptureStatus;
        internal readonly Label Sales;
        internal readonly Label Orders;
        internal readonly Label Viewers;
        readonly ToolStripStatusLabel uploadStatus;
        readonly ToolStripStatusLabel noticeStatus;
        internal Dictionary<string, object> LastSample;
        internal bool Ready, CaptureEnabled;
        internal int BlockedNavigations;
        readonly string platformProfile, BusinessProfile;
        internal readonly CollectorSession Collector;
        /// <summary>
        /// This dictionary and the ones after it hold one entry per view, keyed by the view
        /// instance, so a newly created view starts with no entries.
        /// </summary>
        readonly Dictionary<WebView2, string> lastLiveRoom = new Dictionary<WebView2, string>();
        readonly Dictionary<WebView2, int> idleReads = new Dictionary<WebView2, int>();
        readonly Dictionary<WebView2, Dictionary<string, object>> officialRooms = new Dictionary<WebView2, Dictionary<string, object>>();
        readonly Dictionary<string, Dictionary<string, object>> recentSources = new Dictionary<string, Dictionary<string, object>>();
        readonly Dictionary<WebView2, string> requestedPages = new Dictionary<WebView2, string>();
        readonly Dictionary<WebView2, ScreenMetrics> screenMetrics = new Dictionary<WebView2, ScreenMetrics>();
        readonly Dictionary<string, Dictionary<string, object>> orderSources = new Dictionary<string, Dictionary<string, object>>();
        string lastOrderQueued;
        readonly Dictionary<WebView2, TabPage> backgroundTabs = new Dictionary<WebView2, TabPage>();
        readonly Panel collectorHost;
        bool openingCollector;
        readonly HashSet<string> closedScreens = new HashSet<string>();
        readonly HashSet<WebView2> closingPages = new HashSet<WebView2>();
        readonly NotifyIcon trayIcon;
        internal readonly DesktopReminders WorkReminders;
        readonly SplitContainer split;
        readonly Label captureHint, captureTime;
        readonly ToolStripStatusLabel status;
        readonly System.Windows.Forms.Timer captureTimer;
        readonly System.Windows.Forms.Timer uploadTimer;
        readonly BoundedScripts scripts;
        readonly ToolStripButton autoCapture;
        /// <summary>
        /// resumingCollector is true while an upload is running and makes UploadPending return at
        /// once instead of starting a second upload.
        /// </summary>
        bool resumingCollector, uploadedTick;
        string resumedIdentity;
        readonly System.Windows.Forms.Timer accessTimer;
        readonly DesktopUpdater Updater;
        string accessUser;
        int accessRevision;
        bool accessPending;
        string accessScript, lastAccessProof;
        internal static string UpdateToken;
        string accessDocument;
        readonly ToolStripDropDownButton more;
        readonly ToolStripMenuItem pause;
        readonly ToolStripMenuItem read;
        readonly List<ToolStripItem> liveItems;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        CoreWebView2Environment platformEnvironment;
        /// <summary>
        /// Becomes true only once the shared browser environment for the platform tabs exists.
        /// </summary>
        internal bool PlatformInitialized { get { return platformEnvironment != null; } }
        bool collecting, closePending, closeApproved, exitRequested;
        int epoch;
        string captureScript, assistScript;
        WebView2 requestedAssist;
        FormWindowState lastVisibleState = FormWindowState.Normal;
        readonly System.Windows.Forms.Timer commentTimer;
        readonly Dictionary<WebView2, string> commentRooms = new Dictionary<WebView2, string>();
        readonly Dictionary<WebView2, HashSet<string>> commentKnownRooms = new Dictionary<WebView2, HashSet<string>>();
        readonly Dictionary<WebView2, Dictionary<string, object>> mirrorConsoleSources = new Dictionary<WebView2, Dictionary<string, object>>();
        readonly Dictionary<WebView2, DateTime> mirrorStatusQueued = new Dictionary<WebView2, DateTime>();
        readonly Dictionary<WebView2, Dictionary<string, object>> consoleSamples = new Dictionary<WebView2, Dictionary<string, object>>();
        readonly Dictionary<WebView2, DateTime> officialRoomObserved = new Dictionary<WebView2, DateTime>();
        readonly HashSet<WebView2> emptyOfficialRooms = new HashSet<WebView2>();
        readonly Dictionary<WebView2, DateTime> emptyOfficialSince = new Dictionary<WebView2, DateTime>();
        WebView2 activeCommentView;
        internal bool LiveAllowed { get; private set; }
        readonly Dictionary<WebView2, string> consoleSeenLive = new Dictionary<WebView2, string>();
        readonly Dictionary<WebView2, Dictionary<string, object>> consoleEndEvidence = new Dictionary<WebView2, Dictionary<string, object>>();
        readonly Dictionary<WebView2, DateTime> idleStarted = new Dictionary<WebView2, DateTime>();
        readonly HashSet<string> endedRooms = new HashSet<string>();
        string sourceRoom, commentsScript, collectionHealth;
        DateTime sourceRoomAt, commentUnavailableSince;
        bool pollingComments, openingConsole;
        readonly Dictionary<WebView2, string> sourceTargets = new Dictionary<WebView2, string>();
        readonly HashSet<WebView2> loginRequired = new HashSet<WebView2>();
        readonly HashSet<string> shownLoginHosts = new HashSet<string>();
        readonly Dictionary<WebView2, DateTime> targetRestoreAt = new Dictionary<WebView2, DateTime>();
        readonly System.Windows.Forms.Timer maintenanceTimer;
        readonly Dictionary<WebView2, DateTime> refreshedPages = new Dictionary<WebView2, DateTime>();
        readonly HashSet<WebView2> loadingPages = new HashSet<WebView2>();
        bool maintenanceBusy, financialBusy;
        int maintenanceGeneration;
        WebView2 financialView;
        DateTime financialViewRefreshed;
        readonly HashSet<WebView2> recoveringPages = new HashSet<WebView2>();
        readonly Dictionary<string, List<DateTime>> pageRecoveries = new Dictionary<string, List<DateTime>>();
        bool recoveringBrowser;
        System.Threading.Tasks.TaskCompletionSource<bool> platformExited;
        string refreshStatus;
        /// <summary>
        /// Talks to the business server for the signed-in account, not for the paired device.
        /// </summary>
        readonly LiveOps liveOps;
        /// <summary>
        /// Builds the whole window; the business browser starts on Shown, in WorkspaceLoad. The
        /// business page fills the workspace, the live area holds the platform tabs under the
        /// metrics, and background collector pages live in collectorHost off-screen.
        /// </summary>
        internal LiveWindow(string origin) {
            Text = "博匠工作台 · 电脑版"; Font = new Font("Microsoft YaHei UI", 9F); BackColor = Color.FromArgb(245, 247, 251); AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.Manual; Bounds = WindowPresentation.InitialBounds(Screen.PrimaryScreen.WorkingArea); MinimumSize = WindowPresentation.MinimumBounds(Screen.PrimaryScreen.WorkingArea);
            string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
            if (File.Exists(icon)) Icon = new Icon(icon);
            // Beside the update cache; the attendance card reuses BusinessProfile through
            // ProfileFolder, so both business views share one browser environment.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beldetro", "Workspace");
            BusinessProfile = Path.Combine(root, "WebView2"); platformProfile = Path.Combine(root, "LiveWebView2");
            Collector = new CollectorSession(Path.Combine(root, "collector"), origin);
            sourceRoom = collectionHealth = ActiveCommentPath = refreshStatus = "";
            platformExited = new System.Threading.Tasks.TaskCompletionSource<bool>();
            scripts = new BoundedScripts();

            split = new SplitContainer { Dock = DockStyle.Fill, Panel1Collapsed = true };
            metricsPanel = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.White, Visible = false };
            CaptureStatus = new Label { Text = "等待读取当前页面…", Location = new Point(16, 12), Size = new Size(260, 22), Font = new Font(Font, FontStyle.Bold) };
            captureHint = new Label { Location = new Point(16, 42), Size = new Size(420, 22), ForeColor = Color.FromArgb(89, 107, 130) };
            captureTime = new Label { Location = new Point(840, 42), Size = new Size(300, 22), ForeColor = Color.FromArgb(89, 107, 130) };
            metricsPanel.Controls.AddRange(new Control[] { CaptureStatus, captureHint, captureTime });
            int left = 300; Label Metric(string caption) { metricsPanel.Controls.Add(new Label { Text = caption, Location = new Point(left, 14), AutoSize = true }); var value = new Label { Text = "—", Location = new Point(left + 64, 8), Size = new Size(150, 28), Font = new Font(Font.FontFamily, 13F, FontStyle.Bold) }; metricsPanel.Controls.Add(value); left += 230; return value; }
            Sales = Metric("成交金额"); Orders = Metric("成交订单"); Viewers = Metric("在线人数");
            Platforms = new TabControl { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(Platforms); split.Panel1.Controls.Add(metricsPanel);
            collectorHost = new Panel { Visible = true };

            Business = new ClientWindow(origin, BusinessProfile, isPopup: true);
            Business.TextChanged += delegate { Text = Business.Text; };
            Business.EmbedForLive(split.Panel2);
            liveOps = new LiveOps(Business);

            var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, RenderMode = ToolStripRenderMode.System, BackColor = Color.White, Padding = new Padding(14, 6, 14, 6), Font = Font };
            var product = new ToolStripLabel("B·  博匠") { Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold), Margin = new Padding(0, 0, 18, 0) };
            var workspace = new ToolStripButton("工作台"); var console = new ToolStripButton("打开百应"); var connect = new ToolStripButton("连接采集");
            autoCapture = new ToolStripButton("开启自动采集");
            more = new ToolStripDropDownButton("更多") { Alignment = ToolStripItemAlignment.Right };
            Business.UpdateButton.Alignment = ToolStripItemAlignment.Right;
            tools.Items.AddRange(new ToolStripItem[] { product, workspace, console, autoCapture, connect, more, Business.UpdateButton });
            pause = new ToolStripMenuItem("暂停采集"); read = new ToolStripMenuItem("立即读取当前页");
            var hideAssist = new ToolStripMenuItem("收起助手"); var closePage = new ToolStripMenuItem("关闭当前页");
            var updateItem = new ToolStripMenuItem("软件更新");
            more.DropDownItems.AddRange(new ToolStripItem[] { pause, read, hideAssist, closePage, new ToolStripSeparator() });
            more.DropDownItems.Add("打印", null, delegate { Business.PrintCurrent(); });
            more.DropDownItems.Add("下载记录", null, delegate { Business.ShowDownloads(); });
            more.DropDownItems.Add("待办提醒开关", null, async delegate { await WorkReminders.Toggle(); });
            more.DropDownItems.Add("测试提醒", null, delegate { WorkReminders.ShowTest(); });
            more.DropDownItems.Add(updateItem);
            more.DropDownItems.Add("退出", null, delegate { exitRequested = true; Close(); });
            liveItems = new List<ToolStripItem> { console, autoCapture, connect, pause, read, hideAssist, closePage };
            foreach (var item in liveItems) item.Visible = false;

            var strip = new StatusStrip { SizingGrip = true, BackColor = BackColor };
            status = new ToolStripStatusLabel("正在连接工作台…") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            uploadStatus = new ToolStripStatusLabel("直播采集尚未连接") { IsLink = true, Visible = false };
            noticeStatus = new ToolStripStatusLabel("");
            strip.Items.AddRange(new ToolStripItem[] { status, uploadStatus, noticeStatus });
            Controls.Add(split); Controls.Add(collectorHost); Controls.Add(tools); Controls.Add(strip);
            tools.Dock = DockStyle.Top; strip.Dock = DockStyle.Bottom;

            Attendance = new AttendanceFlyout(this, Business, split.Panel2);
            WorkReminders = new DesktopReminders(Business, this, ShowWorkspace, RestoreWindow) { StatusChanged = s => noticeStatus.Text = s };
            Updater = new DesktopUpdater(this, updateItem);

            trayIcon = new NotifyIcon { Icon = Icon, Text = "Beldetro直播采集", Visible = UpdateToken == null, ContextMenuStrip = new ContextMenuStrip() };
            trayIcon.ContextMenuStrip.Items.Add("打开", null, delegate { RestoreWindow(); });
            trayIcon.ContextMenuStrip.Items.Add("退出", null, delegate { exitRequested = true; Close(); });
            trayIcon.DoubleClick += delegate { RestoreWindow(); };
            // The end-of-live balloon asks staff to check their clock-out.
            trayIcon.BalloonTipClicked += async delegate { RestoreWindow(); await Attendance.Open(); };

            captureTimer = new System.Windows.Forms.Timer { Interval = 5000 }; captureTimer.Tick += async delegate { await Tick(); };
            uploadTimer = new System.Windows.Forms.Timer { Interval = 15000 }; uploadTimer.Tick += async delegate { await UploadPending(); await ReportCollectionStatus(); };
            // Faster than CommentOutbox's 4-second readiness window, so the snapshot stays fresh.
            commentTimer = new System.Windows.Forms.Timer { Interval = 3000 }; commentTimer.Tick += async delegate { await PollBackgroundComments(DateTime.UtcNow); };
            accessTimer = new System.Windows.Forms.Timer { Interval = 5000 }; accessTimer.Tick += async delegate { await RefreshAccess(); };
            maintenanceTimer = new System.Windows.Forms.Timer { Interval = 30000 }; maintenanceTimer.Tick += async delegate { await MaintainCollector(); };
            uploadTimer.Start(); commentTimer.Start(); maintenanceTimer.Start();

            workspace.Click += delegate { ShowWorkspace(); };
            console.Click += async delegate { await ToggleCapture(true); };
            autoCapture.Click += async delegate { if (CaptureEnabled) PauseCapture(); else if (!Collector.Bound) await OpenCollectorDialog(); else await StartAutomaticCapture(); };
            connect.Click += async delegate { await OpenCollectorDialog(); };
            uploadStatus.Click += async delegate { await OpenCollectorDialog(); };
            pause.Click += delegate { PauseCapture(); };
            read.Click += async delegate { await CaptureOnce(); };
            hideAssist.Click += delegate { ClosePlatformPanel(Current); };
            closePage.Click += async delegate { if (Current != null && await NeedsProtectedClose(Current)) await ClosePlatform(Current); };
            Platforms.SelectedIndexChanged += async delegate { epoch++; ClearCapture("等待读取当前页面…"); if (AssistMode) await EnsureAssist(Current); await CaptureOnce(); };
            // A middle click closes the tab under the pointer, with the same check as 关闭当前页.
            Platforms.MouseUp += async (s, e) => { if (e.Button != MouseButtons.Middle) return; for (int i = 0; i < Platforms.TabCount; i++) if (Platforms.GetTabRect(i).Contains(e.Location) && Platforms.TabPages[i].Tag is WebView2 view && await NeedsProtectedClose(view)) { await ClosePlatform(view); return; } };
            Shown += async delegate { await WorkspaceLoad(); };
            FormClosing += (s, e) => AskCloseLiveWindow(e);
            FormClosed += delegate {
                foreach (var timer in new[] { captureTimer, uploadTimer, commentTimer, accessTimer, maintenanceTimer }) { timer.Stop(); timer.Dispose(); }
                DisposeBackground(); Updater.Dispose(); WorkReminders.Dispose(); Attendance.Dispose(); Collector.Dispose(); Business.DiscardEmbedded();
                trayIcon.Visible = false; trayIcon.Dispose();
            };
            Resize += delegate { SyncPlatformHosts(); };
            SyncPlatformHosts();
            // During an update handoff the window runs unseen until WatchUpdateTicket shows or
            // closes it.
            if (UpdateToken != null) { Opacity = 0; ShowInTaskbar = false; Enabled = false; }
        }
        /// <summary>
        /// The view's CoreWebView2 must already be initialised, and the call must come from the UI
        /// thread. A read that takes over 10 seconds throws TimeoutException.
        /// </summary>
        async System.Threading.Tasks.Task<string> ReadPage(WebView2 view, string script) {
            // WebView2 returns the script's value as JSON text, so a script returning abc yields
            // "abc" with the quotes, and undefined yields null. Callers must decode the text, for
            // example with json.
            return await scripts.Read(view, () => view.CoreWebView2.ExecuteScriptAsync(script), 10000);
        }
        /// <summary>
        /// A call that arrives during a running upload returns a finished task without uploading
        /// anything.
        /// </summary>
        async System.Threading.Tasks.Task UploadPending() {
            if (resumingCollector) return;
            resumingCollector = true;
            // ConfigureAwait(true) resumes on the UI thread, so the finally block resets the flag
            // on the same thread that set it. Errors are logged and swallowed, and the finally
            // block clears the flag even on failure, so one bad upload never blocks later ones.
            try { await Collector.Flush().ConfigureAwait(true); }
            catch (Exception exception) { LogLiveError(exception); }
            finally { resumingCollector = false; }
        }
        /// <summary>
        /// Reads the views one at a time, from a copy of Views, because the list can change while
        /// a read awaits.
        /// </summary>
        async System.Threading.Tasks.Task CheckCollectionNow() {
            foreach (WebView2 view in Views.ToArray()) await ReceiveCapture(view);
        }
        /// <summary>
        /// Returns at once if capture is already on, so repeated button clicks or timer calls are
        /// harmless.
        /// </summary>
        async System.Threading.Tasks.Task StartAutomaticCapture() {
            if (CaptureEnabled) return;
            // The flag and the timer are set before the first await, so a second call during the
            // slow refresh sees CaptureEnabled and returns early.
            CaptureEnabled = true;
            captureTimer.Enabled = true;
            status.Text = "Capture: checking account";
            // UpdateCapture runs only after every view has been refreshed. If a refresh throws, it
            // is skipped, while capture and its timer stay enabled.
            await CheckCollectionNow();
            await UpdateCapture();
        }
        /// <summary>
        /// The button follows the capture state; turning capture on loads the platform environment
        /// and scripts and opens the hidden console collector.
        /// </summary>
        async System.Threading.Tasks.Task UpdateCapture() {
            autoCapture.Text = CaptureEnabled ? "暂停自动采集" : "开启自动采集";
            try {
                if (LiveAllowed && CaptureEnabled) { await EnsurePlatformEnvironment(); await SyncCollectionPages(); }
                UpdateCollectionHealth(); status.Text = collectionHealth;
            }
            catch (Exception exception) { status.Text = "自动采集暂未开启：" + exception.Message; }
        }
        void PauseCapture() {
            CaptureEnabled = false; AssistMode = false; captureTimer.Stop(); autoCapture.Text = "开启自动采集";
            foreach (var view in Views.ToArray()) CaptureStop(view);
            DeselectCommentPages(); Collector.Comments.Pause(); ClearCapture("采集已暂停");
        }
        /// <summary>
        /// The message is what the status bar shows through Collector.Error.
        /// </summary>
        void LogLiveError(Exception exception) {
            Collector.Error = exception is InvalidOperationException ? exception.Message : "上传暂未成功，记录保留本机，恢复网络后重试。";
            System.Diagnostics.Debug.WriteLine(exception);
        }
    }
}
