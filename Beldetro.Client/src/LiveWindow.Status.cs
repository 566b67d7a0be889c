/*
 * Keeps the live-collection status bar current, decides whether the window may close, and keeps a
 * capped set of embedded pages pointed at the pages that collect room metrics.
 * ReportCollectionStatus reads the collector's state into the status text and pushes a status
 * object into the business page's script context. SyncCollectionPages and RememberSourceRoom
 * open the console and screen pages and record each new view's URL in sourceTargets, which
 * RestoreCollectionTarget later uses to navigate a view back. The closing handler cancels the
 * first close, runs the leave checks asynchronously, then closes again with closeApproved set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace Beldetro.Client
{
    internal sealed partial class LiveWindow:Form
    {
        async Task ReportCollectionStatus()
        {
            // When live collection is not allowed, the status bar is hidden and nothing below
            // runs.
            Collector.Diagnostics(recentSources,collectionHealth,ActiveCommentPath);if(IsDisposed)return;uploadStatus.Visible=LiveAllowed;
            if(!LiveAllowed)return;
            // Each undisposed view contributes "console" for the live control path, "screen" when
            // ScreenMetrics recognizes its path, or an empty string that is dropped. Distinct
            // keeps one of each, so two screen tabs and one console tab yield two entries.
            var workspaceSources=Views.Where(v=>!v.IsDisposed).Select(v=>SourcePath(v)=="/dashboard/live/control"?"console":ScreenMetrics.IsScreen(SourcePath(v))?"screen":"").Where(p=>p.Length>0).Distinct().ToArray();
            Collector.ReportHealth(CaptureEnabled&&Views.Count>0,collectionHealth,ActiveCommentPath,workspaceSources,PlatformState,ScreenDiagnostic,Updater==null?"":Updater.Phase);
            uploadStatus.Text=Collector.Bound?Collector.Account+" · 待传 "+Collector.Pending+" 条"+(Collector.Error.Length>0?" · "+Collector.Error:(Collector.LastUpload.Length>0?" · 已上传":" · 等待采集")):"直播采集尚未连接 · 点击顶部“连接采集”";
            if(Collector.Bound)uploadStatus.Text+=" · "+refreshStatus+" · "+Collector.Finance.Progress+(Collector.Finance.Pending>0?" · 退款待传 "+Collector.Finance.Pending:"")+(Collector.Finance.Error.Length>0?" · "+Collector.Finance.Error:"");
            if(Collector.Bound)uploadStatus.Text+=" · 评论待传 "+Collector.Comments.Pending+(Collector.Comments.Error.Length>0?" · "+Collector.Comments.Error:"")+(collectionHealth.Length>0?" · "+collectionHealth:"");
            if(Business.Ready&&Policy.IsBusiness(Business.Browser.CoreWebView2.Source,Business.BusinessOrigin))
            {
            // The script does nothing unless the page origin equals BusinessOrigin. It publishes
            // the native status as window.__beldetroNativeCollector, replacing it with an error
            // object when the permission request fails or when the status names a device_id that
            // is not among the account's active devices.
            string script="(async()=>{if(location.origin!=="+json.Serialize(Business.BusinessOrigin)+")return;const r=await fetch('/api/room-collector/view',{credentials:'same-origin',cache:'no-store',headers:{'X-Workspace-Module':'live'}});if(!r.ok){window.__beldetroNativeCollector={ok:false,desktop:true,error:'当前账号没有直播采集权限'};return;}const allowed=await r.json(),s="+json.Serialize(Collector.Status(CaptureEnabled&&Views.Count>0,WorkspaceMode))+";window.__beldetroNativeCollector=s.device_id&&!(allowed.devices||[]).some(d=>d.active&&Number(d.id)===Number(s.device_id))?{ok:false,desktop:true,error:'本机连接的直播间不属于当前账号'}:s;})()";
            // A failed page probe is ignored so it cannot break the refresh cycle.
            try{await ReadPage(Business.Browser,script);}catch{}
            }
        }
        /// <summary>
        /// dirty starts true, so an unreadable page still prompts. The method returns true for a
        /// clean page, and otherwise only when OK is chosen. Cancel is the default button.
        /// </summary>
        async Task<bool> NeedsProtectedClose(WebView2 view)
        {bool dirty=true;try{string v=await ReadPage(view,"Boolean(window.__beldetroPreviewDirty || (window.BeldetroLiveAssist&&window.BeldetroLiveAssist.isRunning()))");dirty=v=="true";}catch{}if(!dirty)return true;return MessageBox.Show(this,"此页面有输入过的内容或正在运行直播助手。关闭会停止本页助手，请确认已保存后再离开。","关闭页面",MessageBoxButtons.OKCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.OK;}
        async void AskCloseLiveWindow(FormClosingEventArgs e)
        {
            // WebView2 recommends not running its nested message loop from the
            // native WM_QUERYENDSESSION handler.
            if(closeApproved||e.CloseReason==CloseReason.WindowsShutDown||e.CloseReason==CloseReason.TaskManagerClosing)return;
            // A plain user close while the tray icon is visible only hides the window.
            if(e.CloseReason==CloseReason.UserClosing&&!exitRequested&&trayIcon.Visible){e.Cancel=true;Hide();return;}
            // The close is always cancelled first because the checks below await. On success,
            // Close is posted again, and closeApproved lets that second call through at the top.
            e.Cancel=true;
            // Repeated close requests are dropped while the checks are still awaiting.
            if(closePending)return;
            closePending=true;
            try
            {
                // Any refusal leaves the window open, and the finally block resets exitRequested.
                foreach(var view in Views.ToArray())if(view.CoreWebView2!=null&&!await CanLeavePlatform(view))return;
                if(!await Attendance.CanLeave())return;
                if(!await Business.CanLeaveEmbedded())return;
                if(!await ConfirmCloseCapture())return;
                Enabled=false;
                // Input stays blocked during Prepare and is re-enabled even if Prepare throws.
                try{await Updater.Prepare(false);}finally{Enabled=true;}
                // BeginInvoke runs Close after the current closing event has returned.
                closeApproved=true;BeginInvoke(new Action(Close));
            }
            finally{closePending=false;if(!closeApproved)exitRequested=false;}
        }
        async Task RestoreCollectionTarget(WebView2 view)
        {
            string target;Uri current,wanted;DateTime lastRestore;
            // Only views that have a recorded target and are not loading can be restored.
            if(view==null||view.IsDisposed||view.CoreWebView2==null||loadingPages.Contains(view)||!sourceTargets.TryGetValue(view,out target))return;
            // The view is navigated back only when it is on the target's host but showing a
            // different page key.
            if(!Uri.TryCreate(view.CoreWebView2.Source,UriKind.Absolute,out current)||!Uri.TryCreate(target,UriKind.Absolute,out wanted)||current.Host!=wanted.Host||PageKey(current.AbsoluteUri)==PageKey(target))return;
            if(current.AbsolutePath.IndexOf("login",StringComparison.OrdinalIgnoreCase)>=0||current.AbsolutePath.IndexOf("passport",StringComparison.OrdinalIgnoreCase)>=0)return;
            // Limits each view to one restore per 30 seconds. A view restored at t=0 is skipped
            // until t=30s.
            if(targetRestoreAt.TryGetValue(view,out lastRestore)&&DateTime.UtcNow-lastRestore<TimeSpan.FromSeconds(30))return;
            // The page must be fully loaded, have no unsaved preview or focused input, and show
            // none of the login or account-mismatch phrases.
            string ready=await ReadPage(view,"document.readyState==='complete'&&!window.__beldetroPreviewDirty&&!document.activeElement?.matches('input,textarea,select,[contenteditable=true]')&&!/扫码登录|手机号登录|登录已过期|重新登录|账号不符合|帐号不符合|账号不匹配|账号类型不支持/.test(document.body?.innerText||'')");
            // These conditions are checked again because the view or capture state may have
            // changed during the await.
            if(ready!="true"||view.IsDisposed||!CaptureEnabled)return;
            targetRestoreAt[view]=DateTime.UtcNow;
            // Login records for this view and host are cleared because the view is leaving that
            // page.
            loginRequired.Remove(view);
            shownLoginHosts.Remove(current.Host);
            view.CoreWebView2.Navigate(target);
            status.Text="已返回本场直播大屏，正在补采成交等指标。";
        }
        async Task EnsureCollectionPage(string url)
        {
            var existing=CollectionPage(url);
            if(existing!=null){await RestoreCollectionTarget(existing);return;}
            // At eight views, no further collection page is opened.
            if(Views.Count>=8)return;
            var next=await AddPlatform(url,false,true);sourceTargets[next]=url;
        }
        async Task SyncCollectionPages()
        {
            if(!Collector.Bound||!LiveAllowed||!CaptureEnabled||openingConsole||platformEnvironment==null||ConsolePage()!=null)return;
            if(Views.Count>=8){collectionHealth="采集页不足，请关闭不需要的标签";return;}
            // openingConsole stops a second console page from opening while AddPlatform awaits.
            openingConsole=true;try{var next=await AddPlatform(ConsoleUrl,false,true);sourceTargets[next]=ConsoleUrl;}
            catch{collectionHealth="中控采集页暂未打开，将自动重试";} finally{openingConsole=false;}
        }
        async Task RememberSourceRoom()
        {
            if(IsDisposed||!LiveAllowed||!CaptureEnabled||openingCollector)return;
            // Room ids must be 5 to 40 digits, so "1234" is skipped.
            var room=Regex.IsMatch(sourceRoom,"^\\d{5,40}$")?sourceRoom:null;
            if(room==null)return;openingCollector=true;
            try{
                DisposeScreens(room);
                string liveUrl="https://compass.jinritemai.com/screen/live/talent?live_room_id="+room;await EnsureCollectionPage(liveUrl);
                // sourceRoom may have changed while EnsureCollectionPage awaited.
                if(sourceRoom!=room||!LiveAllowed||!CaptureEnabled)return;
                // The anchor page is opened when the room has been known for more than 20 seconds
                // and any listed metric is not yet released. It is also opened when comments have
                // been unavailable for more than 3 seconds while bound, where MinValue means
                // comments were never unavailable.
                bool missingMetric=DateTime.UtcNow-sourceRoomAt>TimeSpan.FromSeconds(20)&&new[]{"cumulative_sales_cents","item_count","online_viewers","new_followers","uv_value_cents","conversion_rate_basis_points","avg_watch_seconds"}.Any(f=>!Available(f));
                bool commentsMissing=Collector.Bound&&commentUnavailableSince!=DateTime.MinValue&&DateTime.UtcNow-commentUnavailableSince>TimeSpan.FromSeconds(3);
                string anchorUrl="https://compass.jinritemai.com/screen/anchor/talent?live_room_id="+room;
                if(missingMetric||commentsMissing)await EnsureCollectionPage(anchorUrl);
            }catch{collectionHealth="所需采集页未就绪，将自动重试";}finally{openingCollector=false;}
        }
    }
}
