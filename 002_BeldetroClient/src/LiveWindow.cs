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
        readonly NotifyIcon reminder;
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
        /// The view's CoreWebView2 must already be initialised, and the call must come from the UI
        /// thread.
        /// </summary>
        async System.Threading.Tasks.Task<string> ReadPage(WebView2 view, string script) {
            // WebView2 returns the script's value as JSON text, so a script returning abc yields
            // "abc" with the quotes, and undefined yields null. Callers must decode the text, for
            // example with json.
            string result = await view.CoreWebView2.ExecuteScriptAsync(script);
            return result;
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
            try { await Collector.UploadPending().ConfigureAwait(true); }
            catch (Exception exception) { LogLiveError(exception); }
            finally { resumingCollector = false; }
        }
        /// <summary>
        /// Refreshes the views one at a time. If a Refresh throws, the remaining views are skipped
        /// and the exception reaches the caller. Views must not change while the loop runs, because
        /// changing a List during foreach throws.
        /// </summary>
        async System.Threading.Tasks.Task CheckCollectionNow() {
            foreach (WebView2 view in Views) await Refresh(view);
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
            UpdateCapture();
        }
    }
}
