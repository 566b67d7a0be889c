/*
 * Opens a platform page as a WebView2 tab, or reuses one already open, and wires the browser's
 * events into the window's shared state. Each view is added to Views and to per-view maps such as
 * requestedPages and refreshedPages before its core is created, so handlers and other methods can
 * find it at once. Response events pass room and screen data to ObserveRoom and ObserveScreen.
 * Navigation events decide which pages a view may load, and completion and source events rerun
 * capture and assist on the current view. Background views live outside the tab strip, and their
 * navigations are always cancelled.
 */
using System;
using System.IO;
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
            await EnsurePlatform();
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
            bool redirectedToLogin = false;
            // Counts same-document navigations; a response read that started under an older value
            // is dropped at the check further down.
            int navigationVersion = 0;
            core.WebResourceResponseReceived += async delegate(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
            {
                Uri uri;
                // Only successful absolute GET responses are considered, and only while the view
                // is on a capture page.
                if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) || e.Request.Method != "GET" || e.Response.StatusCode != 200 || !IsCapturePage(core.Source)) return;
                bool room = uri.GetLeftPart(UriPartial.Authority) == "https://buyin.jinritemai.com" && uri.AbsolutePath == "/api/anchor/livepc/playinfo";
                if (!room && !ScreenMetrics.Supports(core.Source, e.Request.Uri)) return;
                int version = navigationVersion;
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
                        if (used == buffer.Length || version != navigationVersion || view.IsDisposed) return;
                        if (room)
                        {
                            ObserveRoom(view, new string(buffer, 0, used));
                            // Room data also triggers one extra capture pass unless a collection
                            // run is already going.
                            if (!collecting) await CaptureOther(view);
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
            string startScript = await core.AddScriptToExecuteOnDocumentCreatedAsync("(()=>{if(window!==top)return;window.__beldetroPreviewDirty=false;document.addEventListener('input',e=>{if(e.isTrusted&&e.target.matches('input,textarea,[contenteditable=true]'))window.__beldetroPreviewDirty=true;},true);document.addEventListener('change',e=>{if(e.isTrusted)window.__beldetroPreviewDirty=true;},true)})();");
            core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                requestedPages[view] = PageKey(e.Uri);
                // Background views record the target and the backgroundLoginAllowed mark, then
                // cancel the load and ask for authentication.
                if (background)
                {
                    backgroundLoginAllowed.Add(view);
                    e.Cancel = true;
                    status.Text = "需要账号认证，请完成认证后刷新。";
                    return;
                }
                // Only the selected view may navigate; other views are stopped, and the status
                // text tells a login page apart from an ordinary one.
                if (view != Current)
                {
                    e.Cancel = true;
                    status.Text = loginPages.IsLoginPage(e.Uri) ? "需要认证才能打开后台，请完成认证后刷新。" : "等待页面读取完成。";
                    return;
                }
                if (!e.IsUserInitiated && !e.IsRedirected && redirectedToLogin && !loginPages.IsLoginPage(e.Uri)) return;
                redirectedToLogin = false;
                // An automatic jump to a login page, one that is neither user-initiated nor a
                // redirect, opens an allowance tied to the current page's source.
                if (!e.IsUserInitiated && !e.IsRedirected && allowed.IsLoginPage(e.Uri) && Current != null)
                    allowed.Start("平台自动跳转", Current.CoreWebView2.Source);
                // Deny cancels the load and clears the allowance; ExpectedAuth passes only if
                // allowed.Take accepts the URI, and otherwise it requests authentication. Any
                // other decision lets the navigation go ahead and clears the allowance.
                LoginPages.Decision decision = loginPages.Check(e.Uri);
                if (decision == LoginPages.Decision.Deny) { allowed.Clear(); e.Cancel = true; status.Text = "非法登陆页"; return; }
                if (decision == LoginPages.Decision.ExpectedAuth && allowed.Take(e.Uri)) return;
                if (decision == LoginPages.Decision.ExpectedAuth) { allowed.Clear(); e.Cancel = true; status.Text = "需要云罗认证才能打开后台"; RequestAuthentication(); return; }
                allowed.Clear();
            };
            core.SourceChanged += async delegate(object sender, CoreWebView2SourceChangedEventArgs e)
            {
                // A same-document change bumps navigationVersion and drops this view's screen
                // metrics, console evidence and comment room, so data from the old page state is
                // not mixed with the new one.
                if (!e.IsNewDocument) { navigationVersion++; screenMetrics.Remove(view); ClearConsoleEvidence(view); commentRooms.Remove(view); }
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
            core.FrameNavigationStarting += kr;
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
            core.DocumentTitleChanged += delegate(object sender, object e)
            {
                tab.Text = core.DocumentTitle;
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
            core.DownloadStarting += ks;
            core.LaunchingExternalUriScheme += kt;
            core.ServerCertificateErrorDetected += ku;
            core.ProcessFailed += async delegate(object sender, CoreWebView2ProcessFailedEventArgs e)
            {
                // Recovery runs per view; if it throws, a status message is shown instead, unless
                // the form has been disposed.
                try { await RecoverPlatform(view, e.ProcessFailedKind); }
                catch { if (!IsDisposed) status.Text = "页面恢复未完成，请稍后刷新该页。"; }
            };
            // With a null url the view is left blank, so a caller such as the popup handler can
            // attach content itself.
            if (url != null) core.Navigate(url);
            return view;
        }
    }
}
