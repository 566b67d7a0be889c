/*
 * Recovers embedded browser pages after WebView2 process failures and keeps background
 * comment-capture pages fresh. If one page's renderer crashes, only that page is reloaded; if the
 * browser process exits, every page is torn down and rebuilt from the remembered URLs. Both paths
 * give up when the retry budget refuses, or when the form is disposed or the user or maintenance
 * generation changes during a wait. The upkeep methods share per-view dictionaries with recovery:
 * recovery reads them to rebuild pages, and reloads clear them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;
namespace Beldetro.Client {
internal sealed partial class LiveWindow : Form {
    async Task RecoverPage(WebView2 view, CoreWebView2ProcessFailedKind kind) {
        if (IsDisposed || view.IsDisposed || !Views.Contains(view)) return;
        if (kind == CoreWebView2ProcessFailedKind.BrowserProcessExited) { await RecoverBrowserPages(); return; }
        if (kind != CoreWebView2ProcessFailedKind.RenderProcessExited && kind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) return;
        // Add returns false when this view is already being recovered, so repeated failure events
        // for it start no second loop.
        if (!recoveringPages.Add(view)) return;
        // The generation and user are captured now so that a logout or maintenance reset during
        // the delays ends recovery.
        var generation = maintenanceGeneration;
        var user = accessUser;
        // The set entry is removed here because the finally block below is not reached yet.
        if (!requestedPages.TryGetValue(view, out var url)) { recoveringPages.Remove(view); return; }
        InvalidatePage(view);
        try {
            for (var attempt = 0; attempt < 3; attempt++) {
                // The budget key separates hidden and visible copies of a URL, e.g. "url|True". A
                // refusal ends recovery without a status message.
                if (!RecoveryBudget(url + "|" + backgroundTabs.ContainsKey(view))) return;
                // The waits grow across attempts: 1 s, then 3 s, then 10 s.
                await Task.Delay(attempt == 0 ? 1000 : attempt == 1 ? 3000 : 10000);
                if (IsDisposed || view.IsDisposed || !LiveAllowed || user != accessUser || generation != maintenanceGeneration) return;
                var loaded = new TaskCompletionSource<bool>();
                EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (sender, e) => loaded.TrySetResult(e.IsSuccess);
                // The handler is attached before Reload so a fast completion is not missed;
                // TrySetResult ignores any later completions.
                view.CoreWebView2.NavigationCompleted += completed;
                try {
                    scripts.Forget(view);
                    view.CoreWebView2.Reload();
                    // Waits up to 20 s. A timeout or a failed navigation moves on to the next
                    // attempt; success returns, and the finally block still detaches the handler.
                    if (await Task.WhenAny(loaded.Task, Task.Delay(20000)) == loaded.Task && await loaded.Task) { status.Text = "页面已恢复，采集将继续；讲解等操作请确认后手动开始。"; return; }
                }
                catch { if (view.IsDisposed || view.CoreWebView2 == null) { RemoveBrokenPage(view); status.Text = "页面已移除；其他页面继续运行"; return; } }
                finally { if (!view.IsDisposed && view.CoreWebView2 != null) view.CoreWebView2.NavigationCompleted -= completed; }
            }
            // Reached only after all three attempts fail.
            status.Text = "页面暂未恢复，请稍后刷新该页；其他页面继续运行。";
        } finally { recoveringPages.Remove(view); }
    }
    async Task RecoverBrowserPages() {
        if (recoveringBrowser || IsDisposed) return;
        recoveringBrowser = true;
        var generation = maintenanceGeneration;
        var user = accessUser;
        // This snapshot is taken before the pages are removed. It keeps each page's URL,
        // selection, hidden state and collector role so the pages can be rebuilt the same way.
        var requested = Views.Where(v => requestedPages.ContainsKey(v)).Select(v => new { url = requestedPages[v], selected = ReferenceEquals(v, Current), hidden = backgroundTabs.ContainsKey(v), collector = sourceTargets.ContainsKey(v) }).ToList();
        var exited = platformExited.Task;
        try {
            // Once the browser budget is spent, every page is removed and automatic capture is
            // switched off, including its timer and button text.
            if (!RecoveryBudget("browser")) {
                foreach (var failed in Views.ToArray()) RemoveBrokenPage(failed);
                CaptureEnabled = false;
                captureTimer.Stop();
                autoCapture.Text = "开启自动采集";
                return;
            }
            foreach (var failed in Views.ToArray()) RemoveBrokenPage(failed);
            if (financialView != null) { scripts.Forget(financialView); financialView.Dispose(); financialView = null; }
            // Waits at most 5 s for the exit signal, then arms a fresh one for the next exit.
            await Task.WhenAny(exited, Task.Delay(5000));
            platformExited = new TaskCompletionSource<bool>();
            for (var attempt = 0; attempt < 3; attempt++) {
                await Task.Delay(attempt == 0 ? 1000 : 3000);
                if (IsDisposed || !LiveAllowed || user != accessUser || generation != maintenanceGeneration) return;
                var all = true;
                foreach (var page in requested.ToArray()) {
                    try {
                        var view = await AddPlatform(page.url, page.selected, page.hidden);
                        // Restores collector registration, which the new view would not otherwise
                        // have. A rebuilt page is not added again on the next attempt.
                        if (page.collector) sourceTargets[view] = page.url;
                        requested.Remove(page);
                    }
                    catch (Exception ex) { all = false; status.Text = "浏览器重启失败：" + ex.Message; foreach (var broken in Views.Where(v => v.IsDisposed || v.CoreWebView2 == null).ToArray()) RemoveBrokenPage(broken); }
                }
                if (all) { status.Text = "直播页面已恢复；自动采集继续，讲解等操作请手动重新开始。"; return; }
            }
            status.Text = "直播页面恢复未完成，请稍后重新打开直播助手。";
        } finally { recoveringBrowser = false; }
    }
    async Task MaintainCollector() {
        if (!MaintenanceAllowed || maintenanceBusy) return;
        maintenanceBusy = true;
        int generation = maintenanceGeneration; string user = accessUser;
        try {
            await RefreshCollectorPages(DateTime.UtcNow);
            // Ended-session catch-up runs only when the schedule says a refund pass is due and no
            // financial work is busy.
            if (!CollectorSchedule.RefundDue(DateTime.UtcNow, Collector.Finance.NextCycle, MaintenanceAllowed, financialBusy)) return;
            if (MaintenanceCurrent(generation, user)) await RefreshFinancialJobsAsync();
        }
        catch { Collector.Finance.Progress = "补采暂未完成，将自动重试"; }
        finally { maintenanceBusy = false; }
    }
    async Task PollBackgroundComments(DateTime now) {
        if (!MaintenanceAllowed || collecting || pollingComments) return;
        await PollComments();
        await RefreshCollectorPages(now);
    }
    /// <summary>
    /// Reloads background collector pages that are due, then the financial view, and returns each
    /// collector page that wandered off its target.
    /// </summary>
    internal async Task RefreshCollectorPages(DateTime now) {
        if (!MaintenanceAllowed) return;
        foreach (var page in backgroundTabs.ToArray()) {
            var view = page.Key;
            if (view.IsDisposed || view.CoreWebView2 == null || !IsCapturePage(view.CoreWebView2.Source)) continue;
            // On first sighting only the time is recorded, so a page is never reloaded on its
            // first poll.
            if (!refreshedPages.TryGetValue(view, out var last)) { refreshedPages[view] = now; continue; }
            // A loading page counts as loading only within 11 minutes of its last refresh. A page
            // still loading 12 minutes later is treated as idle and can be reloaded.
            var loading = loadingPages.Contains(view) && now - last < TimeSpan.FromMinutes(11);
            if (!CollectorSchedule.RefreshDue(now, last, MaintenanceAllowed, loading) || ReferenceEquals(activeCommentView, view)) continue;
            if (commentKnownRooms.ContainsKey(view)) {
                // The script yields "true" when the comment object is absent or its canReload
                // reports true. Any other result, or a script error, skips the page.
                try { if (await ReadPage(view, "!window.BeldetroLiveComments||!!window.BeldetroLiveComments.canReload&&window.BeldetroLiveComments.canReload()") != "true") continue; }
                catch { continue; }
            }
            // These checks are repeated because state may have changed during the awaited script.
            if (MaintenanceAllowed && !view.IsDisposed && backgroundTabs.ContainsKey(view) && !ReferenceEquals(activeCommentView, view)) {
                // Per-view caches are cleared before the reload so data from the old page is not
                // credited to the new one.
                refreshedPages[view] = now; scripts.Forget(view); screenMetrics.Remove(view); ClearConsoleEvidence(view); recentSources.Remove(SourcePath(view)); commentRooms.Remove(view); commentKnownRooms.Remove(view);
                view.CoreWebView2.Reload(); refreshStatus = "采集页已自动刷新 · " + DateTime.Now.ToString("HH:mm") + " · 每10分钟";
            }
        }
        // The financial view follows the same refresh schedule, but it is always treated as
        // allowed and not loading.
        if (financialView != null && !financialView.IsDisposed && financialView.CoreWebView2 != null && !financialBusy && CollectorSchedule.RefreshDue(now, financialViewRefreshed, true, false)) { financialViewRefreshed = now; financialView.CoreWebView2.Reload(); }
        foreach (var v in sourceTargets.Keys.Where(backgroundTabs.ContainsKey).ToArray()) await RestoreCollectionTarget(v);
    }
}
}
