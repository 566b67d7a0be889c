/*
 * Turns page readings from the embedded browser pages into one reconciled sample per page path,
 * and decides from those samples whether the shop is live, idle or waiting for login.
 * PrepareSample merges console identity, cached screen metrics, live console evidence and order
 * snapshots into each reading, then stores a time-stamped copy in recentSources, and also in
 * consoleSamples for the console page. CurrentSources, ConfirmedIdle and PlatformState read those
 * stored samples, and PublishStatus reports the result to the backend. CheckEnd follows the
 * console page's room from live to idle and reminds staff once when the stream ends. The login and
 * dispose methods move pages between visible tabs and the hidden collector host, and they clear
 * every per-view map before a page is disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Beldetro.Client {
internal sealed partial class LiveWindow : Form {
    /// <summary>
    /// The data keys "path", "state", "room_id" and "metrics" are indexed directly, so a missing
    /// key throws. Login state is recorded first. A page that needs login loses its cached room and
    /// screen metrics, and a console page that needs login also clears the order sources. State is
    /// read again after SuppressEndedRoom because the console steps can change it.
    /// </summary>
    private void PrepareSample(WebView2 view,Dictionary<string,object>data){string path=Convert.ToString(data["path"]),state=Convert.ToString(data["state"]);CollectionLogin(view,state);if(state=="needs_login"){officialRooms.Remove(view);screenMetrics.Remove(view);if(path=="/dashboard/live/control")orderSources.Clear();}if(path=="/dashboard/live/control"){ApplyConsoleIdentity(view,data);ObserveConsoleState(view,data);SuppressEndedRoom(data);state=Convert.ToString(data["state"]);}
                // ReadOrderSnapshot ignores a snapshot whose "at" is missing or more than 30
                // seconds from now. It rebuilds orderSources from scratch and leaves it empty once
                // there are more than 50 rows. It skips rows with a room id that is not 5–40
                // digits, a malformed start minute, a non-bool live flag, or orders that are
                // negative, fractional or too large. A transaction count is queued only for the
                // live row that matches this sample's room and start minute, and only once per
                // room and snapshot time.
                if(path=="/dashboard/live/control"&&state!="needs_login")ReadOrderSnapshot(data);
                // Cached screen metrics apply only to the same room. An ended room becomes an idle
                // historical preview with its stored start time and no viewer count. Otherwise the
                // cached figures replace the page's own only when the state is not idle and the
                // cache is under 30 seconds old. For example, a cache taken at 12:00:00 is not
                // used for a reading at 12:00:31.
                if(state!="needs_login"&&ScreenMetrics.IsScreen(path)&&screenMetrics.TryGetValue(view,out var m)&&m.Room==Convert.ToString(data["room_id"])){data["screen_read"]=m.Diagnostic;if(m.Ended){data["historical"]=true;data["preview_only"]=true;data["state"]="idle";data["started_at"]=m.Started;}var dm=(Dictionary<string,object>)data["metrics"];if(m.Ended||(state!="idle"&&DateTime.UtcNow-m.At<TimeSpan.FromSeconds(30)))foreach(var v in m.CurrentMetrics())dm[v.Key]=v.Value;if(m.Ended)dm["online_viewers"]=null;}
                // A screen page for the room named in fresh live console evidence takes that
                // evidence's start time, and an unrecognized state on that page is promoted to
                // live.
                if(!Historical(data)&&ScreenMetrics.IsScreen(path)&&TryLiveConsoleEvidence(out var ev)&&Convert.ToString(ev["room_id"])==Convert.ToString(data["room_id"])){if(state=="unrecognized")data["state"]="live";if(ev.ContainsKey("started_at"))data["started_at"]=ev["started_at"];}
                // A screen page reading live counts as logged in, which clears any pending login
                // for that view.
                if(ScreenMetrics.IsScreen(path)&&Convert.ToString(data["state"])=="live")CollectionLogin(view,"live");
                // The stored sample is a shallow copy, so the metrics dictionary is shared with
                // data. One sample is kept per path, so a later reading of the same path replaces
                // it. The "at" stamp drives the 30-second window in CurrentSources.
                if(Convert.ToString(data["state"])!="live")((Dictionary<string,object>)data["metrics"])["online_viewers"]=null;if(!Historical(data))SuppressEndedRoom(data);TrackCommentRoom(view,data);var sample=new Dictionary<string,object>(data);sample["at"]=DateTime.UtcNow;recentSources[path]=sample;if(path=="/dashboard/live/control")consoleSamples[view]=sample;
    }void ReadOrderSnapshot(Dictionary<string,object>data){if(!data.TryGetValue("order_snapshot",out var source)||source is not Dictionary<string,object>s)return;if(!s.ContainsKey("at")||!DateTime.TryParse(Convert.ToString(s["at"]),CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out var at)||Math.Abs((DateTime.UtcNow-at).TotalSeconds)>30)return;if(!((s.ContainsKey("rows")?s["rows"]as IEnumerable:null) is IEnumerable rows))return;orderSources.Clear();int read=0;foreach(var r in rows){if(++read>50){orderSources.Clear();return;}if(r is not Dictionary<string,object>d||!d.ContainsKey("room_id")||!d.ContainsKey("started_minute")||!d.ContainsKey("live")||!d.ContainsKey("orders"))continue;var room=Convert.ToString(d["room_id"]);var minute=Convert.ToString(d["started_minute"]);if(!Regex.IsMatch(room,@"^\d{5,40}$")||!Regex.IsMatch(minute,@"^20\d{2}-\d{2}-\d{2} \d{2}:\d{2}$")||d["live"] is not bool||!decimal.TryParse(Convert.ToString(d["orders"],CultureInfo.InvariantCulture),NumberStyles.Number,CultureInfo.InvariantCulture,out var orders)||orders<0||orders!=decimal.Truncate(orders)||orders>9007199254740991m)continue;var row=new Dictionary<string,object>(d);row["at"]=at;orderSources[room]=row;string key=room+"|"+at.ToString("o");if(key!=lastOrderQueued&&Convert.ToString(data["state"])=="live"&&(bool)d["live"]&&room==Convert.ToString(data["room_id"])&&Convert.ToString(data["started_at"]).StartsWith(minute,StringComparison.Ordinal)){Collector.Enqueue(new Dictionary<string,object>{["state"]="live",["path"]=OrderSource,["room_id"]=room,["started_at"]=Convert.ToString(data["started_at"]),["metrics"]=new Dictionary<string,object>{["transaction_count"]=(long)orders}});lastOrderQueued=key;}}}
    /// <summary>
    /// A live reading records the view's room and resets its idle count and start. A new well-formed room id
    /// replaces sourceRoom and marks the previous room as ended. An idle reading for a different
    /// room is ignored. The same room ends only after two idle reads and 20 seconds since the first
    /// one: idle reads at 0s, 10s and 25s end it at 25s. The shift is not closed; staff only get a
    /// reminder.
    /// </summary>
    void CheckEnd(WebView2 view,Dictionary<string,object> data){if(Convert.ToString(data["path"])!="/dashboard/live/control")return;string state=Convert.ToString(data["state"]),room=Convert.ToString(data["room_id"]);if(state=="live"&&!RoomEnding(room)){lastLiveRoom[view]=room;idleReads[view]=0;idleStarted.Remove(view);if(Regex.IsMatch(room??"",@"^\d{5,40}$")&&sourceRoom!=room){if(sourceRoom.Length>0)endedRooms.Add(sourceRoom);sourceRoom=room;sourceRoomAt=DateTime.UtcNow;commentUnavailableSince=DateTime.MinValue;}}else if(state=="idle"&&lastLiveRoom.ContainsKey(view)){if(room!=lastLiveRoom[view])return;if(!idleStarted.TryGetValue(view,out var start))idleStarted[view]=start=DateTime.UtcNow;idleReads[view]=idleReads.ContainsKey(view)?idleReads[view]+1:1;bool fresh=idleReads[view]>=2&&DateTime.UtcNow-start>=TimeSpan.FromSeconds(20);if(fresh){bool current=lastLiveRoom[view]==sourceRoom;lastLiveRoom.Remove(view);endedRooms.Add(room);if(current){sourceRoom="";status.Text="检测到直播结束，请核对本班下播打卡。";trayIcon.ShowBalloonTip(10000,"直播已结束，请核对下播打卡","Beldetro不会自动结束班次，请在本班打卡中确认。", ToolTipIcon.Info);}}}else{idleReads[view]=0;idleStarted.Remove(view);}}
    /// <summary>
    /// Iterates over a copy because backgroundTabs is modified inside the loop. Every per-view map
    /// is cleared before the view and its tab page are disposed.
    /// </summary>
    void DisposeBackground(){foreach(var pair in new List<KeyValuePair<WebView2,TabPage>>(backgroundTabs)){var view=pair.Key;sourceTargets.Remove(view);loginRequired.Remove(view);requestedPages.Remove(view);screenMetrics.Remove(view);ClearConsoleEvidence(view);commentRooms.Remove(view);commentKnownRooms.Remove(view);Views.Remove(view);collectorHost.Controls.Remove(view);scripts.Forget(view);view.Dispose();pair.Value.Dispose();backgroundTabs.Remove(view);}recentSources.Remove("/screen/live/talent");}
    /// <summary>
    /// Credentials come from the business page's signed-in session, and nothing is published
    /// without them. A room that is ending is reported as idle with an empty room. Health
    /// is blank when there is no source room. Every exception is caught and ignored.
    /// </summary>
    async Task PublishStatus(){try{var p=await liveOps.FreshCredentials();if(p==null)return;var r=await Collector.Publish();var state=RoomEnding(sourceRoom)?"idle":PlatformState;await liveOps.Status(p,state,state=="idle"?"":sourceRoom,sourceRoom.Length==0?"":CollectionHealth,AssistMode?ActiveBackgroundSources().Count:Sources.Length,r,AssistMode?assistCandidateCount:Sources.Length,candidateRooms,AssistMode?assistSource:"");}catch{}}
    /// <summary>
    /// Returns a dash for a value that is missing, null, non-numeric, negative, fractional or above
    /// 9007199254740991. Money is stored in cents, so 123456 becomes "¥1,234.56", while a count of
    /// 1234567 becomes "1,234,567".
    /// </summary>
    static string FormatMetric(Dictionary<string,object> metrics,string key,bool money){if(!metrics.TryGetValue(key,out var v)||v==null||!decimal.TryParse(Convert.ToString(v,CultureInfo.InvariantCulture),NumberStyles.Number,CultureInfo.InvariantCulture,out var n)||n<0||n>9007199254740991m||n!=decimal.Truncate(n))return "—";return money?"¥"+(n/100).ToString("N2",CultureInfo.InvariantCulture):n.ToString("N0",CultureInfo.InvariantCulture);}
    /// <summary>
    /// Outside assist mode, or for a view with no matching assist account, this returns at once.
    /// Otherwise any active playback for that account is stopped first.
    /// </summary>
    async Task<bool> CanLeavePlatform(WebView2 view){if(!AssistMode)return true;int source=SourceAssistIndex(view);if(source<0)return true;var accounts=assistAccounts;if(accounts==null||source>=accounts.Length)return true;var current=CurrentAssistVideo(accounts[source]);if(current==null||!current.Active)return true;await liveOps.StopPlayback(current);return true;}
    /// <summary>
    /// Remembers the last state that was not minimized so RestoreWindow can return to it.
    /// </summary>
    protected override void OnResize(EventArgs e){base.OnResize(e);if(WindowState!=FormWindowState.Minimized)lastVisibleState=WindowState;}
    /// <summary>
    /// The target state is worked out from the current and remembered states before Show changes
    /// anything.
    /// </summary>
    void RestoreWindow(){var target=WindowPresentation.RestoredState(WindowState,lastVisibleState);Show();WindowState=target;Activate();}
    /// <summary>
    /// Asked while closing, after credentials are awaited. The message depends on login state and,
    /// in assist mode, on how many background sources are active; OK stops capture.
    /// </summary>
    async Task<bool> ConfirmCloseCapture(){var p=await liveOps.FreshCredentials();int active=AssistMode&&p!=null?ActiveBackgroundSources().Count:0;string message=p==null?"当前工具尚未登录，是否关闭采集工具？":active>0?$"后台采集仍在运行；关闭后 {active} 个直播间将暂停采集。确定关闭采集工具？":"确定关闭Beldetro直播采集工具？";if(MessageBox.Show(message,"关闭Beldetro直播采集工具",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return false;captureTimer.Stop();DisposeBackground();return true;}
/// <summary>
/// True only when capture is enabled, there is no source room, and at least one fresh console
/// sample exists with every fresh sample idle. Having no fresh samples means not idle.
/// </summary>
internal bool ConfirmedIdle=>CaptureEnabled&&sourceRoom.Length==0&&consoleSamples.Where(p=>FreshConsole(p.Key,p.Value)).ToArray() is var idleSources&&idleSources.Length>0&&idleSources.All(p=>Convert.ToString(p.Value["state"])=="idle");
/// <summary>
/// States are checked in the order idle, live, needs_login, then unknown.
/// </summary>
internal string PlatformState=>ConfirmedIdle?"idle":CurrentSources().Any()?"live":loginRequired.Count>0?"needs_login":"unknown";
/// <summary>
/// Returns the serialized diagnostic of the first talent screen page showing the current room, or
/// an empty string if there is none.
/// </summary>
internal string ScreenDiagnostic{get{var diagnostic=screenMetrics.Where(p=>!p.Key.IsDisposed&&SourcePath(p.Key)=="/screen/live/talent"&&p.Value.Room==sourceRoom).Select(p=>p.Value.Diagnostic).FirstOrDefault(x=>x!=null);return diagnostic!=null?json.Serialize(diagnostic):"";}}
/// <summary>
/// Looks first for an open page whose key matches the URL's, then for a page whose target is
/// exactly this URL, then falls back to FindPlatform.
/// </summary>
WebView2 CollectionPage(string url)=>Views.FirstOrDefault(v=>!v.IsDisposed&&v.CoreWebView2!=null&&PageKey(v.CoreWebView2.Source)==PageKey(url))??sourceTargets.FirstOrDefault(p=>!p.Key.IsDisposed&&p.Value==url).Key??FindPlatform(url);
    /// <summary>
    /// Does nothing for a view that is null, disposed, not initialised or not on an absolute URL.
    /// </summary>
    void CollectionLogin(WebView2 view,string state){if(view==null||view.IsDisposed||view.CoreWebView2==null||!Uri.TryCreate(view.CoreWebView2.Source,UriKind.Absolute,out var uri))return;
        // In assist mode, the login page is brought forward and the status text is set only the
        // first time for each host.
        if(state=="needs_login"){loginRequired.Add(view);if(AssistMode&&shownLoginHosts.Add(uri.Host)){SelectPlatform(view,true);status.Text=uri.Host=="compass.jinritemai.com"?"请在已打开的罗盘页登录；成交、退款和千川采集将在登录后继续":"请在已打开的百应页登录，登录后自动采集";}}
        else if((state=="live"||state=="idle")&&loginRequired.Remove(view)){shownLoginHosts.Remove(uri.Host);if(sourceTargets.ContainsKey(view)&&!backgroundTabs.ContainsKey(view))foreach(TabPage page in Platforms.TabPages)if(page.Tag==view){page.Controls.Remove(view);Platforms.TabPages.Remove(page);collectorHost.Controls.Add(view);backgroundTabs[view]=page;break;}
            // After a login, a page that was waiting moves from its visible tab into the hidden
            // collector host, and backgroundTabs keeps its tab page. Other background pages on the
            // same host that are still waiting for login are sent back to their target URL.
            foreach(var other in loginRequired.ToArray())if(other!=view&&!other.IsDisposed&&other.CoreWebView2!=null&&backgroundTabs.ContainsKey(other)&&sourceTargets.TryGetValue(other,out var target)&&Uri.TryCreate(target,UriKind.Absolute,out var targetUri)&&targetUri.Host==uri.Host)other.CoreWebView2.Navigate(target);}}
    /// <summary>
    /// Drops disposed views. Any target page whose path contains "login" or "passport" is marked as
    /// needing login, and so is the console page when it is on the account login path.
    /// </summary>
    void RevealLoginRedirects(){foreach(var pair in sourceTargets.ToArray()){var view=pair.Key;if(view.IsDisposed){sourceTargets.Remove(view);loginRequired.Remove(view);continue;}string path=SourcePath(view);if(path.IndexOf("login",StringComparison.OrdinalIgnoreCase)>=0||path.IndexOf("passport",StringComparison.OrdinalIgnoreCase)>=0)CollectionLogin(view,"needs_login");}var consoleView=ConsolePage();if(consoleView!=null&&SourcePath(consoleView).StartsWith("/mpa/account/login",StringComparison.Ordinal))CollectionLogin(consoleView,"needs_login");}
internal string CollectionHealth=>collectionHealth;
internal string ActiveCommentPath{get;private set;}
    /// <summary>
    /// Returns the path without a trailing slash, or an empty string when it cannot be read,
    /// including when an exception is thrown.
    /// </summary>
    static string SourcePath(WebView2 view){try{return view!=null&&!view.IsDisposed&&view.CoreWebView2!=null&&Uri.TryCreate(view.CoreWebView2.Source,UriKind.Absolute,out var uri)?uri.AbsolutePath.TrimEnd('/'):"";}catch{return "";}}
    WebView2 ConsolePage()=>Views.FirstOrDefault(v=>CollectorConsole(v));
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a page waiting for login counts here only if it also
    /// has a source target. Such a page is a console page when it is on the console or login path,
    /// or when the URL it was asked to open starts with the console or login URL.
    /// </summary>
    bool CollectorConsole(WebView2 view)=>!view.IsDisposed&&(backgroundTabs.ContainsKey(view)||loginRequired.Contains(view)&&sourceTargets.ContainsKey(view))&&(SourcePath(view)=="/dashboard/live/control"||SourcePath(view).StartsWith("/mpa/account/login",StringComparison.Ordinal)||requestedPages.TryGetValue(view,out var requested)&&(requested.StartsWith(ConsoleUrl,StringComparison.Ordinal)||requested.StartsWith(LoginUrl,StringComparison.Ordinal)));
    /// <summary>
    /// A page counts as a screen page by its current path or by a target containing "/screen/".
    /// keepRoom spares the page whose target ends with that room id. The tab page is found through
    /// backgroundTabs or by matching Tag.
    /// </summary>
    void DisposeScreens(string keepRoom=null){foreach(var view in backgroundTabs.Keys.Concat(sourceTargets.Keys).Distinct().ToArray()){if(!sourceTargets.TryGetValue(view,out var target))requestedPages.TryGetValue(view,out target);if(!ScreenMetrics.IsScreen(SourcePath(view))&&!(target??"").Contains("/screen/"))continue;if(keepRoom!=null&&(target??"").EndsWith("live_room_id="+keepRoom,StringComparison.Ordinal))continue;backgroundTabs.TryGetValue(view,out var page);if(page==null)foreach(TabPage tab in Platforms.TabPages)if(tab.Tag==view){page=tab;break;}
        // Disposing a page that was waiting for login resets all shown login hosts, so the prompts
        // can appear again.
        if(loginRequired.Contains(view))shownLoginHosts.Clear();backgroundTabs.Remove(view);requestedPages.Remove(view);screenMetrics.Remove(view);ClearConsoleEvidence(view);commentRooms.Remove(view);commentKnownRooms.Remove(view);sourceTargets.Remove(view);loginRequired.Remove(view);Views.Remove(view);collectorHost.Controls.Remove(view);scripts.Forget(view);if(page!=null){Platforms.TabPages.Remove(page);page.Dispose();}view.Dispose();}}
    /// <summary>
    /// A sample is current when it is for the source room, live, not historical and under 30
    /// seconds old.
    /// </summary>
    IEnumerable<Dictionary<string,object>> CurrentSources()=>recentSources.Values.Where(s=>Convert.ToString(s["room_id"])==sourceRoom&&Convert.ToString(s["state"])=="live"&&!Historical(s)&&DateTime.UtcNow-(DateTime)s["at"]<TimeSpan.FromSeconds(30));
    /// <summary>
    /// A metric is available when any current sample holds a non-null value for it.
    /// </summary>
    bool Available(string key)=>CurrentSources().Any(s=>((Dictionary<string,object>)s["metrics"]).TryGetValue(key,out var v)&&v!=null);
    /// <summary>
    /// Set by PrepareSample for an ended room, or by the page script for a past session.
    /// </summary>
    static bool Historical(Dictionary<string,object> d)=>d.TryGetValue("historical",out var v)&&Equals(v,true);
    /// <summary>
    /// Returns a shallow copy. For a live, current sample of sourceRoom, each null or missing metric
    /// is filled from the other current sources, newest first; stored samples are never changed.
    /// </summary>
    Dictionary<string,object> DisplaySample(Dictionary<string,object> s){var copy=new Dictionary<string,object>(s);if(Convert.ToString(s["state"])!="live"||Historical(s)||Convert.ToString(s["room_id"])!=sourceRoom||!(s["metrics"] is Dictionary<string,object> own))return copy;var metrics=new Dictionary<string,object>(own);foreach(var other in CurrentSources().OrderByDescending(x=>(DateTime)x["at"]).ToArray())foreach(var pair in (Dictionary<string,object>)other["metrics"])if(pair.Value!=null&&(!metrics.TryGetValue(pair.Key,out var v)||v==null))metrics[pair.Key]=pair.Value;copy["metrics"]=metrics;return copy;}
    /// <summary>
    /// True while the live assistant is open in this window; assistRunning holds the console pages
    /// whose 讲解 automation reported itself running.
    /// </summary>
    bool AssistMode;
    readonly HashSet<WebView2> assistRunning=new HashSet<WebView2>();
    List<WebView2> ActiveBackgroundSources()=>Sources.Where(backgroundTabs.ContainsKey).ToList();
    WebView2[] Sources=>Views.Where(v=>!v.IsDisposed&&v.CoreWebView2!=null&&IsCapturePage(v.CoreWebView2.Source)).ToArray();
    string[] candidateRooms=>orderSources.Values.Where(r=>Equals(r["live"],true)).Select(r=>Convert.ToString(r["room_id"])).ToArray();
    int assistCandidateCount=>candidateRooms.Length;
    string assistSource=>AssistMode&&Current!=null&&SourcePath(Current)=="/dashboard/live/control"?PageKey(Current.CoreWebView2.Source):"";
    WebView2[] assistAccounts=>Views.Where(v=>!v.IsDisposed&&!backgroundTabs.ContainsKey(v)&&SourcePath(v)=="/dashboard/live/control").ToArray();
    int SourceAssistIndex(WebView2 v)=>Array.IndexOf(assistAccounts,v);
    AssistVideo CurrentAssistVideo(WebView2 account)=>new AssistVideo{View=account,Active=assistRunning.Contains(account)};
    internal sealed class AssistVideo{internal WebView2 View;internal bool Active;}
}
}
