/*
 * Reads viewer comments out of embedded WebView2 pages, hands them to the collector and fills the
 * live sales, order and viewer figures. PollComments loads an injected script and takes a snapshot
 * from each known capture page. It ranks the accepted snapshots to pick one active comment view,
 * passes every snapshot to Collector.Comments.Receive, then acknowledges the returned entries back
 * into each page and tells the page whether it is selected. The fields activeCommentView and
 * ActiveCommentPath are shared with DeselectCommentPages, which clears them and deselects every page.
 * CollectLiveRooms fills the labels from the first accepted source and sends the same sample to
 * fresh control tabs.
 */
using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Reflection;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;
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
        /// Runs fire-and-forget. Every page is told it is not selected, and a failure on one view
        /// is swallowed so the remaining views are still reached.
        /// </summary>
        public async void DeselectCommentPages()
        {
            ActiveCommentPath = "";
            activeCommentView = null;
            foreach (var commented in Views.ToArray())
                try
                {
                    if (commented.IsDisposed || commented.CoreWebView2 == null) continue;
                    await ReadPage(commented, "window.BeldetroLiveComments&&window.BeldetroLiveComments.select(false)");
                }
                catch {}
        }

        /// <summary>
        /// The views shown as tabs, in tab order; background views are not in it.
        /// </summary>
        List<WebView2> VisibleViews => Platforms.TabPages.Cast<TabPage>().Select(t => t.Tag as WebView2).Where(v => v != null).ToList();

        async Task PollComments()
        {
            // The pollingComments flag is cleared only in the finally block, so a poll that starts
            // while another is awaiting a page returns here.
            if (IsDisposed || pollingComments || !Ready || !LiveAllowed || !CaptureEnabled || !Collector.Bound) return;
            pollingComments = true;
            try
            {
                // The script is read from the embedded resource once and cached, but the whole
                // script is sent again ahead of every snapshot call.
                if (commentsScript == null) using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("live-comments.js")) using (var reader = new StreamReader(stream)) commentsScript = reader.ReadToEnd();
                var snapshots = new Dictionary<WebView2, Dictionary<string, object>>();
                // Covers views that have known rooms and views that have a current room, visited
                // in their Visible order.
                var knownViews = commentKnownRooms.Keys.Union(commentRooms.Keys);
                foreach (var view in knownViews.OrderBy(value => VisibleViews.IndexOf(value)).ToArray())
                {
                    commentRooms.TryGetValue(view, out string room);
                    string source = view.IsDisposed || view.CoreWebView2 == null ? "" : view.CoreWebView2.Source;
                    if (!IsCapturePage(source) || !CommentOutbox.Source(SourcePath(view))) continue;
                    try
                    {
                        string payload = await ReadPage(view, commentsScript + "\n;window.BeldetroLiveComments&&window.BeldetroLiveComments.snapshot(" + json.Serialize(room ?? "") + ");");
                        // The state is checked again after the await, because capture may have
                        // been switched off, the view disposed or the page navigated away while it
                        // was read. Payloads over 65,536 characters are dropped.
                        if (!LiveAllowed || !CaptureEnabled || view.IsDisposed || view.CoreWebView2.Source != source || payload == "null" || payload.Length > 64 * 1024) continue;
                        var result = json.Deserialize<Dictionary<string, object>>(payload);
                        // A snapshot counts only if its source_path matches the view's current
                        // path and its room_id is one of the rooms recorded for that view.
                        if (result == null || !result.ContainsKey("ready") || !(result["ready"] is bool) || !result.ContainsKey("events") || !result.ContainsKey("room_id") || !result.ContainsKey("source_path") || Convert.ToString(result["source_path"]) != SourcePath(view) || !commentKnownRooms.TryGetValue(view, out HashSet<string> knownRooms) || !knownRooms.Contains(Convert.ToString(result["room_id"]))) continue;
                        snapshots[view] = result;
                    }
                    catch {}
                }
                // The first key adds two penalties, so a visible view that is already active
                // scores 0 and a hidden, inactive one scores 2. Ties go to pages with dom_ready
                // and active both true (the constant +1 does not change the order), then to the
                // live control path.
                WebView2 selected = snapshots
                    .Where(candidate => LiveAllowed && CaptureEnabled)
                    .OrderBy(candidate => (VisibleViews.IndexOf(candidate.Key) >= 0 ? 0 : 1) + (candidate.Key == activeCommentView ? 0 : 1))
                    .ThenBy(candidate => ((bool)candidate.Value["dom_ready"] ? 0 : 1) + ((bool)candidate.Value["active"] ? 0 : 1) + 1)
                    .ThenBy(candidate => SourcePath(candidate.Key) == "/dashboard/live/control" ? 0 : 1)
                    .Select(candidate => candidate.Key)
                    .FirstOrDefault();
                activeCommentView = selected;
                ActiveCommentPath = selected == null ? "" : SourcePath(selected);
                if (selected == null)
                {
                    Collector.Comments.Pause();
                    // Only the first poll without a source stamps the time, so the value marks
                    // when the outage began.
                    if (commentUnavailableSince == DateTime.MinValue) commentUnavailableSince = DateTime.UtcNow;
                }
                else
                {
                    commentUnavailableSince = DateTime.MinValue;
                    Collector.Comments.Health(sourceRoom, ActiveCommentPath, true);
                }
                foreach (var item in snapshots)
                {
                    if (!LiveAllowed || !CaptureEnabled) break;
                    var view = item.Key;
                    try
                    {
                        // If Receive throws, no ack is sent, so the page keeps its buffered
                        // comments and offers them again on the next poll.
                        string[] comments = Collector.Comments.Receive(item.Value);
                        await ReadPage(view, "window.BeldetroLiveComments&&(window.BeldetroLiveComments.ack(" + json.Serialize(comments) + "),window.BeldetroLiveComments.select(" + (view == selected ? "true" : "false") + "));");
                        if (object.Equals(item.Value["overflow"], true)) Collector.Comments.Error = "页面评论待传已满，请检查采集连接。";
                    }
                    catch (Exception error) { Collector.Comments.Error = error is InvalidOperationException ? error.Message : "评论未保存，页面缓存保留，将重试。"; }
                }
                // RememberSourceRoom runs on every poll for as long as no comment source is
                // available.
                if (commentUnavailableSince != DateTime.MinValue) await RememberSourceRoom();
            }
            catch { Collector.Comments.Error = "评论采集暂未就绪，将自动重试。"; }
            finally { pollingComments = false; }
            // Runs after the flag is released and outside the try, so a flush also follows a
            // failed poll and its exceptions reach the caller.
            if (LiveAllowed && CaptureEnabled) await Collector.FlushComments();
        }

        async Task CollectLiveRooms()
        {
            if (!CaptureEnabled) return;
            // Mirror console entries are kept only while fresh, live and for sourceRoom.
            Dictionary<string, object>[] trusted = CurrentSources().Concat(mirrorConsoleSources.Where(p =>
                FreshConsole(p.Key, p.Value) && Convert.ToString(p.Value["state"]) == "live" && Convert.ToString(p.Value["room_id"]) == sourceRoom).Select(p => p.Value)).ToArray();
            // With no accepted source the labels keep their previous values.
            if (trusted.Length == 0) return;
            var sample = DisplaySample(trusted[0]);
            var metrics = (Dictionary<string, object>)sample["metrics"];
            Sales.Text = FormatMetric(metrics, "cumulative_sales_cents", true);
            Orders.Text = FormatMetric(metrics, "transaction_count", false);
            Viewers.Text = FormatMetric(metrics, "online_viewers", false);
            CaptureStatus.Text = "直播中 · 后台统一采集";
            captureHint.Text = "切换标签或查看业务工作台，采集和已启动的讲解继续运行。";

            foreach (var view in Views.ToArray())
            {
                // Only foreground control tabs are updated, and only when their console sample is
                // for sourceRoom and FreshConsole accepts it. A failed publish is ignored for that
                // tab.
                if (view.IsDisposed || backgroundTabs.ContainsKey(view) || SourcePath(view) != "/dashboard/live/control" || !consoleSamples.TryGetValue(view, out Dictionary<string, object> source) || Convert.ToString(source["room_id"]) != sourceRoom || !FreshConsole(view, source)) continue;
                try { await PublishAssist(view, sample); }
                catch { }
            }
        }
    }
}
