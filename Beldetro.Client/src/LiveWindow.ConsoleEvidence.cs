/*
 * Tracks each console page's live, idle or ended evidence, chooses which page's state is mirrored
 * to the collector, and holds the checks that gate maintenance and page recovery.
 * PrepareMirrorSample passes every console sample through identity, state and comment-room
 * steps, then stores it in mirrorConsoleSources and consoleSamples. ReconcileMirrorRoom later
 * picks one fresh sample, and QueueMirrorStatus enqueues it at most once per observation time.
 * Many dictionaries keyed by the WebView2 instance share this state, so ClearConsoleEvidence and
 * InvalidatePage drop them together. Maintenance stops whenever CancelMaintenance bumps
 * maintenanceGeneration or accessUser changes, while RecoveryBudget rate-limits page recovery.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security;
using System.Text.RegularExpressions;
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
        /// Sets collectionHealth to a one-line summary, and the first matching case wins: paused
        /// capture, confirmed idle, a console page on the login path, screen pages awaiting login
        /// while cumulative sales are unavailable, no recognized room, and only then a list of
        /// missing figures.
        /// </summary>
        private void UpdateCollectionHealth()
        {
            if (!CaptureEnabled) { collectionHealth = "采集已暂停"; return; }
            if (ConfirmedIdle) { collectionHealth = "未开播 · 自动等待下次开播"; return; }
            var console = ConsolePage();
            if (console != null && SourcePath(console).StartsWith("/mpa/account/login", StringComparison.Ordinal))
            { collectionHealth = "请登录百应后继续采集"; return; }
            // This case needs both conditions: the cumulative sales figure must be unavailable,
            // and some not-yet-disposed view in loginRequired must sit under a /screen/ path.
            if (!Available("cumulative_sales_cents") && loginRequired.Any(v => !v.IsDisposed &&
                SourcePath(v).StartsWith("/screen/", StringComparison.Ordinal)))
            { collectionHealth = "罗盘采集页待恢复：完成登录或账号选择后，将自动接续当前场次"; return; }
            // Without a recognized room, no metric gaps are reported, because each later check is
            // tied to sourceRoom.
            if (sourceRoom.Length == 0) { collectionHealth = "等待识别本场直播"; return; }
            var names = new Dictionary<string, string> { { "cumulative_sales_cents","成交金额" },
                { "refund_cents","退款金额" }, { "ad_cost_cents","千川消耗" }, { "item_count","成交件数" },
                { "online_viewers","在线人数" }, { "new_followers","新增粉丝" }, { "uv_value_cents","UV价值" },
                { "conversion_rate_basis_points","成交转化率" }, { "avg_watch_seconds", "人均观看时长" } };
            // Each key that Available rejects contributes its display label to the missing list.
            var missing = names.Where(x => !Available(x.Key)).Select(x => x.Value).ToList();
            Dictionary<string, object> orderSource;
            // The order count is missing when the room has no order source, when that source is 30
            // seconds or more old, or when its live value is not a boxed boolean true. For
            // example, a sample taken 31 seconds ago, or one whose live value is the string
            // "true", adds the label.
            if (!orderSources.TryGetValue(sourceRoom, out orderSource) ||
                DateTime.UtcNow - (DateTime)orderSource["at"] > TimeSpan.FromSeconds(30) ||
                !object.Equals(orderSource["live"], true))
                missing.Add("订单数");
            // The comment area is required only once the collector is bound.
            if (Collector.Bound && string.IsNullOrEmpty(ActiveCommentPath)) missing.Add("评论区域");
            collectionHealth = missing.Count == 0
                ? "本场指标与评论来源已就绪" : "待补：" + string.Join("、", missing);
            Dictionary<string, object> diagnostic;
            // A diagnostic message is appended only when ad spend or refunds are missing and the
            // talent screen source has reported the same room within 30 seconds with a
            // metric_config that carries a message.
            if ((missing.Contains("千川消耗") || missing.Contains("退款金额")) &&
                recentSources.TryGetValue("/screen/live/talent", out diagnostic) &&
                Convert.ToString(diagnostic["room_id"]) == sourceRoom &&
                DateTime.UtcNow - (DateTime)diagnostic["at"] < TimeSpan.FromSeconds(30) &&
                diagnostic.TryGetValue("metric_config", out object config) &&
                config is Dictionary<string, object> configData &&
                configData.TryGetValue("message", out object message)
            ) collectionHealth += " · " + Convert.ToString(message);
        }

        /// <summary>
        /// Works on a copy, so the caller's dictionary is not changed. The order of steps matters:
        /// ObserveConsoleState reads this view's previous entry in consoleSamples, so the new
        /// sample must be stored only after it runs. SuppressEndedRoom must also follow
        /// ApplyConsoleIdentity, because only then is room_id the official one.
        /// </summary>
        private Dictionary<string, object> PrepareMirrorSample(
            WebView2 view,
            Dictionary<string, object> data)
        {
            var result = new Dictionary<string, object>(data);
            CollectionLogin(view, Convert.ToString(result["state"])); ApplyConsoleIdentity(view, result);
            ObserveConsoleState(view, result); SuppressEndedRoom(result); TrackCommentRoom(view, result);
            // The same stamped dictionary becomes this view's mirror candidate and its previous
            // sample for the next call.
            result["at"] = DateTime.UtcNow; mirrorConsoleSources[view] = result; consoleSamples[view] = result;
            return result;
        }

        /// <summary>
        /// Picks at most one console sample to mirror per call, in priority order: a live room that
        /// differs from sourceRoom, then end evidence for the current room, then the same live
        /// room, then any fresh sample whose room is not ending.
        /// </summary>
        private void ReconcileMirrorRoom()
        {
            // Pages that were disposed, removed from Views or navigated off the control path lose
            // their mirror entry and dedupe timestamp first.
            foreach (var view in mirrorConsoleSources.Keys.Where(v => v.IsDisposed ||
                     !Views.Contains(v) || SourcePath(v) != "/dashboard/live/control").ToArray())
            { mirrorConsoleSources.Remove(view); mirrorStatusQueued.Remove(view); }
            var fresh = consoleSamples.Where(p => FreshConsole(p.Key, p.Value)).ToArray();
            // A live candidate must be fresh, not historical, not ending, and have a 5 to 40 digit
            // room id. The latest started_at wins by ordinal string comparison. Ties go to
            // background tabs (0), then Current (1), then any other page (2).
            var live = fresh.Where(p => Convert.ToString(p.Value["state"]) == "live" &&
                !Historical(p.Value) && !RoomEnding(Convert.ToString(p.Value["room_id"])) &&
                Regex.IsMatch(Convert.ToString(p.Value["room_id"]), "^\\d{5,40}$"))
                .OrderByDescending(p => Convert.ToString(p.Value["started_at"]), StringComparer.Ordinal)
                .ThenBy(p => backgroundTabs.ContainsKey(p.Key) ? 0 : p.Key == Current ? 1 : 2).ToArray();
            // A live room that differs from sourceRoom takes over at once, before any end evidence
            // is considered.
            if (live.Length > 0 && Convert.ToString(live[0].Value["room_id"]) != sourceRoom)
            { CheckEnd(live[0].Key, live[0].Value); QueueMirrorStatus(live[0].Key, live[0].Value); return; }
            // If the current page has no live evidence, only explicit same-page strict IDLE may
            // stop the mirror. Stale endedRooms must never steal a healthy collector's status.
            foreach (var candidate in consoleEndEvidence
                .Where(p => FreshConsole(p.Key, p.Value))
                .OrderBy(p => backgroundTabs.ContainsKey(p.Key) ? 0 : 1).ToArray())
            {
                // End evidence counts only for the room already being tracked, or, while no room
                // is tracked, for a room already listed in endedRooms. Background tabs are checked
                // first.
                var room = Convert.ToString(candidate.Value["room_id"]);
                if (!(room == sourceRoom || (sourceRoom.Length == 0 && endedRooms.Contains(room))))
                    continue;
                CheckEnd(candidate.Key, candidate.Value); QueueMirrorStatus(candidate.Key, candidate.Value); return;
            }
            // No end evidence matched, so the live room that equals sourceRoom keeps being
            // mirrored.
            if (live.Length > 0) { CheckEnd(live[0].Key, live[0].Value); QueueMirrorStatus(live[0].Key, live[0].Value); return; }
            // This fallback mirrors idle or unrecognized samples without calling CheckEnd.
            var actionable = fresh.Where(p => !RoomEnding(Convert.ToString(p.Value["room_id"])))
                .OrderBy(p => backgroundTabs.ContainsKey(p.Key) ? 0 : 1).ToArray();
            if (actionable.Length > 0) QueueMirrorStatus(actionable[0].Key, actionable[0].Value);
        }

        /// <summary>
        /// A sample is fresh only if its view is still alive, listed and on the control path, and
        /// its age falls in the range from zero up to 30 seconds. A timestamp in the future gives a
        /// negative age and counts as stale.
        /// </summary>
        private bool FreshConsole(WebView2 view, Dictionary<string, object> data)
        { var age = DateTime.UtcNow - (DateTime)data["at"]; return !view.IsDisposed && Views.Contains(view) &&
              SourcePath(view) == "/dashboard/live/control" && age >= TimeSpan.Zero && age < TimeSpan.FromSeconds(30); }
        /// <summary>
        /// An empty room id is never ending. A room is ending if it is in endedRooms or if any
        /// fresh end evidence names it.
        /// </summary>
        private bool RoomEnding(string room)
        { return room.Length > 0 && (endedRooms.Contains(room) || consoleEndEvidence.Any(p =>
                  FreshConsole(p.Key, p.Value) && Convert.ToString(p.Value["room_id"]) == room)); }
        /// <summary>
        /// A live sample for an ending room is downgraded to unrecognized with empty metrics, so it
        /// cannot be mirrored as live again.
        /// </summary>
        private void SuppressEndedRoom(Dictionary<string, object> data)
        {
            if (Convert.ToString(data["state"]) != "live" ||
                !RoomEnding(Convert.ToString(data["room_id"]))) return;
            data["state"] = "unrecognized"; data["metrics"] = new Dictionary<string, object>();
        }
        /// <summary>
        /// A room identity is kept only if officialRooms has an entry for this view that was
        /// observed within the last 45 seconds and is not flagged empty. Otherwise the page's own
        /// room_id and started_at are discarded.
        /// </summary>
        private void ApplyConsoleIdentity(WebView2 view, Dictionary<string, object> data)
        {
            var raw = Convert.ToString(data["state"]);
            // A login-required sample drops every record of official identity for the view.
            if (raw == "needs_login") { officialRooms.Remove(view); officialRoomObserved.Remove(view);
                                        emptyOfficialRooms.Remove(view); emptyOfficialSince.Remove(view); return; }
            Dictionary<string, object> official; DateTime observed;
            // An observation time in the future counts as having no official identity.
            bool hasOfficial = officialRoomObserved.TryGetValue(view, out observed) &&
                DateTime.UtcNow >= observed && DateTime.UtcNow - observed < TimeSpan.FromSeconds(45);
            if (hasOfficial && !emptyOfficialRooms.Contains(view) && officialRooms.TryGetValue(view, out official))
            { data["room_id"] = official["room_id"]; data["started_at"] = official["started_at"]; }
            else
            {
                // Without official identity, a live state cannot stand. For example, an official
                // room seen 50 seconds ago fails the 45-second window, so room_id is cleared and
                // live becomes unrecognized.
                officialRooms.Remove(view); data["room_id"] = ""; data["started_at"] = "";
                if (raw == "live") data["state"] = "unrecognized";
                // An official source that has stayed empty for at least 20 seconds, while still
                // inside the 45-second window, turns the sample into idle with cleared metrics.
                // For example, emptiness seen 25 seconds ago gives idle, and 10 seconds ago gives
                // unrecognized.
                if (hasOfficial && emptyOfficialRooms.Contains(view) &&
                    emptyOfficialSince.TryGetValue(view, out DateTime emptyAt) &&
                    DateTime.UtcNow - emptyAt >= TimeSpan.FromSeconds(20))
                {
                    data["state"] = "idle"; raw = "idle"; data["metrics"] = new Dictionary<string, object>();
                }
            }
            // WebView2 visibility can briefly change the SPA DOM between room-only and room-less.
            // Preserve the explicit room binding only for this evidence-bearing body placeholder.
            if (raw == "idle" && string.IsNullOrEmpty(Convert.ToString(data["room_id"])) &&
                consoleSeenLive.TryGetValue(view, out string lastLive)) data["room_id"] = lastLive;
        }

        /// <summary>
        /// Turns successive samples from one view into end evidence. A missing or stale previous
        /// sample resets the idle tracking first, so old evidence never pairs with a new sample.
        /// </summary>
        private void ObserveConsoleState(WebView2 view, Dictionary<string, object> data)
        {
            Dictionary<string, object> oldData;
            if (!consoleSamples.TryGetValue(view, out oldData) || !FreshConsole(view, oldData))
            { idleStarted.Remove(view); idleReads.Remove(view); consoleEndEvidence.Remove(view); }
            string state = Convert.ToString(data["state"]), room = Convert.ToString(data["room_id"]);
            // A valid live room that is not already ended becomes the view's last-seen live room,
            // and any pending end evidence is withdrawn.
            if (state == "live" && Regex.IsMatch(room, "^\\d{5,40}$") && !endedRooms.Contains(room))
            { consoleSeenLive[view] = room; consoleEndEvidence.Remove(view); idleStarted.Remove(view); return; }
            string seen;
            // Idle counts as end evidence only when the same view last saw this exact room live.
            // ApplyConsoleIdentity fills a room-less idle sample from consoleSeenLive, which lets
            // this match succeed.
            if (state == "idle" && consoleSeenLive.TryGetValue(view, out seen) && seen == room)
            {
                lastLiveRoom[view] = seen; var evidence = new Dictionary<string, object>(data);
                evidence["at"] = DateTime.UtcNow; consoleEndEvidence[view] = evidence; return;
            }
            // Any other state, such as unrecognized or idle for a different room, clears the end
            // evidence.
            consoleEndEvidence.Remove(view); idleStarted.Remove(view);
        }

        /// <summary>
        /// Forgets every per-view console record but leaves the view itself and its tabs in place.
        /// </summary>
        private void ClearConsoleEvidence(WebView2 view)
        {
            officialRooms.Remove(view); officialRoomObserved.Remove(view);
            emptyOfficialRooms.Remove(view); emptyOfficialSince.Remove(view);
            consoleSeenLive.Remove(view); consoleEndEvidence.Remove(view); idleStarted.Remove(view);
            mirrorConsoleSources.Remove(view); mirrorStatusQueued.Remove(view); lastLiveRoom.Remove(view);
            idleReads.Remove(view); consoleSamples.Remove(view);
        }

        /// <summary>
        /// Besides the per-view records, forgets all ended rooms and every recovery budget.
        /// </summary>
        private void ResetConsoleEvidence()
        {
            foreach (var view in Views.ToArray()) ClearConsoleEvidence(view);
            endedRooms.Clear(); pageRecoveries.Clear();
        }

        /// <summary>
        /// Never enqueues live for an ending room. Each view is deduplicated by observation time: a
        /// sample whose at is not later than the last queued one is skipped, so calling again with
        /// the same sample does nothing.
        /// </summary>
        private void QueueMirrorStatus(WebView2 view, Dictionary<string, object> data)
        {
            if (Convert.ToString(data["state"]) == "live" && RoomEnding(Convert.ToString(data["room_id"]))) return;
            var observedAt = (DateTime)data["at"];
            if (mirrorStatusQueued.TryGetValue(view, out DateTime queuedAt) && observedAt <= queuedAt) return;
            Collector.Enqueue(new Dictionary<string, object> {
                { "state", data["state"] }, { "path", "/dashboard/live/control" },
                { "room_id", data["room_id"] }, { "started_at", data["started_at"] },
                // Clearing metrics here would erase restored offline fields; the background
                // tab must only advance the lifecycle/boundary state without inventing data.
                { "metrics", backgroundTabs.ContainsKey(view) ? data["metrics"] : new Dictionary<string, object>() }
            });
            // The timestamp is recorded only after Enqueue returns, so a failed enqueue leaves the
            // next attempt free.
            mirrorStatusQueued[view] = observedAt;
        }

        /// <summary>
        /// First prefers the recentSources entry for the control path if it is under 30 seconds
        /// old, live, not ending and has a valid id. Otherwise it falls back to a fresh live mirror
        /// sample whose room equals sourceRoom.
        /// </summary>
        private bool TryLiveConsoleEvidence(out Dictionary<string, object> data)
        {
            if (recentSources.TryGetValue("/dashboard/live/control", out data) &&
                DateTime.UtcNow - (DateTime)data["at"] < TimeSpan.FromSeconds(30) &&
                Convert.ToString(data["state"]) == "live" && !RoomEnding(Convert.ToString(data["room_id"])) &&
                Regex.IsMatch(Convert.ToString(data["room_id"]), "^\\d{5,40}$")) return true;
            data = mirrorConsoleSources.Where(p => !p.Key.IsDisposed && Views.Contains(p.Key) &&
                SourcePath(p.Key) == "/dashboard/live/control" &&
                DateTime.UtcNow - (DateTime)p.Value["at"] < TimeSpan.FromSeconds(30) &&
                Convert.ToString(p.Value["state"]) == "live" &&
                Convert.ToString(p.Value["room_id"]) == sourceRoom)
                .Select(p => p.Value).FirstOrDefault();
            // No matching mirror sample leaves data null, which returns false.
            return data != null && !RoomEnding(Convert.ToString(data["room_id"]));
        }

        /// <summary>
        /// A view is bound to a comment room only on comment-source paths with a live,
        /// non-historical sample and a valid room id. Each bound room is also added to the view's
        /// known-room set, which this method never shrinks.
        /// </summary>
        private void TrackCommentRoom(WebView2 view, Dictionary<string, object> data)
        {
            var room = Convert.ToString(data["room_id"]); var path = Convert.ToString(data["path"]);
            if (CommentOutbox.Source(path) && Convert.ToString(data["state"]) == "live" &&
                !Historical(data) && Regex.IsMatch(room, "^\\d{5,40}$"))
            {
                commentRooms[view] = room;
                HashSet<string> rooms; if (!commentKnownRooms.TryGetValue(view, out rooms)) commentKnownRooms[view] = rooms = new HashSet<string>();
                rooms.Add(room);
                return;
            }
            // Once the same SPA proves it left an already-observed live room, keep that room for
            // reconnect; never infer one room from its presence in unrelated URLs.
            commentRooms.Remove(view);
        }

        /// <summary>
        /// Gates every maintenance step: the form must be alive, live mode allowed, capture
        /// enabled, the collector bound and the browser environment created.
        /// </summary>
        private bool MaintenanceAllowed
        {
            get { return !IsDisposed && LiveAllowed && CaptureEnabled && Collector.Bound &&
                         platformEnvironment != null; }
        }
        /// <summary>
        /// generation and user are captured when a tick starts. A cancel or a change of user
        /// between awaits makes the tick stale.
        /// </summary>
        private bool MaintenanceCurrent(int generation, string user)
        {
            return MaintenanceAllowed && generation == maintenanceGeneration && user == accessUser;
        }
        /// <summary>
        /// True only for a control-path page that is shown as a tab rather than hosted as a
        /// background page, while a console page exists.
        /// </summary>
        private bool VisibleConsoleMirror(WebView2 view)
        {
            return SourcePath(view) == "/dashboard/live/control" && !backgroundTabs.ContainsKey(view) &&
                   ConsolePage() != null;
        }
        /// <summary>
        /// Sliding 15-minute window that allows at most three recoveries per key, and only allowed
        /// attempts are recorded. For example, recoveries at minutes 0, 5 and 10 block an attempt
        /// at minute 12, and at minute 16 the first one has expired, so a fourth is allowed.
        /// </summary>
        private bool RecoveryBudget(string key)
        {
            List<DateTime> items; if (!pageRecoveries.TryGetValue(key, out items)) pageRecoveries[key] = items = new List<DateTime>();
            items.RemoveAll(t => DateTime.UtcNow - t > TimeSpan.FromMinutes(15));
            if (items.Count >= 3) { status.Text = "页面连续异常，已停止自动重试；请稍后刷新该页面。其他页面继续运行。"; return false; }
            items.Add(DateTime.UtcNow); return true;
        }
        /// <summary>
        /// recentSources is keyed by path, so the entry for the path this page was showing is
        /// dropped along with the page's scripts and evidence. When this is the current view, epoch
        /// advances and capture is cleared.
        /// </summary>
        private void InvalidatePage(WebView2 view)
        {
            var oldPath = SourcePath(view); scripts.Forget(view); ClearConsoleEvidence(view);
            screenMetrics.Remove(view); commentRooms.Remove(view); commentKnownRooms.Remove(view);
            loadingPages.Remove(view); recentSources.Remove(oldPath);
            if (view == Current) { epoch++; ClearCapture("页面异常，正在恢复；恢复后请手动重新开始讲解"); }
        }
        /// <summary>
        /// After invalidation, the view is removed from every tracking map and its background or
        /// platform tab. The view is disposed only after it leaves Views. A platform tab is matched
        /// by reference to its Tag.
        /// </summary>
        private void RemoveBrokenPage(WebView2 view)
        {
            InvalidatePage(view); sourceTargets.Remove(view); loginRequired.Remove(view);
            requestedPages.Remove(view); refreshedPages.Remove(view);
            TabPage background; if (backgroundTabs.TryGetValue(view, out background))
            { backgroundTabs.Remove(view); collectorHost.Controls.Remove(view); background.Dispose(); }
            foreach (TabPage tab in Platforms.TabPages) if (tab.Tag == view)
            { Platforms.TabPages.Remove(tab); tab.Dispose(); break; }
            Views.Remove(view); view.Dispose();
        }
        /// <summary>
        /// Bumping the generation makes a running tick stop at its next checkpoint. The financial
        /// view's scripts are forgotten before the view is detached and disposed.
        /// </summary>
        private void CancelMaintenance()
        {
            maintenanceGeneration++;
            if (financialView != null) { scripts.Forget(financialView); collectorHost.Controls.Remove(financialView); financialView.Dispose(); financialView = null; }
            foreach (var view in refreshedPages.Keys.Where(v => v.IsDisposed).ToArray()) { refreshedPages.Remove(view); loadingPages.Remove(view); }
        }
    }
}
