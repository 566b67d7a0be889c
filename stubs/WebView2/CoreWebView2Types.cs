/*
 * Stand-in for the WebView2 SDK's small types (Microsoft.Web.WebView2.Core): the enums, event
 * argument classes, settings, profile, cookies, deferral and download operation that the client
 * uses, with the SDK's names. The download list of a profile is kept here and shown by a plain
 * WinForms dialog in place of the runtime's download flyout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    /// <summary>
    /// Only part of the SDK's error list. Values such as CertificateCommonNameIsIncorrect or
    /// ServerUnreachable do not exist here, and the numbers behind the names differ from the SDK's.
    /// </summary>
    public enum CoreWebView2WebErrorStatus {
        Unknown, CertificateIsInvalid, Timeout, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect,
        HostNameNotResolved, OperationCanceled, ValidAuthenticationCredentialsRequired
    }
    /// <summary>
    /// The SDK also has kinds such as FrameRenderProcessExited and UtilityProcessExited, which this
    /// stub lacks.
    /// </summary>
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
    public enum CoreWebView2PrintDialogKind { Browser, System }

    /// <summary>Lets an event handler finish its work after it has returned.</summary>
    public class CoreWebView2Deferral {
        readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        internal CoreWebView2Deferral() { }
        internal Task Done => done.Task;
        public void Complete() { done.TrySetResult(true); }
        /// <summary>Completes when the handlers have returned and the deferral, if one was taken, is completed.</summary>
        internal static Task Settled(CoreWebView2Deferral deferral) { return deferral == null ? Task.FromResult(true) : deferral.Done; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool IsRedirected { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs {
        public bool IsNewDocument { get; internal set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs {
        public string RequestUri { get; internal set; }
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
    }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        CoreWebView2Deferral deferral;
        public CoreWebView2Deferral GetDeferral() { return deferral ?? (deferral = new CoreWebView2Deferral()); }
        internal Task Settled => CoreWebView2Deferral.Settled(deferral);
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
    }

    public class CoreWebView2WebResourceRequest {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
    }

    public class CoreWebView2WebResourceResponseView {
        readonly Func<Task<Stream>> content;
        internal CoreWebView2WebResourceResponseView(int status, Func<Task<Stream>> content) { StatusCode = status; this.content = content; }
        public int StatusCode { get; internal set; }
        /// <summary>The body as the browser received it; faults when the browser no longer keeps it.</summary>
        public Task<Stream> GetContentAsync() { return content(); }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponseView Response { get; internal set; }
    }

    /// <summary>
    /// Only Uri, State and StateChanged are offered. The SDK's operation also reports byte counts
    /// and its result file path, and it can be cancelled, paused and resumed.
    /// </summary>
    public class CoreWebView2DownloadOperation {
        public string Uri { get; internal set; }
        public CoreWebView2DownloadState State { get; internal set; }
        public event EventHandler<object> StateChanged;
        internal void Change(CoreWebView2DownloadState state) { State = state; StateChanged?.Invoke(this, null); }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        CoreWebView2Deferral deferral;
        public CoreWebView2Deferral GetDeferral() { return deferral ?? (deferral = new CoreWebView2Deferral()); }
        internal Task Settled => CoreWebView2Deferral.Settled(deferral);
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Only name, value, domain and path are kept. The SDK's cookie also has Expires, IsHttpOnly,
    /// IsSecure, SameSite and IsSession.
    /// </summary>
    public class CoreWebView2Cookie {
        public string Name { get; internal set; }
        public string Value { get; internal set; }
        public string Domain { get; internal set; }
        public string Path { get; internal set; }
    }

    public class CoreWebView2CookieManager {
        readonly CoreWebView2 core;
        internal CoreWebView2CookieManager(CoreWebView2 core) { this.core = core; }
        /// <summary>The cookies the browser would send to uri (all cookies when uri is empty).</summary>
        public async Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) {
            var parameters = string.IsNullOrEmpty(uri) ? null : Json.Args("urls", new[] { uri });
            var reply = await core.SendAsync("Network.getCookies", parameters);
            return (reply["cookies"] as System.Collections.IEnumerable).Cast<Dictionary<string, object>>()
                .Select(c => new CoreWebView2Cookie { Name = Json.Text(c, "name"), Value = Json.Text(c, "value"), Domain = Json.Text(c, "domain"), Path = Json.Text(c, "path") }).ToList();
        }
    }

    /// <summary>The settings of one view; UserAgent is applied to the page, the rest are kept.</summary>
    public class CoreWebView2Settings {
        readonly CoreWebView2 core;
        string userAgent;
        internal CoreWebView2Settings(CoreWebView2 core, string userAgent) { this.core = core; this.userAgent = userAgent; }
        /// <summary>
        /// These flags are only stored, so turning them off changes nothing in the page. In the SDK
        /// they take effect; for example, AreDevToolsEnabled set to false stops the DevTools from
        /// opening.
        /// </summary>
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public string UserAgent {
            get { return userAgent; }
            set { userAgent = value ?? ""; core.ApplyUserAgent(userAgent); }
        }
    }

    /// <summary>A finished or running download of a profile, as the download list shows it.</summary>
    internal sealed class DownloadEntry {
        internal string Guid, Uri, TemporaryPath, ResultFilePath;
        internal DateTime Started = DateTime.Now;
        internal CoreWebView2DownloadOperation Operation;
        /// <summary>Called on the browser's reading thread when chromium reports the end.</summary>
        internal Action<bool> Finish = delegate { };
    }

    /// <summary>One per user data folder, shared by every view on it.</summary>
    public class CoreWebView2Profile {
        static readonly Dictionary<string, CoreWebView2Profile> profiles = new Dictionary<string, CoreWebView2Profile>();
        internal readonly List<DownloadEntry> Downloads = new List<DownloadEntry>();
        Form dialog;

        internal static CoreWebView2Profile For(string folder) {
            lock (profiles) {
                if (!profiles.TryGetValue(folder, out var profile)) profiles[folder] = profile = new CoreWebView2Profile();
                return profile;
            }
        }

        public string DefaultDownloadFolderPath { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        internal void Record(DownloadEntry entry) {
            lock (Downloads) Downloads.Insert(0, entry);
            Refresh();
        }

        internal void Refresh() {
            var shown = dialog;
            if (shown != null && !shown.IsDisposed && shown.IsHandleCreated) shown.BeginInvoke((Action)(() => Fill(shown.Controls.OfType<ListView>().First())));
        }

        /// <summary>A plain window listing this profile's downloads; double-click opens a file.</summary>
        internal void ShowDownloads(IWin32Window owner) {
            if (dialog != null && !dialog.IsDisposed) { dialog.Activate(); return; }
            dialog = new Form { Text = "下载", Size = new System.Drawing.Size(640, 360), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
            var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            list.Columns.Add("文件", 220); list.Columns.Add("状态", 80); list.Columns.Add("位置", 320);
            list.ItemActivate += delegate {
                if (list.SelectedItems.Count == 0) return;
                var entry = (DownloadEntry)list.SelectedItems[0].Tag;
                if (entry.Operation.State == CoreWebView2DownloadState.Completed && File.Exists(entry.ResultFilePath))
                    try { Process.Start(new ProcessStartInfo(entry.ResultFilePath) { UseShellExecute = true }); } catch { }
            };
            Fill(list);
            dialog.Controls.Add(list);
            if (owner != null) dialog.Show(owner); else dialog.Show();
        }

        void Fill(ListView list) {
            list.Items.Clear();
            lock (Downloads) {
                foreach (var entry in Downloads) {
                    string state = entry.Operation.State == CoreWebView2DownloadState.Completed ? "已完成" : entry.Operation.State == CoreWebView2DownloadState.InProgress ? "正在下载" : "已中断";
                    list.Items.Add(new ListViewItem(new[] { System.IO.Path.GetFileName(entry.ResultFilePath), state, System.IO.Path.GetDirectoryName(entry.ResultFilePath) }) { Tag = entry });
                }
            }
        }
    }
}
