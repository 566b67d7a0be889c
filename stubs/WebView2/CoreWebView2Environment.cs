/*
 * Stand-in for the WebView2 SDK's CoreWebView2Environment (Microsoft.Web.WebView2.Core): instead
 * of the Edge runtime it starts Debian's chromium headless and drives it over the DevTools
 * protocol. One browser runs per user data folder; a second environment for the same folder,
 * from this program or another one, shares it (read from chromium's DevToolsActivePort file).
 * Honours WEBVIEW2_BROWSER_EXECUTABLE_FOLDER and WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
    /// <summary>Thrown when no browser executable can be found.</summary>
    public class WebView2RuntimeNotFoundException : Exception {
        public WebView2RuntimeNotFoundException(string message = "Couldn't find a compatible browser installation.", Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// Keeps only the additional arguments and the language, whereas the SDK's options also carry
    /// members such as TargetCompatibleBrowserVersion and AllowSingleSignOnUsingOSPrimaryAccount.
    /// </summary>
    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null) {
            AdditionalBrowserArguments = additionalBrowserArguments;
            Language = language;
        }
        public string AdditionalBrowserArguments { get; set; }
        public string Language { get; set; }
    }

    public enum CoreWebView2BrowserProcessExitKind { Normal, Failed }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs {
        public CoreWebView2BrowserProcessExitKind BrowserProcessExitKind { get; internal set; }
        public int BrowserProcessId { get; internal set; }
    }

    public class CoreWebView2Environment {
        readonly string executable, arguments;
        readonly SynchronizationContext ui;
        BrowserProcess browser;
        internal readonly string Folder;
        internal readonly string Language;
        internal readonly CoreWebView2Profile Profile;

        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

        CoreWebView2Environment(string executable, string folder, string arguments, string language) {
            this.executable = executable; this.arguments = arguments;
            Folder = folder; Language = language;
            Profile = CoreWebView2Profile.For(folder);
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
            string executable = FindBrowser(browserExecutableFolder);
            // The WEBVIEW2_USER_DATA_FOLDER variable is not read here. In the SDK, that variable
            // takes the place of the folder argument.
            string folder = Path.GetFullPath(string.IsNullOrEmpty(userDataFolder) ? DefaultUserDataFolder() : userDataFolder);
            Directory.CreateDirectory(folder);
            string language = options?.Language;
            var line = new StringBuilder("--headless --remote-debugging-port=0 --user-data-dir=" + Quote(folder));
            if (!string.IsNullOrEmpty(language)) line.Append(" --lang=" + language + " --accept-lang=" + language);
            if (!string.IsNullOrWhiteSpace(options?.AdditionalBrowserArguments)) line.Append(' ').Append(options.AdditionalBrowserArguments.Trim());
            string extra = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
            if (!string.IsNullOrWhiteSpace(extra)) line.Append(' ').Append(extra.Trim());
            if (Environment.UserName == "root") line.Append(" --no-sandbox");
            // Popups are reported to NewWindowRequested, so chromium must not block them itself.
            line.Append(" --disable-background-networking --no-first-run --no-default-browser-check --disable-gpu --disable-component-update --disable-sync --disable-popup-blocking");
            // The first tab chromium opens stays blank (views get targets of their own).
            line.Append(" about:blank");
            var environment = new CoreWebView2Environment(executable, folder, line.ToString(), language);
            await environment.BrowserAsync().ConfigureAwait(false);
            return environment;
        }

        /// <summary>The running browser for this folder, started again after it has exited.</summary>
        internal async Task<BrowserProcess> BrowserAsync() {
            var current = browser;
            if (current != null && !current.HasExited) return current;
            var started = await BrowserProcess.ObtainAsync(executable, Folder, arguments).ConfigureAwait(false);
            lock (this) {
                if (browser != started) { browser = started; started.Exited += OnExited; }
            }
            return started;
        }

        void OnExited(BrowserProcess exited, CoreWebView2BrowserProcessExitKind kind) {
            ui.Post(_ => BrowserProcessExited?.Invoke(this, new CoreWebView2BrowserProcessExitedEventArgs { BrowserProcessExitKind = kind, BrowserProcessId = exited.ProcessId }), null);
        }

        static string FindBrowser(string folder) {
            string fromEnvironment = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            var folders = !string.IsNullOrEmpty(fromEnvironment) ? new[] { fromEnvironment }
                : !string.IsNullOrEmpty(folder) ? new[] { folder }
                : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            string found = folders.Where(f => f.Length > 0).Select(f => Path.Combine(f, "chromium")).FirstOrDefault(File.Exists);
            return found ?? throw new WebView2RuntimeNotFoundException();
        }

        /// <summary>The SDK's default: a folder named after the program, beside it.</summary>
        static string DefaultUserDataFolder() {
            string program = Assembly.GetEntryAssembly()?.Location ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.exe");
            return program + ".WebView2";
        }

        internal static string Quote(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }
    }

    /// <summary>
    /// One chromium (started here, or found running for the same folder) and its browser-level
    /// DevTools connection: page targets, popups, downloads and the exit signal.
    /// </summary>
    internal sealed class BrowserProcess {
        static readonly Dictionary<string, Task<BrowserProcess>> running = new Dictionary<string, Task<BrowserProcess>>();
        static bool exitHooked;

        readonly Dictionary<string, CoreWebView2> pages = new Dictionary<string, CoreWebView2>();
        readonly HashSet<string> popups = new HashSet<string>();
        readonly Dictionary<string, DownloadEntry> downloads = new Dictionary<string, DownloadEntry>();
        Process process;
        bool closing;
        internal string Folder;
        internal DevToolsConnection Connection;
        internal string UserAgent = "";
        internal string DownloadFolder;
        internal int ProcessId;
        internal bool HasExited => Connection.IsClosed;
        internal event Action<BrowserProcess, CoreWebView2BrowserProcessExitKind> Exited;

        internal static Task<BrowserProcess> ObtainAsync(string executable, string folder, string arguments) {
            lock (running) {
                if (!exitHooked) { exitHooked = true; AppDomain.CurrentDomain.ProcessExit += delegate { ShutdownAll(); }; }
                // A browser already running on the folder is reused whatever executable, arguments
                // or language the new environment asks for. The WebView2 runtime instead refuses
                // to create views for an environment whose options differ from those of the
                // environment already using the folder.
                if (running.TryGetValue(folder, out var task) && !(task.IsCompleted && (task.IsFaulted || task.IsCanceled || task.Result.HasExited))) return task;
                task = StartAsync(executable, folder, arguments);
                running[folder] = task;
                return task;
            }
        }

        static async Task<BrowserProcess> StartAsync(string executable, string folder, string arguments) {
            var browser = new BrowserProcess { Folder = folder };
            string url = await browser.Shared().ConfigureAwait(false) ?? await browser.Launch(executable, arguments).ConfigureAwait(false);
            try { browser.Connection = await DevToolsConnection.OpenAsync(url).ConfigureAwait(false); }
            catch (Exception ex) { browser.Kill(); throw new InvalidOperationException("Couldn't connect to the browser.", ex); }
            browser.Connection.Listen("", browser.OnEvent);
            browser.Connection.Closed += browser.OnClosed;
            var version = await browser.Connection.SendAsync("Browser.getVersion").ConfigureAwait(false);
            // The page must not tell it runs headless: the embedded browser is a normal Chrome.
            browser.UserAgent = Json.Text(version, "userAgent").Replace("HeadlessChrome/", "Chrome/");
            browser.DownloadFolder = Path.Combine(folder, "StandInDownloads");
            Directory.CreateDirectory(browser.DownloadFolder);
            await browser.Connection.SendAsync("Browser.setDownloadBehavior", Json.Args("behavior", "allowAndName", "downloadPath", browser.DownloadFolder, "eventsEnabled", true)).ConfigureAwait(false);
            await browser.Connection.SendAsync("Target.setDiscoverTargets", Json.Args("discover", true)).ConfigureAwait(false);
            return browser;
        }

        /// <summary>The DevTools address of a browser another program runs on this folder, if it answers.</summary>
        async Task<string> Shared() {
            try {
                string[] lines = File.ReadAllLines(Path.Combine(Folder, "DevToolsActivePort"));
                if (lines.Length < 2) return null;
                string url = "ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim();
                var probe = await DevToolsConnection.OpenAsync(url).ConfigureAwait(false);
                probe.Close();
                return url;
            } catch { return null; }
        }

        async Task<string> Launch(string executable, string arguments) {
            var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var said = new StringBuilder();
            try { File.Delete(Path.Combine(Folder, "DevToolsActivePort")); } catch { }
            var start = new ProcessStartInfo(executable, arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true };
            try { process = Process.Start(start); }
            catch (Exception ex) { throw new WebView2RuntimeNotFoundException("Couldn't start " + executable + ".", ex); }
            ProcessId = process.Id;
            process.ErrorDataReceived += (s, e) => {
                if (e.Data == null) { listening.TrySetResult(null); return; }
                var found = Regex.Match(e.Data, @"DevTools listening on (ws://\S+)");
                if (found.Success) listening.TrySetResult(found.Groups[1].Value);
                else lock (said) if (said.Length < 4000) said.AppendLine(e.Data);
            };
            process.OutputDataReceived += delegate { };
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            var first = await Task.WhenAny(listening.Task, Task.Delay(30000)).ConfigureAwait(false);
            string url = first == listening.Task ? listening.Task.Result : null;
            if (url != null) return url;
            Kill();
            // Chromium hands a second start on a busy folder to the browser already using it.
            url = await Shared().ConfigureAwait(false);
            if (url != null) { process = null; return url; }
            lock (said) throw new InvalidOperationException("The browser did not start: " + said.ToString().Trim());
        }

        void Kill() {
            try { if (process != null && !process.HasExited) process.Kill(); } catch { }
        }

        void OnClosed() {
            CoreWebView2[] cores;
            lock (pages) { cores = pages.Values.ToArray(); pages.Clear(); }
            var kind = closing ? CoreWebView2BrowserProcessExitKind.Normal : CoreWebView2BrowserProcessExitKind.Failed;
            foreach (var core in cores) core.OnBrowserExited();
            Exited?.Invoke(this, kind);
        }

        internal void Add(CoreWebView2 core) { lock (pages) pages[core.TargetId] = core; }
        internal void Remove(CoreWebView2 core) { lock (pages) pages.Remove(core.TargetId); }
        internal void Track(DownloadEntry entry) { lock (downloads) downloads[entry.Guid] = entry; }

        void OnEvent(string method, Dictionary<string, object> data) {
            var target = Json.Object(data, "targetInfo");
            switch (method) {
                case "Target.targetCreated":
                    // A window chromium opened for one of this program's pages is never shown:
                    // NewWindowRequested decides what the page gets instead.
                    if (Json.Text(target, "type") != "page") return;
                    bool ours;
                    lock (pages) ours = pages.ContainsKey(Json.Text(target, "openerId")) && !pages.ContainsKey(Json.Text(target, "targetId"));
                    if (!ours) return;
                    lock (popups) popups.Add(Json.Text(target, "targetId"));
                    Connection.Post("Target.closeTarget", Json.Args("targetId", Json.Text(target, "targetId")));
                    break;
                case "Target.targetInfoChanged":
                    CoreWebView2 changed;
                    lock (pages) pages.TryGetValue(Json.Text(target, "targetId"), out changed);
                    changed?.OnTargetInfo(Json.Text(target, "title"));
                    break;
                case "Browser.downloadWillBegin":
                    string frame = Json.Text(data, "frameId"), guid = Json.Text(data, "guid");
                    bool popup;
                    lock (popups) popup = popups.Contains(frame);
                    if (popup) { Connection.Post("Browser.cancelDownload", Json.Args("guid", guid)); return; }
                    CoreWebView2 owner;
                    lock (pages) owner = pages.Values.FirstOrDefault(p => p.OwnsFrame(frame));
                    owner?.OnDownloadBegin(guid, Json.Text(data, "url"), Json.Text(data, "suggestedFilename"), owner.IsMainFrame(frame));
                    break;
                case "Browser.downloadProgress":
                    string state = Json.Text(data, "state");
                    if (state == "inProgress") return;
                    DownloadEntry entry;
                    lock (downloads) { downloads.TryGetValue(Json.Text(data, "guid"), out entry); downloads.Remove(Json.Text(data, "guid")); }
                    entry?.Finish(state == "completed");
                    break;
            }
        }

        /// <summary>
        /// At program exit: closes this program's pages, and the browser too unless another
        /// program still has pages attached to it.
        /// </summary>
        void Shutdown() {
            if (HasExited) return;
            try {
                string[] mine;
                lock (pages) mine = pages.Keys.ToArray();
                foreach (string id in mine) Connection.SendAsync("Target.closeTarget", Json.Args("targetId", id)).Wait(1000);
                var targets = Connection.SendAsync("Target.getTargets").Result;
                bool others = (targets["targetInfos"] as System.Collections.IEnumerable).Cast<Dictionary<string, object>>()
                    .Any(t => Json.Text(t, "type") == "page" && Json.Flag(t, "attached") && !mine.Contains(Json.Text(t, "targetId")));
                if (others) return;
                closing = true;
                Connection.SendAsync("Browser.close").Wait(2000);
                if (process != null && !process.WaitForExit(3000)) Kill();
            } catch { Kill(); }
        }

        static void ShutdownAll() {
            Task<BrowserProcess>[] all;
            lock (running) all = running.Values.ToArray();
            foreach (var task in all) if (task.Status == TaskStatus.RanToCompletion) task.Result.Shutdown();
        }
    }
}
