/*
 * Handles this window's startup, the update handoff and the checks that gate updates.
 * WorkspaceLoad starts the embedded business browser, hooks its events, shows the workspace and,
 * when an update token is present, continues into the update startup. WatchUpdateTicket polls the
 * token's ticket files and then either reveals the window or closes it. SafeForAutomaticUpdate and
 * UpdateNow share flags such as closePending, closeApproved, collecting and
 * financialBusy to decide whether an automatic or a confirmed manual update may go ahead.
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
        private async Task WorkspaceLoad()
        {
            // Any failure in startup, home navigation or update startup lands here; the status
            // shows only the exception type name, and Ready stays true if it was already set.
            try
            {
                await Business.Initialize(null, false);
                if (!Business.Ready) throw new InvalidOperationException("业务窗口未就绪");
                // CoreWebView2 is used directly, so these handlers are attached only after Ready
                // has been confirmed.
                Business.Browser.CoreWebView2.WebResourceResponseReceived += ObserveAccess;
                Business.Browser.CoreWebView2.NavigationCompleted += PrepareBusiness;
                Ready = true;
                ShowWorkspace();
                accessTimer.Start();
                await Business.NavigateHome();
                status.Text = "按账号进入自己的工作台；业务提醒已开启。";
                // The update startup runs only after home navigation has finished and the status
                // text is set.
                if (UpdateToken != null) await WatchUpdateTicket();
            }
            catch (Exception exc)
            {
                status.Text = "初始化未完成，可关闭后重试：" + exc.GetType().Name;
                ClearCapture("客户端初始化未完成");
                if (UpdateToken != null) { closeApproved = true; Enabled = true; Close(); }
            }
        }

        internal void ShowWorkspace()
        {
            split.Panel2Collapsed = false; split.Panel1Collapsed = true;
            SyncPlatformHosts(); Business.Focus();
        }
        /// <summary>
        /// Capture keeps running behind the workspace, which the collector status reports as
        /// background.
        /// </summary>
        bool WorkspaceMode { get { return split.Panel1Collapsed; } }
        /// <summary>
        /// The handoff is already prepared, so the close goes through without prompts.
        /// </summary>
        internal void CloseForAutomaticUpdate()
        {
            closeApproved = true; exitRequested = true; captureTimer.Stop();
            BeginInvoke(new Action(Close));
        }

        private async Task WatchUpdateTicket()
        {
            // The token is copied first because UpdateToken is cleared once the commit is seen.
            var token = UpdateToken;
            UpdateProtocol.MarkHealthy(token);
            var deadline = DateTime.UtcNow.AddSeconds(65);
            while (DateTime.UtcNow < deadline && !IsDisposed)
            {
                // The abort file is checked first, so it wins if both ticket files exist.
                if (File.Exists(UpdatePaths.TicketFile(token, ".abort"))) break;
                if (File.Exists(UpdatePaths.TicketFile(token, ".committed")))
                {
                    // Only the text "show", after trimming, reveals the window; any other content
                    // closes it.
                    var show = UpdatePaths.ReadSmall(UpdatePaths.TicketFile(token, ".committed")).Trim() == "show";
                    UpdateToken = null;
                    if (show)
                    {
                        Enabled = true; ShowInTaskbar = true; Opacity = 1; trayIcon.Visible = true;
                        Show();
                    }
                    else
                    {
                        // Mono drops a close request for a disabled window, so the hidden
                        // window is enabled first; it stays unseen at opacity 0.
                        closeApproved = true; Enabled = true; Close();
                    }
                    return;
                }
                await Task.Delay(100);
            }
            // Reached on abort, on the 65-second timeout or on disposal, polling every 100 ms
            // until then.
            closeApproved = true; Enabled = true; Close();
        }

        internal async Task<bool> SafeForAutomaticUpdate()
        {
            // The cheap flag checks come first, so any sign of busy work returns false before a
            // page script runs.
            if (!Ready || closePending || closeApproved || !Enabled || !DesktopUpdater.IsWindowEnabled(Handle) || collecting || pollingComments || openingCollector || Collector.Pending > 0 || Collector.Comments.Pending > 0 || Collector.Finance.Pending > 0 || financialBusy || more.DropDown.Visible || Attendance.Busy) return false;
            if (Views.Count > 0)
            {
                if (!ConfirmedIdle || loadingPages.Count > 0 || recoveringBrowser || recoveringPages.Count > 0) return false;
                foreach (var view in Views.ToArray())
                {
                    if (view.IsDisposed || view.CoreWebView2 == null) return false;
                    // The script result must be exactly "true"; any exception counts as not ready.
                    try { if (await ReadPage(view, "document.readyState==='complete'&&!window.__beldetroPreviewDirty&&!(window.BeldetroLiveAssist&&window.BeldetroLiveAssist.isRunning())&&(!window.BeldetroLiveComments||window.BeldetroLiveComments.canReload())") != "true") return false; }
                    catch { return false; }
                }
                // These are checked again because they can change while the page scripts are
                // awaited.
                if (!ConfirmedIdle || Collector.Comments.Pending > 0) return false;
            }
            // Business is asked only when Attendance reports safe.
            return await Attendance.SafeForAutomaticUpdate() && await Business.SafeForAutomaticUpdate();
        }

        internal async Task<bool> UpdateNow()
        {
            if (closePending || closeApproved || !Ready || !Enabled) return false;
            // While this is set, repeat clicks and automatic update checks return false; the outer
            // finally clears it on every path.
            closePending = true;
            try
            {
                if (!Business.Confirm("即将更新并重启工作台。请先结束直播操作并保存工作；重启期间直播助手和采集会短暂停止。\n\n继续更新吗？")) return false;
                if (!await Business.ReadyForManualUpdate() || !await Attendance.ReadyForManualUpdate() || collecting || financialBusy || openingCollector)
                {
                    status.Text = "正在提交、下载或采集，请稍后再点“更新并重启”。";
                    return false;
                }
                foreach (var view in Views.ToArray()) if (view.CoreWebView2 != null && !await CanLeavePlatform(view)) return false;
                if (!await Attendance.CanLeave() || !await Business.CanLeaveEmbedded()) return false;
                // Input is blocked while Prepare runs, and the window is enabled again even if
                // Prepare throws.
                Enabled = false;
                bool prepared;
                try { prepared = await Updater.Prepare(true); }
                finally { Enabled = true; }
                if (!prepared) { status.Text = "更新尚未准备完成，当前窗口已保留，请稍后重试。"; return false; }
                CloseForAutomaticUpdate();
                return true;
            }
            finally { closePending = false; }
        }
    }
}
