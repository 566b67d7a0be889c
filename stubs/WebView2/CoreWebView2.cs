/*
 * Stand-in for the WebView2 SDK's CoreWebView2 (Microsoft.Web.WebView2.Core): one chromium page
 * target, attached over the browser's DevTools connection with flatten:true. Document requests
 * are paused (Fetch) so NavigationStarting can cancel them; the Network and Page domains feed the
 * other events. Events are raised on the thread that created the view (the UI thread).
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2 {
        /// <summary>A network request of this page, from requestWillBeSent to its end.</summary>
        sealed class Resource {
            internal string Url, Method, Type, Frame;
            internal int Status;
            internal bool Gesture;
        }

        readonly BrowserProcess browser;
        readonly SynchronizationContext ui;
        readonly string session;
        readonly HashSet<string> frames = new HashSet<string>();
        readonly ConcurrentDictionary<string, Resource> resources = new ConcurrentDictionary<string, Resource>();
        readonly ConcurrentDictionary<string, int> documentStatus = new ConcurrentDictionary<string, int>();
        readonly ConcurrentDictionary<string, bool> cancelled = new ConcurrentDictionary<string, bool>();
        string mainFrame;
        /// <summary>History entry of the blank page the target was created with; not a page to go back to.</summary>
        object blankEntry;
        volatile bool closed, dead, pageTitled;
        // The fields below are used on the UI thread only.
        bool apiNavigation, started, errorDocument, loading;
        int status;
        string failedUrl;
        internal readonly string TargetId;
        /// <summary>Time of the last click or key the WebView2 control forwarded (UTC).</summary>
        internal DateTime LastInput;
        /// <summary>The control showing this view, owner of the download list.</summary>
        internal Control Host;

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; }
        public CoreWebView2CookieManager CookieManager { get; }
        public CoreWebView2Profile Profile => Environment.Profile;
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool CanGoBack { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        // Headless chromium reports no permission prompts, and certificate errors only as failed
        // loads, so these two are declared for the callers and never raised.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;

        CoreWebView2(CoreWebView2Environment environment, BrowserProcess browser, SynchronizationContext ui, string target, string session) {
            Environment = environment; this.browser = browser; this.ui = ui; TargetId = target; this.session = session;
            Settings = new CoreWebView2Settings(this, browser.UserAgent);
            CookieManager = new CoreWebView2CookieManager(this);
        }

        internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, SynchronizationContext ui) {
            var browser = await environment.BrowserAsync();
            var connection = browser.Connection;
            // Its own window, so chromium treats every view as visible (timers, painting).
            string target = Json.Text(await connection.SendAsync("Target.createTarget", Json.Args("url", "about:blank", "newWindow", true)), "targetId");
            string session = Json.Text(await connection.SendAsync("Target.attachToTarget", Json.Args("targetId", target, "flatten", true)), "sessionId");
            var core = new CoreWebView2(environment, browser, ui, target, session);
            connection.Listen(session, core.OnEvent);
            browser.Add(core);
            try {
                var tree = Json.Object(await core.SendAsync("Page.getFrameTree"), "frameTree");
                core.mainFrame = Json.Text(Json.Object(tree, "frame"), "id");
                lock (core.frames) core.frames.Add(core.mainFrame);
                var history = await core.SendAsync("Page.getNavigationHistory");
                core.blankEntry = (history["entries"] as IEnumerable).Cast<Dictionary<string, object>>().First()["id"];
                await core.SendAsync("Page.enable");
                await core.SendAsync("Network.enable");
                await core.SendAsync("Inspector.enable");
                await core.SendAsync("Fetch.enable", Json.Args("patterns", new[] { Json.Args("urlPattern", "*", "resourceType", "Document", "requestStage", "Request") }));
                await core.SendAsync("Emulation.setFocusEmulationEnabled", Json.Args("enabled", true));
                await core.SendAsync("Network.setUserAgentOverride", core.UserAgentArgs(browser.UserAgent));
                // Chromium reports no title changes of its own, so a script in a world of its
                // own (unseen by the page) watches the top document's title.
                await core.SendAsync("Runtime.enable");
                await core.SendAsync("Runtime.addBinding", Json.Args("name", TitleBinding, "executionContextName", TitleBinding));
                await core.SendAsync("Page.addScriptToEvaluateOnNewDocument", Json.Args("source", TitleScript, "worldName", TitleBinding));
            } catch { core.Close(); throw; }
            return core;
        }

        const string TitleBinding = "standInTitle";
        const string TitleScript = "(()=>{if(window!==top)return;let last=null;const report=()=>{const t=document.title;if(t!==last){last=t;standInTitle(t);}};" +
            "new MutationObserver(report).observe(document,{subtree:true,childList:true,characterData:true});report();})()";

        internal Task<Dictionary<string, object>> SendAsync(string method, Dictionary<string, object> parameters = null) {
            if (closed || dead) throw new InvalidOperationException("The WebView2 page is closed.");
            return browser.Connection.SendAsync(method, parameters, session);
        }

        /// <summary>Sends without waiting; a failure (page closing) is dropped.</summary>
        internal void Post(string method, Dictionary<string, object> parameters = null) {
            if (!closed && !dead) browser.Connection.Post(method, parameters, session);
        }

        /// <summary>Runs action on the UI thread unless the view has been closed by then.</summary>
        void Raise(Action action) { ui.Post(_ => { if (!closed) action(); }, null); }

        Dictionary<string, object> UserAgentArgs(string agent) {
            var args = Json.Args("userAgent", agent);
            if (!string.IsNullOrEmpty(Environment.Language)) args["acceptLanguage"] = Environment.Language;
            return args;
        }

        internal void ApplyUserAgent(string agent) { Post("Network.setUserAgentOverride", UserAgentArgs(agent)); }

        public void Navigate(string uri) {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out _)) throw new ArgumentException("The URI is not valid.", nameof(uri));
            apiNavigation = true; started = true;
            Post("Page.navigate", Json.Args("url", uri));
        }

        public void Reload() {
            apiNavigation = true; started = true;
            Post("Page.reload");
        }

        public async void GoBack() {
            try {
                var history = await SendAsync("Page.getNavigationHistory");
                int index = (int)Json.Number(history, "currentIndex");
                var entries = (history["entries"] as IEnumerable).Cast<Dictionary<string, object>>().ToList();
                if (index <= 0 || index >= entries.Count || Equals(entries[index - 1]["id"], blankEntry)) return;
                apiNavigation = true; started = true;
                Post("Page.navigateToHistoryEntry", Json.Args("entryId", entries[index - 1]["id"]));
            } catch { }
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            var reply = await SendAsync("Page.addScriptToEvaluateOnNewDocument", Json.Args("source", javaScript));
            return Json.Text(reply, "identifier");
        }

        /// <summary>
        /// The script's value as JSON text, like the SDK: "null" for undefined, a thrown error or a
        /// page between documents; a promise is not awaited (it gives "{}").
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string javaScript) {
            Dictionary<string, object> reply;
            try { reply = await SendAsync("Runtime.evaluate", Json.Args("expression", javaScript, "returnByValue", true, "awaitPromise", false)); }
            catch (DevToolsException) { return "null"; }
            if (reply.ContainsKey("exceptionDetails")) return "null";
            var result = Json.Object(reply, "result");
            if (result == null) return "null";
            if (result.TryGetValue("value", out object value)) return Json.Write(value);
            return Json.Text(result, "unserializableValue") == "-0" ? "0" : "null";
        }

        /// <summary>Prints the page to a PDF file in the profile's download folder.</summary>
        public async void ShowPrintUI(CoreWebView2PrintDialogKind kind) {
            // The kind argument is ignored here. No dialog appears, and the page is written
            // straight to a PDF file, whereas the SDK opens the browser's or the system's print
            // dialog.
            try {
                var reply = await SendAsync("Page.printToPDF", Json.Args("printBackground", true));
                string name = string.Concat((DocumentTitle.Trim().Length > 0 ? DocumentTitle.Trim() : "page").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                string path = Path.Combine(Directory.CreateDirectory(Profile.DefaultDownloadFolderPath).FullName, name + ".pdf");
                for (int i = 1; File.Exists(path); i++) path = Path.Combine(Profile.DefaultDownloadFolderPath, name + " (" + i + ").pdf");
                File.WriteAllBytes(path, Convert.FromBase64String(Json.Text(reply, "data")));
                var operation = new CoreWebView2DownloadOperation { Uri = Source };
                operation.Change(CoreWebView2DownloadState.Completed);
                Profile.Record(new DownloadEntry { Uri = Source, ResultFilePath = path, Operation = operation });
            } catch { }
        }

        public void OpenDefaultDownloadDialog() { Profile.ShowDownloads(Host?.FindForm()); }

        /// <summary>Closes the page target; the view raises no more events.</summary>
        internal void Close() {
            if (closed) return;
            if (!dead) browser.Connection.Post("Target.closeTarget", Json.Args("targetId", TargetId));
            closed = true;
            browser.Remove(this);
            browser.Connection.Forget(session);
        }

        internal bool OwnsFrame(string frame) { lock (frames) return frames.Contains(frame); }
        internal bool IsMainFrame(string frame) { return frame == mainFrame; }

        internal void SetViewport(int width, int height, double zoom) {
            Post("Emulation.setDeviceMetricsOverride", Json.Args("width", Math.Max(1, (int)Math.Round(width / zoom)), "height", Math.Max(1, (int)Math.Round(height / zoom)), "deviceScaleFactor", zoom, "mobile", false));
        }

        internal async Task<byte[]> CaptureAsync() {
            var reply = await SendAsync("Page.captureScreenshot", Json.Args("format", "png"));
            return Convert.FromBase64String(Json.Text(reply, "data"));
        }

        void Completed(bool success, CoreWebView2WebErrorStatus status) {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status });
        }

        void Failed(CoreWebView2ProcessFailedKind kind) {
            Raise(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind }));
        }

        internal void OnBrowserExited() {
            dead = true;
            Failed(CoreWebView2ProcessFailedKind.BrowserProcessExited);
        }

        /// <summary>Chromium's title of the page (the address until the page names itself).</summary>
        internal void OnTargetInfo(string title) {
            if (pageTitled) return;
            Title(title);
        }

        void Title(string title) {
            Raise(() => {
                if (title == DocumentTitle) return;
                DocumentTitle = title;
                DocumentTitleChanged?.Invoke(this, null);
            });
        }

        void OnEvent(string method, Dictionary<string, object> data) {
            switch (method) {
                case "Fetch.requestPaused": OnRequestPaused(data); break;
                case "Network.requestWillBeSent": OnRequest(data); break;
                case "Network.responseReceived": {
                    var response = Json.Object(data, "response");
                    int code = (int)Json.Number(response, "status");
                    if (resources.TryGetValue(Json.Text(data, "requestId"), out var resource)) resource.Status = code;
                    if (Json.Text(data, "type") == "Document" && Json.Text(data, "frameId") == mainFrame) documentStatus[Json.Text(data, "requestId")] = code;
                    break;
                }
                case "Network.loadingFinished": {
                    string id = Json.Text(data, "requestId");
                    if (resources.TryRemove(id, out var resource) && resource.Status > 0) Respond(resource, () => Body(id));
                    break;
                }
                case "Network.loadingFailed": OnLoadingFailed(data); break;
                case "Page.frameNavigated": OnFrameNavigated(Json.Object(data, "frame"), Json.Text(data, "type") == "BackForwardCacheRestore"); break;
                case "Page.navigatedWithinDocument": {
                    if (Json.Text(data, "frameId") != mainFrame) return;
                    string url = Json.Text(data, "url");
                    Raise(() => {
                        apiNavigation = false;
                        if (url == Source) return;
                        Source = url;
                        SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs { IsNewDocument = false });
                    });
                    RefreshHistory();
                    break;
                }
                case "Page.loadEventFired":
                    Raise(() => {
                        if (!started || errorDocument) return;
                        bool success = status < 400 || status >= 500;
                        var error = status == 401 ? CoreWebView2WebErrorStatus.ValidAuthenticationCredentialsRequired : CoreWebView2WebErrorStatus.Unknown;
                        Completed(success, error);
                    });
                    break;
                case "Runtime.bindingCalled":
                    if (Json.Text(data, "name") != TitleBinding || Json.Text(data, "payload").Length == 0) return;
                    pageTitled = true;
                    Title(Json.Text(data, "payload"));
                    break;
                case "Page.windowOpen": OnWindowOpen(Json.Text(data, "url"), Json.Flag(data, "userGesture")); break;
                case "Page.frameRequestedNavigation": OnRequestedNavigation(Json.Text(data, "url")); break;
                case "Inspector.targetCrashed":
                    Failed(CoreWebView2ProcessFailedKind.RenderProcessExited);
                    break;
            }
        }

        void OnRequest(Dictionary<string, object> data) {
            string id = Json.Text(data, "requestId");
            var request = Json.Object(data, "request");
            // A redirect ends the previous response of the same request id.
            var redirect = Json.Object(data, "redirectResponse");
            if (redirect != null && resources.TryRemove(id, out var previous)) {
                previous.Status = (int)Json.Number(redirect, "status");
                Respond(previous, () => Task.FromException<Stream>(new InvalidOperationException("A redirect response has no content.")));
            }
            resources[id] = new Resource {
                Url = Json.Text(request, "url") + Json.Text(request, "urlFragment"), Method = Json.Text(request, "method"),
                Type = Json.Text(data, "type"), Frame = Json.Text(data, "frameId"), Gesture = Json.Flag(data, "hasUserGesture")
            };
        }

        void Respond(Resource resource, Func<Task<Stream>> content) {
            var args = new CoreWebView2WebResourceResponseReceivedEventArgs {
                Request = new CoreWebView2WebResourceRequest { Uri = resource.Url, Method = resource.Method }, Response = new CoreWebView2WebResourceResponseView(resource.Status, content)
            };
            Raise(() => WebResourceResponseReceived?.Invoke(this, args));
        }

        async Task<Stream> Body(string id) {
            var reply = await SendAsync("Network.getResponseBody", Json.Args("requestId", id));
            string body = Json.Text(reply, "body");
            return new MemoryStream(Json.Flag(reply, "base64Encoded") ? Convert.FromBase64String(body) : Encoding.UTF8.GetBytes(body));
        }

        void OnRequestPaused(Dictionary<string, object> data) {
            string id = Json.Text(data, "requestId"), network = Json.Text(data, "networkId");
            var request = Json.Object(data, "request");
            string url = Json.Text(request, "url") + Json.Text(request, "urlFragment");
            bool main = Json.Text(data, "frameId") == mainFrame, redirected = data.ContainsKey("redirectedRequestId");
            bool gesture = resources.TryGetValue(network, out var resource) && resource.Gesture;
            Raise(() => {
                // A main-frame navigation started through Navigate, Reload or GoBack counts as not
                // user-initiated in this stub, whereas the SDK treats navigations started through
                // its own API as user-initiated. Any other navigation counts as user-initiated
                // when chromium saw a gesture or a forwarded click or key came within 1500 ms.
                bool user = !(main && apiNavigation) && (gesture || (DateTime.UtcNow - LastInput).TotalMilliseconds < 1500);
                if (main) { apiNavigation = false; started = true; }
                var args = new CoreWebView2NavigationStartingEventArgs { Uri = url, IsUserInitiated = user, IsRedirected = redirected };
                try { (main ? NavigationStarting : FrameNavigationStarting)?.Invoke(this, args); }
                finally {
                    if (args.Cancel) {
                        cancelled[network] = true;
                        Post("Fetch.failRequest", Json.Args("requestId", id, "errorReason", "Aborted"));
                        if (main) Completed(false, CoreWebView2WebErrorStatus.OperationCanceled);
                    } else {
                        if (main) loading = true;
                        Post("Fetch.continueRequest", Json.Args("requestId", id));
                    }
                }
            });
        }

        void OnLoadingFailed(Dictionary<string, object> data) {
            string id = Json.Text(data, "requestId");
            if (!resources.TryRemove(id, out var resource) || resource.Type != "Document" || resource.Frame != mainFrame) return;
            if (cancelled.TryRemove(id, out _)) return;
            var error = ErrorStatus(Json.Text(data, "errorText"));
            Raise(() => {
                failedUrl = resource.Url;
                loading = false; apiNavigation = false;
                Completed(false, error);
            });
        }

        static CoreWebView2WebErrorStatus ErrorStatus(string text) {
            switch (text.Replace("net::ERR_", "")) {
                case "ABORTED": return CoreWebView2WebErrorStatus.OperationCanceled;
                case "NAME_NOT_RESOLVED": return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case "CONNECTION_REFUSED": case "CONNECTION_FAILED": case "ADDRESS_UNREACHABLE": return CoreWebView2WebErrorStatus.CannotConnect;
                case "CONNECTION_RESET": return CoreWebView2WebErrorStatus.ConnectionReset;
                case "CONNECTION_CLOSED": case "EMPTY_RESPONSE": return CoreWebView2WebErrorStatus.ConnectionAborted;
                case "TIMED_OUT": case "CONNECTION_TIMED_OUT": return CoreWebView2WebErrorStatus.Timeout;
                case "INTERNET_DISCONNECTED": return CoreWebView2WebErrorStatus.Disconnected;
                default: return text.Contains("ERR_CERT_") ? CoreWebView2WebErrorStatus.CertificateIsInvalid : CoreWebView2WebErrorStatus.Unknown;
            }
        }

        void OnFrameNavigated(Dictionary<string, object> frame, bool restored) {
            string id = Json.Text(frame, "id");
            lock (frames) frames.Add(id);
            if (frame.ContainsKey("parentId")) return;
            pageTitled = false;
            string url = Json.Text(frame, "url") + Json.Text(frame, "urlFragment");
            documentStatus.TryGetValue(Json.Text(frame, "loaderId"), out int code);
            documentStatus.Clear();
            Raise(() => {
                loading = false; apiNavigation = false;
                errorDocument = url.StartsWith("chrome-error:", StringComparison.Ordinal);
                if (!restored) status = code;
                // An error page keeps the address that failed, as the SDK does.
                string shown = errorDocument ? failedUrl ?? Source : url;
                if (shown != Source) {
                    Source = shown;
                    SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs { IsNewDocument = true });
                }
            });
            // A page taken back from the back-forward cache fires no load event, and its title
            // script has already reported.
            if (!restored) { RefreshHistory(); return; }
            RefreshTitle();
            RefreshHistory(() => Completed(true, CoreWebView2WebErrorStatus.Unknown));
        }

        async void RefreshTitle() {
            try {
                var reply = await SendAsync("Runtime.evaluate", Json.Args("expression", "document.title", "returnByValue", true)).ConfigureAwait(false);
                string title = Json.Text(Json.Object(reply, "result"), "value");
                if (title.Length > 0) { pageTitled = true; Title(title); }
            } catch { }
        }

        async void RefreshHistory(Action then = null) {
            try {
                var history = await SendAsync("Page.getNavigationHistory").ConfigureAwait(false);
                int index = (int)Json.Number(history, "currentIndex");
                var entries = (history["entries"] as IEnumerable).Cast<Dictionary<string, object>>().ToList();
                bool back = index > 0 && index < entries.Count && !Equals(entries[index - 1]["id"], blankEntry);
                Raise(() => { CanGoBack = back; then?.Invoke(); });
            } catch { if (then != null) Raise(then); }
        }

        /// <summary>
        /// window.open or a target=_blank link. The window chromium opened for it is closed by the
        /// browser connection; the handler's NewWindow, if any, loads the address instead.
        /// </summary>
        void OnWindowOpen(string url, bool gesture) {
            if (string.IsNullOrEmpty(url)) url = "about:blank";
            Raise(async () => {
                var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = url, IsUserInitiated = gesture };
                NewWindowRequested?.Invoke(this, args);
                await args.Settled;
                // When no handler sets NewWindow, nothing opens in this stub, because chromium's
                // own window is closed. In the SDK, a request left unhandled opens a popup window
                // of its own.
                if (args.NewWindow != null && args.NewWindow != this) args.NewWindow.Navigate(url);
            });
        }

        /// <summary>A link to a scheme the browser does not load itself (mailto:, tel:, an app's own).</summary>
        void OnRequestedNavigation(string url) {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
            if (new[] { "http", "https", "about", "blob", "data", "javascript", "file", "chrome", "chrome-error" }.Contains(uri.Scheme)) return;
            Raise(() => {
                var args = new CoreWebView2LaunchingExternalUriSchemeEventArgs { Uri = url, IsUserInitiated = (DateTime.UtcNow - LastInput).TotalMilliseconds < 1500 };
                LaunchingExternalUriScheme?.Invoke(this, args);
                // A launch that is not cancelled starts the shell handler at once, with no prompt,
                // whereas the SDK first shows a dialog asking the user to allow it.
                if (!args.Cancel) try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            });
        }

        /// <summary>
        /// Chromium writes the file under the browser's own folder (named by its guid); once the
        /// handler has settled and the browser reports the end, the file moves to ResultFilePath.
        /// </summary>
        internal void OnDownloadBegin(string guid, string url, string suggested, bool mainFrame) {
            var operation = new CoreWebView2DownloadOperation { Uri = url };
            var entry = new DownloadEntry { Guid = guid, Uri = url, TemporaryPath = Path.Combine(browser.DownloadFolder, guid), Operation = operation };
            bool decided = false, cancel = false;
            bool? finished = null;
            void Settle() {
                if (cancel && finished != null) { try { File.Delete(entry.TemporaryPath); } catch { } return; }
                if (!decided || finished == null) return;
                bool moved = false;
                if (finished == true) {
                    try {
                        string folder = Path.GetDirectoryName(entry.ResultFilePath);
                        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                        if (File.Exists(entry.ResultFilePath)) File.Delete(entry.ResultFilePath);
                        File.Move(entry.TemporaryPath, entry.ResultFilePath);
                        moved = true;
                    } catch { }
                }
                operation.Change(moved ? CoreWebView2DownloadState.Completed : CoreWebView2DownloadState.Interrupted);
                Profile.Refresh();
            }
            entry.Finish = ok => ui.Post(_ => { finished = ok; Settle(); }, null);
            browser.Track(entry);
            Raise(async () => {
                // A top-level navigation that turned into this download ends here, without a page.
                if (mainFrame && loading) {
                    loading = false;
                    Completed(false, CoreWebView2WebErrorStatus.OperationCanceled);
                }
                string name = Path.GetFileName(suggested ?? "");
                var args = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation, ResultFilePath = Path.Combine(Profile.DefaultDownloadFolderPath, name.Length > 0 ? name : "download") };
                try { DownloadStarting?.Invoke(this, args); await args.Settled; }
                catch { args.Cancel = true; throw; }
                finally {
                    if (args.Cancel) { cancel = true; browser.Connection.Post("Browser.cancelDownload", Json.Args("guid", guid)); }
                    else { entry.ResultFilePath = args.ResultFilePath; decided = true; Profile.Record(entry); }
                    Settle();
                }
            });
        }
    }
}
