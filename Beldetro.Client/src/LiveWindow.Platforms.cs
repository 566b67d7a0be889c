/*
 * Opens a platform page as a WebView2 tab, or reuses one already open, and wires the browser's
 * events into the window's shared state. Each view is added to Views and to per-view maps such as
 * requestedPages and refreshedPages before its core is created, so handlers and other methods can
 * find it at once. Response events pass room and screen data to ObserveRoom and ObserveScreen.
 * Navigation events decide which pages a view may load, and completion and source events rerun
 * capture and assist on the current view. Background views live outside the tab strip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Beldetro.Client
{
    internal sealed partial class LiveWindow : Form
    {
        private async Task<WebView2> AddPlatform(string url, bool activate, bool background = false)
        {
            if (!LiveAllowed) throw new InvalidOperationException("当前账号未开通直播操作");
            await EnsurePlatformEnvironment();
            if (url != null && !IsPlatform(url)) throw new ArgumentException("Unsupported platform");
            // An open view for the same page is reused before the eight-page limit is checked, so
            // a page that is already open can still be brought forward when all eight slots are
            // full.
            WebView2 found = FindPlatform(url, background);
            if (found != null)
            {
                if (activate) SelectPlatform(found, false);
                return found;
            }
            if (Views.Count >= 8) throw new InvalidOperationException("最多打开 8 个页面，请先关闭不需要的标签。");
            WebView2 view = new WebView2 { Dock = DockStyle.Fill };
            TabPage tab = new TabPage("直播后台") { Tag = view };
            tab.Controls.Add(view);
            if (url != null) requestedPages[view] = PageKey(url);
            // A background view is moved off its tab and hosted in collectorHost, while the unused
            // tab is kept in backgroundTabs; it never appears in Platforms.
            if (background) { backgroundTabs[view] = tab; tab.Controls.Remove(view); collectorHost.Controls.Add(view); }
            else Platforms.TabPages.Add(tab);
            refreshedPages[view] = DateTime.UtcNow;
            Views.Add(view);
            if (activate && !background) Platforms.SelectedTab = tab;
            SyncPlatformHosts();
            // All views share platformEnvironment, so CoreWebView2 is only usable after this
            // await, which is why every setting and handler is attached below it.
            await view.EnsureCoreWebView2Async(platformEnvironment);
            view.ZoomFactor = 0.85;
            CoreWebView2 core = view.CoreWebView2;
            var page = new WebPage { view = view, tab = tab, core = core, owner = this };
            // page.navigationVersion counts navigations; a response read that started under an
            // older value is dropped at the check further down.
            core.WebResourceResponseReceived += async delegate(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
            {
                Uri uri;
                // Only successful absolute GET responses are considered, and only while the view
                // is on a capture page.
                if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) || e.Request.Method != "GET" || e.Response.StatusCode != 200 || !IsCapturePage(core.Source)) return;
                bool room = uri.GetLeftPart(UriPartial.Authority) == "https://buyin.jinritemai.com" && uri.AbsolutePath == "/api/anchor/livepc/playinfo";
                if (!room && !ScreenMetrics.Supports(core.Source, e.Request.Uri)) return;
                int version = page.navigationVersion;
                try
                {
                    using (Stream stream = await e.Response.GetContentAsync())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // A response that fills the whole buffer is treated as too large and
                        // dropped, since used then equals buffer.Length.
                        char[] buffer = new char[131073];
                        int used = 0;
                        while (used < buffer.Length)
                        {
                            int count = await reader.ReadAsync(buffer, used, buffer.Length - used);
                            if (count <= 0) break;
                            used += count;
                        }
                        if (used == buffer.Length || version != page.navigationVersion || view.IsDisposed) return;
                        if (room)
                        {
                            ObserveRoom(view, new string(buffer, 0, used));
                            // Room data also triggers one extra capture pass unless a collection
                            // run is already going.
                            if (!collecting) await (view == Current ? CaptureCurrent(view) : ReceiveCapture(view));
                        }
                        else ObserveScreen(view, e.Request.Uri, new string(buffer, 0, used));
                    }
                }
                catch { }
            };
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // In the top-level document only, trusted input or change events set
            // __beldetroPreviewDirty, so edits made by the user can be detected later.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("(()=>{if(window!==top)return;window.__beldetroPreviewDirty=false;document.addEventListener('input',e=>{if(e.isTrusted&&e.target.matches('input,textarea,[contenteditable=true]'))window.__beldetroPreviewDirty=true;},true);document.addEventListener('change',e=>{if(e.isTrusted)window.__beldetroPreviewDirty=true;},true)})();");
            core.NavigationStarting += page.OnNavigationStarting;
            core.DocumentTitleChanged += page.OnDocumentTitleChanged;
            core.SourceChanged += async delegate(object sender, CoreWebView2SourceChangedEventArgs e)
            {
                // A same-document change bumps navigationVersion and drops this view's screen
                // metrics, console evidence and comment room, so data from the old page state is
                // not mixed with the new one.
                if (!e.IsNewDocument) { page.navigationVersion++; screenMetrics.Remove(view); ClearConsoleEvidence(view); commentRooms.Remove(view); }
                requestedPages[view] = PageKey(core.Source);
                if (view != Current || IsDisposed || view.IsDisposed) return;
                epoch++; ClearCapture("等待读取当前页面…");
                // The rest handles same-document changes only in assist mode: it stops the old
                // assist script, then reinstalls it and captures once.
                if (e.IsNewDocument || !AssistMode) return;
                try
                {
                    await ReadPage(view, "window.BeldetroLiveAssist&&window.BeldetroLiveAssist.stop('页面已切换，已停止辅助')");
                    await EnsureAssist(view);
                    await CaptureOnce();
                    status.Text = "已打开 " + SafeLocation(core.Source);
                }
                catch { status.Text = "页面已切换，请点击直播助手重新读取。"; }
            };
            core.FrameNavigationStarting += OnFrameNavigationStarting;
            core.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                if (IsDisposed || view.IsDisposed) return;
                // The timestamp is set for every view, including background and unselected ones,
                // before the check for the current view.
                loadingPages.Remove(view); refreshedPages[view] = DateTime.UtcNow;
                if (view != Current) return;
                if (e.IsSuccess)
                {
                    status.Text = "已打开 " + SafeLocation(core.Source);
                    if (AssistMode) await EnsureAssist(view);
                    await CaptureOnce();
                }
                else
                {
                    // Cancelled navigations, such as those stopped by the NavigationStarting
                    // handler, are not reported as a connection failure.
                    if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) { epoch++; ClearCapture("后台连接失败，请点击刷新后台"); status.Text = e.WebErrorStatus.ToString(); }
                }
            };
            core.NewWindowRequested += async delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // The deferral keeps the popup request open across the awaits below and is
                // completed in finally on every path.
                CoreWebView2Deferral deferral = e.GetDeferral();
                e.Handled = true;
                try
                {
                    // Popups from background views are marked handled without opening anything.
                    if (backgroundTabs.ContainsKey(view)) return;
                    WebView2 existing = FindPlatform(e.Uri, null);
                    if (IsPlatform(e.Uri) && existing != null) { SelectPlatform(existing, false); status.Text = "已切换到打开的页面。"; return; }
                    if (IsPlatform(e.Uri) && Views.Count < 8)
                    {
                        // The newest entry in Views is taken as the added view and given the
                        // requested page key before the task is awaited. The new core is then
                        // handed to the popup as its window.
                        Task<WebView2> addition = AddPlatform(null, true);
                        WebView2 added = Views[Views.Count - 1]; requestedPages[added] = PageKey(e.Uri);
                        WebView2 next = await addition; e.NewWindow = next.CoreWebView2; return;
                    }
                    status.Text = Views.Count >= 8 ? "已打开 8 个页面，请返回已有页面。" : "此链接暂未接入：" + SafeLocation(e.Uri);
                }
                catch (Exception ex) { status.Text = "新页面未打开：" + ex.GetType().Name; }
                finally { deferral.Complete(); }
            };
            core.DownloadStarting += OnDownloadStarting;
            core.LaunchingExternalUriScheme += OnLaunchingExternalUriScheme;
            core.ServerCertificateErrorDetected += OnServerCertificateErrorDetected;
            core.ProcessFailed += async delegate(object sender, CoreWebView2ProcessFailedEventArgs e)
            {
                // Recovery runs per view; if it throws, a status message is shown instead, unless
                // the form has been disposed.
                try { await RecoverPage(view, e.ProcessFailedKind); }
                catch { if (!IsDisposed) status.Text = "页面恢复未完成，请稍后刷新该页。"; }
            };
            // With a null url the view is left blank, so a caller such as the popup handler can
            // attach content itself.
            if (url != null) core.Navigate(url);
            return view;
        }
        /// <summary>
        /// The platform's own https hosts, without user info; any other site is refused.
        /// </summary>
        internal static bool IsPlatform(string url) { Uri u; return Uri.TryCreate(url, UriKind.Absolute, out u) && u.Scheme == "https" && string.IsNullOrEmpty(u.UserInfo) && (u.Host == "jinritemai.com" || u.Host.EndsWith(".jinritemai.com", StringComparison.Ordinal)); }
        /// <summary>
        /// The live console and the two analytics screens are read by the capture script; login
        /// pages are not.
        /// </summary>
        internal static bool IsCapturePage(string url)
        {
            Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https" || !string.IsNullOrEmpty(u.UserInfo)) return false;
            string path = u.AbsolutePath.TrimEnd('/');
            return u.Host == "buyin.jinritemai.com" && path == "/dashboard/live/control" || u.Host == "compass.jinritemai.com" && ScreenMetrics.IsScreen(path);
        }
        static bool IsFinancialOrigin(string url) { Uri u; return Uri.TryCreate(url, UriKind.Absolute, out u) && string.IsNullOrEmpty(u.UserInfo) && u.GetLeftPart(UriPartial.Authority) == "https://compass.jinritemai.com"; }
        /// <summary>
        /// Host and path only, because queries carry room ids and tokens; at most 80 characters.
        /// </summary>
        internal static string SafeLocation(string url)
        {
            Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return "未知地址";
            string text = u.Host + u.AbsolutePath;
            return text.Length > 80 ? text.Substring(0, 79) + "…" : text;
        }
        /// <summary>
        /// Scheme, host and path without a trailing slash, plus the room when the URL names exactly
        /// one; other query keys are dropped, and the key stays navigable.
        /// </summary>
        internal static string PageKey(string url)
        {
            Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return url ?? "";
            string room = ScreenMetrics.RoomIn(u);
            return u.GetLeftPart(UriPartial.Authority) + u.AbsolutePath.TrimEnd('/') + (room.Length > 0 ? "?live_room_id=" + room : "");
        }
        /// <summary>
        /// The first open view for the same page key; background, when given, must match the view's
        /// hidden state. A null url finds nothing.
        /// </summary>
        WebView2 FindPlatform(string url, bool? background = null)
        {
            if (url == null) return null;
            string key = PageKey(url);
            return Views.FirstOrDefault(v => !v.IsDisposed && (requestedPages.TryGetValue(v, out var requested) ? requested : PageKey(v.CoreWebView2?.Source)) == key && (!background.HasValue || backgroundTabs.ContainsKey(v) == background.Value));
        }
        /// <summary>
        /// A background view goes back into its kept tab page; its collector target stays, so a
        /// later login can hide it again. bringForward also shows the live area and the window.
        /// </summary>
        void SelectPlatform(WebView2 view, bool bringForward)
        {
            if (view == null || view.IsDisposed) return;
            TabPage kept;
            if (backgroundTabs.TryGetValue(view, out kept)) { collectorHost.Controls.Remove(view); kept.Controls.Add(view); Platforms.TabPages.Add(kept); backgroundTabs.Remove(view); }
            foreach (TabPage page in Platforms.TabPages) if (page.Tag == view) { Platforms.SelectedTab = page; break; }
            SyncPlatformHosts();
            if (bringForward) { split.Panel1Collapsed = false; split.Panel2Collapsed = true; RestoreWindow(); }
        }
        /// <summary>
        /// Keeps the hidden collector host at the size of the tab area, off-screen but visible, so
        /// background pages lay out like the shown ones and keep running.
        /// </summary>
        void SyncPlatformHosts()
        {
            Size size = Platforms.DisplayRectangle.Size;
            if (size.Width <= 0 || size.Height <= 0) size = split.ClientSize;
            collectorHost.Size = size; collectorHost.Location = new Point(-size.Width - 64, 0); collectorHost.Visible = true; collectorHost.SendToBack();
        }
        /// <summary>
        /// Reads the console's play-info reply: a live room with a 5–40 digit id becomes the view's
        /// official room; a well-formed reply without one marks the view empty since its first such
        /// reply. Anything else is ignored.
        /// </summary>
        void ObserveRoom(WebView2 view, string body)
        {
            Dictionary<string, object> data;
            try { var root = json.Deserialize<Dictionary<string, object>>(body); data = root != null && Equals(root.ContainsKey("code") ? root["code"] : null, 0) && root.ContainsKey("data") ? root["data"] as Dictionary<string, object> : null; } catch { return; }
            if (data == null) return;
            string room = data.ContainsKey("room_id") ? Convert.ToString(data["room_id"]) : "";
            object start = data.ContainsKey("start_time") ? data["start_time"] : null;
            if (data.ContainsKey("status") && Equals(data["status"], 2) && Regex.IsMatch(room, "^\\d{5,40}$") && (start is int || start is long) && Convert.ToInt64(start) >= 1500000000L)
            {
                officialRooms[view] = new Dictionary<string, object> { { "room_id", room }, { "started_at", new DateTime(1970, 1, 1).AddSeconds(Convert.ToInt64(start)).AddHours(8).ToString("yyyy-MM-dd HH:mm:ss") } };
                officialRoomObserved[view] = DateTime.UtcNow; emptyOfficialRooms.Remove(view); emptyOfficialSince.Remove(view);
                return;
            }
            officialRoomObserved[view] = DateTime.UtcNow;
            if (emptyOfficialRooms.Add(view)) emptyOfficialSince[view] = DateTime.UtcNow;
        }
        void ObserveScreen(WebView2 view, string responseUrl, string body)
        {
            ScreenMetrics metrics;
            if (!screenMetrics.TryGetValue(view, out metrics)) screenMetrics[view] = metrics = new ScreenMetrics();
            metrics.Observe(view.CoreWebView2.Source, responseUrl, body);
        }
        /// <summary>
        /// Frames follow the tab's rule, plus about:blank and about:srcdoc; blocked loads are counted.
        /// </summary>
        void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) { if (!IsPlatform(e.Uri) && e.Uri != "about:blank" && e.Uri != "about:srcdoc") { e.Cancel = true; BlockedNavigations++; } }
        void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; }
        void OnLaunchingExternalUriScheme(object sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e) { e.Cancel = true; }
        void OnServerCertificateErrorDetected(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e) { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; }
    }
}
