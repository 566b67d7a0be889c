/*
 * Reacts to the business page's login and logout responses by bumping an access revision and
 * re-reading the account's permissions through an injected page script. The permission result
 * gates live operations, resumes collector capture and serves attendance or assistant requests
 * raised by the page. RefreshAccess runs one call at a time through accessPending, and it drops
 * its result if accessRevision or the page source changed while it awaited; a moved revision
 * reads again.
 * EnsurePlatformEnvironment builds the separate WebView2 environment for platform tabs only while
 * live access is granted. WebPage limits each tab's navigations to platform sites and clears
 * per-view state whenever a navigation starts.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Beldetro.Client
{
    internal sealed partial class LiveWindow : Form
    {
        /// <summary>
        /// Only absolute URIs on the business origin are considered, and only successful POSTs to
        /// the logout or login endpoint act. Being async void, the handler swallows its own
        /// exceptions.
        /// </summary>
        async void OnResourceResponseReceived(CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
                Uri uri; if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) || !Policy.IsBusiness(e.Request.Uri, Business.BusinessOrigin)) return;
                if (uri.AbsolutePath == "/api/auth/logout" && e.Request.Method == "POST" && e.Response.StatusCode == 200)
                {
                    // Incrementing the revision first makes any RefreshAccess already awaiting the
                    // page discard its result, so permissions read for the previous account are
                    // never applied.
                    accessRevision++;
                    WorkReminders.Reset();
                    ApplyAccess(null);
                    await Business.Browser.ExecuteScriptAsync("window.BeldetroDesktopAccess&&window.BeldetroDesktopAccess.reset()");
                }
                else if (uri.AbsolutePath == "/api/auth/login" && e.Request.Method == "POST" && e.Response.StatusCode == 200)
                {
                    accessRevision++;
                    WorkReminders.Reset();
                    // The page script is asked to refresh before RefreshAccess reads its result.
                    await Business.Browser.ExecuteScriptAsync("window.BeldetroDesktopAccess&&window.BeldetroDesktopAccess.refresh()");
                    await RefreshAccess();
                }
            }
            catch { }
        }
        internal void ObserveAccess(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e) { OnResourceResponseReceived(e); }
        /// <summary>
        /// Access is read again for each business document that loads.
        /// </summary>
        async void PrepareBusiness(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (IsDisposed || !e.IsSuccess) return;
            await RefreshAccess();
        }
        /// <summary>
        /// A new account drops the previous account's pages, evidence and maintenance. Live items,
        /// the metrics and the attendance entry follow the live permission; losing it pauses
        /// capture. A single-department user leaves the department list for their landing page.
        /// </summary>
        void ApplyAccess(Dictionary<string, object> user)
        {
            string id = DesktopAccess.Text(user, "id"); bool live = DesktopAccess.Live(user), was = LiveAllowed;
            if (id != accessUser)
            {
                CancelMaintenance();
                foreach (var view in Views.ToArray()) RemoveBrokenPage(view);
                ResetConsoleEvidence(); sourceRoom = ""; resumedIdentity = null;
            }
            accessUser = id; LiveAllowed = live;
            foreach (var item in liveItems) item.Visible = live;
            metricsPanel.Visible = live; Attendance.SetAvailable(live);
            if (was && !live) { PauseCapture(); ShowWorkspace(); }
            string landing = DesktopAccess.Landing(user);
            Uri page;
            if (landing != null && Business.Ready && Uri.TryCreate(Business.Browser.CoreWebView2.Source, UriKind.Absolute, out page) && Policy.IsBusiness(page.AbsoluteUri, Business.BusinessOrigin) && page.AbsolutePath == "/departments.html") Business.Browser.CoreWebView2.Navigate(Business.BusinessOrigin + landing);
        }
        async Task RefreshAccess()
        {
            // A call made while another refresh is pending is dropped, not queued; the pending one
            // reads again when the account revision moved meanwhile.
            if (IsDisposed || accessPending || !Business.Ready || !Policy.IsBusiness(Business.Browser.CoreWebView2.Source, Business.BusinessOrigin)) return;
            accessPending = true;
            int revision = accessRevision;
            try
            {
                if (accessScript == null)
                {
                    // The script is read once and cached. The origin placeholder becomes a
                    // JSON-encoded, and therefore quoted, JavaScript string literal.
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("desktop-access.js"))
                    using (StreamReader reader = new StreamReader(stream))
                        accessScript = reader.ReadToEnd().Replace("__BUSINESS_ORIGIN__", json.Serialize(Business.BusinessOrigin));
                }
                string sourceAtRequest = Business.Browser.CoreWebView2.Source;
                string raw = await ReadPage(Business.Browser, accessScript);
                // The result is discarded if the window closed, the account revision moved or the
                // document changed during the await. A result of "null" or one over 64 KiB is also
                // ignored.
                if (IsDisposed || revision != accessRevision || sourceAtRequest != Business.Browser.CoreWebView2.Source || raw == "null" || raw.Length > 65536) return;
                Dictionary<string, object> proof = json.Deserialize<Dictionary<string, object>>(raw);
                string phase = DesktopAccess.Text(proof, "phase");
                bool wasLiveAllowed = LiveAllowed;
                if (phase == "ready")
                {
                    var user = proof["user"] as Dictionary<string, object>;
                    ApplyAccess(user);
                    // Capture resumes once per account. resumedIdentity is set only when views
                    // exist, so a failed attempt is retried on a later refresh. resumingCollector
                    // blocks re-entry across the awaits.
                    if (Ready && LiveAllowed && Collector.Bound && !resumingCollector && resumedIdentity != accessUser)
                    {
                        resumingCollector = true;
                        try
                        {
                            await PublishStatus();
                            if (Views.Count == 0 && await ReadPage(Business.Browser, "Boolean(window.__beldetroNativeCollector&&window.__beldetroNativeCollector.ok)") == "true") await StartAutomaticCapture();
                            if (Views.Count > 0) resumedIdentity = accessUser;
                        }
                        catch { status.Text = "已保留采集连接，等待直播后台恢复。"; }
                        finally { resumingCollector = false; }
                    }
                }
                else if (phase == "signed_out") ApplyAccess(null);
                else if (phase == "error") status.Text = "账号权限暂时读取失败，请检查连接或刷新工作台。";
                // Status is republished when live permission flips, or on the first ready read for
                // a new document even if permission is unchanged.
                if (phase == "ready" && (LiveAllowed != wasLiveAllowed || accessDocument != sourceAtRequest))
                {
                    accessDocument = sourceAtRequest;
                    await PublishStatus();
                }
                // Within one script run, the script publishes whether the assistant may open and
                // consumes both request flags. It returns an empty string on any other origin. The
                // result arrives JSON-encoded, which is why the comparisons below include quotes.
                string raised = await ReadPage(Business.Browser, "(()=>{if(location.origin!==" + json.Serialize(Business.BusinessOrigin) + ")return '';window.__beldetroCanOpenLiveAssistant=" + (phase == "ready" && LiveAllowed ? "true" : "false") + ";const r=window.__beldetroOpenAttendanceRequested?'attendance':window.__beldetroOpenLiveAssistantRequested?'assistant':'';window.__beldetroOpenAttendanceRequested=false;window.__beldetroOpenLiveAssistantRequested=false;return r;})()");
                // The flags were already cleared, so requests made while live access is off are
                // discarded rather than replayed later.
                if (phase == "ready" && LiveAllowed)
                {
                    if (raised == "\"attendance\"") await Attendance.Open();
                    else if (raised == "\"assistant\"") await ToggleCapture(true);
                }
                // For example "ready:True". The file is rewritten only when this pair changes, and
                // write failures are ignored.
                string proofValue = phase + ":" + LiveAllowed.ToString();
                if (proofValue != lastAccessProof)
                {
                    lastAccessProof = proofValue;
                    try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(BusinessProfile), "desktop-access-status.json"), json.Serialize(new { version = Policy.Version, phase = phase, live_enabled = LiveAllowed, at = DateTime.UtcNow.ToString("o") })); } catch { }
                }
            }
            catch (Exception error)
            {
                // The exception type name is shown to help tell failures apart.
                status.Text = "账号状态尚未读取，请刷新工作台。（" + error.GetType().Name + "）";
            }
            finally { accessPending = false; if (revision != accessRevision && !IsDisposed) await RefreshAccess(); }
        }
        async Task EnsurePlatformEnvironment()
        {
            if (!LiveAllowed) throw new InvalidOperationException("当前账号未开通直播操作");
            // After the first successful call, the environment and both scripts are reused.
            if (platformEnvironment != null) return;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("live-capture.js"))
            using (StreamReader reader = new StreamReader(stream))
                captureScript = reader.ReadToEnd();
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("live-assist.js"))
            using (StreamReader reader = new StreamReader(stream))
                assistScript = reader.ReadToEnd();
            // The account is captured before the await. If it changes or live access is revoked
            // during creation, the call throws.
            string identity = accessUser;
            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions();
            options.Language = "zh-CN";
            // These switches keep timers and renderers running in hidden or occluded tabs, so
            // capture continues off-screen.
            options.AdditionalBrowserArguments = "--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows";
            platformEnvironment = await CoreWebView2Environment.CreateAsync(null, platformProfile, options);
            platformEnvironment.BrowserProcessExited += OnPlatformBrowserExited;
            if (!LiveAllowed || identity != accessUser) throw new InvalidOperationException("账号已切换");
        }
        /// <summary>
        /// The exit signal RecoverBrowserPages waits for; it arms a fresh one itself.
        /// </summary>
        void OnPlatformBrowserExited(object sender, CoreWebView2BrowserProcessExitedEventArgs e) { platformExited.TrySetResult(true); }
        sealed class WebPage
        {
            public WebView2 view;
            public TabPage tab;
            public CoreWebView2 core;
            public bool redirectedToLogin;
            public int navigationVersion;
            public LiveWindow owner;
            public void OnNavigationStarting(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                // Navigations to non-platform sites are cancelled and counted. The bare home page
                // redirects to LoginUrl only once per page. The redirect goes through BeginInvoke
                // so Navigate is not called inside this handler.
                if (!LiveWindow.IsPlatform(e.Uri)) { e.Cancel = true; owner.BlockedNavigations++;
                    if (!redirectedToLogin && e.Uri == "https://www.douyinec.com/") { redirectedToLogin = true; owner.BeginInvoke(new Action(() => { if (!view.IsDisposed) core.Navigate(LoginUrl); })); owner.status.Text = "请在百应官方登录页正常登录。"; }
                    else owner.status.Text = "此入口暂不在测试范围：" + LiveWindow.SafeLocation(e.Uri); return; }
                // Per-view evidence, metrics, comment rooms and scripts are cleared before the new
                // document loads, so data from the old page cannot mix with the new one.
                owner.loadingPages.Add(view); navigationVersion++; owner.ClearConsoleEvidence(view); owner.screenMetrics.Remove(view); owner.commentRooms.Remove(view); owner.scripts.Forget(view); owner.requestedPages[view] = LiveWindow.PageKey(e.Uri);
                // For the visible tab, epoch advances and the capture display is cleared as well.
                if (view == owner.Current) { owner.epoch++; owner.ClearCapture("页面切换中…"); }
            }
            public void OnDocumentTitleChanged(object sender, object e)
            {
                string title = core.DocumentTitle;
                // A blank title falls back to the default label. A title of 25 characters shows
                // its first 18 followed by an ellipsis.
                tab.Text = string.IsNullOrWhiteSpace(title) ? "直播后台" : title.Length > 18 ? title.Substring(0, 18) + "…" : title;
            }
        }
    }
}
