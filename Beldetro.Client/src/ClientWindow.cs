/*
 * Hosts the business site in a WebView2-based window that can run as a top-level form, be embedded
 * into another control, or open as a popup child that shares the parent's browser environment.
 * Initialize prepares the control, injects page scripts, and wires navigation, download,
 * permission and keyboard handlers. The page scripts record edits and in-flight write requests on
 * the top window, and CanLeave, SafeForAutomaticUpdate and ReadyForManualUpdate read them back. A
 * two-minute timer and each successful load call CheckVersion, which compares the server's
 * release_version with the version the page was loaded under and reveals UpdateButton when they
 * differ.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Beldetro.Client {
    /// <summary>
    /// One instance per window; popups created by OnNewWindow are also ClientWindow instances
    /// tracked in the opener's children list.
    /// </summary>
    internal sealed class ClientWindow : Form {
        /// <summary>
        /// Exposed so callers can reach CoreWebView2, which is only usable after Initialize has set
        /// Ready.
        /// </summary>
        internal readonly WebView2 Browser = new WebView2();
        /// <summary>
        /// Scheme and host prefix that every start page, API call and origin check is built from,
        /// e.g. BusinessOrigin + "/departments.html".
        /// </summary>
        internal readonly string BusinessOrigin;
        /// <summary>
        /// WebView2 user data folder; ProfileFolder returns its parent directory.
        /// </summary>
        private readonly string profile;
        /// <summary>
        /// Popups skip the automatic Initialize on Shown and the update timer, and may load
        /// about:blank as a top-level page.
        /// </summary>
        private readonly bool popup;
        private readonly ToolStrip tools = new ToolStrip();
        private readonly ToolStripButton back = new ToolStripButton("返回");
        private readonly ToolStripButton home = new ToolStripButton("工作台");
        private readonly ToolStripButton refresh = new ToolStripButton("刷新");
        private readonly ToolStripButton print = new ToolStripButton("打印");
        private readonly ToolStripButton downloads = new ToolStripButton("下载记录");
        private readonly ToolStripButton check = new ToolStripButton("检查网页更新");
        /// <summary>
        /// Hidden until CheckVersion sees a release that differs from pageVersion; clicking it goes
        /// through RefreshPage and so through the unsaved-input prompt.
        /// </summary>
        internal readonly ToolStripButton UpdateButton = new ToolStripButton("有新版 · 保存后刷新");
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel("正在连接工作台…");
        private readonly ToolStripStatusLabel build = new ToolStripStatusLabel("电脑版");
        /// <summary>
        /// Full-area panel shown over the browser by ShowFailure, with a retry button.
        /// </summary>
        private readonly Panel failure = new Panel();
        private readonly Label failureMessage = new Label();
        /// <summary>
        /// Triggers background CheckVersion calls; started only for non-popup windows once ready,
        /// or on embedding.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Open popup children; they are removed on FormClosed and consulted before this window
        /// closes or updates.
        /// </summary>
        private readonly System.Collections.Generic.List<ClientWindow> children = new System.Collections.Generic.List<ClientWindow>();
        /// <summary>
        /// Separate HTTP client for version checks, so they do not go through the page's cookies or
        /// session.
        /// </summary>
        private readonly HttpClient health;
        /// <summary>
        /// Release the shown page was loaded under; latestVersion is the most recent one the server
        /// reported.
        /// </summary>
        private string pageVersion;
        private string latestVersion;
        /// <summary>
        /// checking stops overlapping version checks; closeApproved and closePending drive the
        /// two-pass close in OnClosing; bypass skips every unsaved-input prompt.
        /// </summary>
        private bool checking, closeApproved, closePending, bypass;
        /// <summary>
        /// Set at the end of a successful Initialize; nearly every command checks it before
        /// touching CoreWebView2.
        /// </summary>
        internal bool Ready;
        internal string ProfileFolder { get { return System.IO.Path.GetDirectoryName(profile); } }
        /// <summary>
        /// True after the first successful navigation; until then there is no page whose edits
        /// could be lost.
        /// </summary>
        private bool hadPage;
        /// <summary>
        /// Kept so popups can be initialized on the same environment, and so share the profile and
        /// session.
        /// </summary>
        private CoreWebView2Environment environment;
        /// <summary>
        /// Counters and last values that are updated by handlers below and never read inside this
        /// class.
        /// </summary>
        internal int CompletedDownloads;
        private readonly System.Collections.Generic.List<CoreWebView2DownloadOperation> activeDownloads = new System.Collections.Generic.List<CoreWebView2DownloadOperation>();
        private bool navigating;
        internal bool PrinterUsed;
        internal int BlockedNavigations;
        internal string DownloadPath;
        internal string LastError;

        /// <summary>
        /// Builds the whole UI synchronously; the browser itself is not created until Initialize
        /// runs.
        /// </summary>
        internal ClientWindow(string origin, string userProfile, bool isPopup) {
            BusinessOrigin = origin;
            profile = userProfile;
            popup = isPopup;
            this.Text = "博匠工作台 · 电脑版";
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.BackColor = Color.FromArgb(245, 247, 251);
            this.Size = new Size(1360, 900);
            this.MinimumSize = new Size(960, 640);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            string icon = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
            // The icon is optional; without app.ico next to the executable the default form icon
            // stays.
            if (System.IO.File.Exists(icon)) Icon = new Icon(icon);

            tools.GripStyle = ToolStripGripStyle.Hidden; tools.RenderMode = ToolStripRenderMode.System;
            tools.BackColor = Color.White; tools.Padding = new Padding(14,8,14,8); tools.AutoSize=false; tools.Height=54; tools.Font=this.Font;
            var product = new ToolStripLabel("B·  博匠"); product.Font=new Font("Microsoft YaHei UI",12F,FontStyle.Bold); product.Margin=new Padding(0,0,18,0); tools.Items.Add(product);
            // These six buttons are the set that SetCommands enables and disables together.
            foreach (ToolStripButton b in new[]{back,home,refresh,print,downloads,check}) { b.Padding=new Padding(8,4,8,4); tools.Items.Add(b); }
            UpdateButton.ForeColor=Color.FromArgb(30,95,210); UpdateButton.Visible=false; UpdateButton.Alignment=ToolStripItemAlignment.Right; tools.Items.Add(UpdateButton);
            var more = new ToolStripDropDownButton("更多"); more.Alignment=ToolStripItemAlignment.Right;
            more.DropDownItems.Add("放大   Ctrl + 加号",null,delegate{Zoom(.1);});
            more.DropDownItems.Add("缩小   Ctrl + 减号",null,delegate{Zoom(-.1);});
            more.DropDownItems.Add("恢复 100%   Ctrl + 0",null,delegate{Browser.ZoomFactor=1;});
            more.DropDownItems.Add(new ToolStripSeparator());
            more.DropDownItems.Add("打开下载文件夹",null,delegate{OpenDownloadsFolder();});
            // Hands the current page to the system browser only when Policy.IsBusiness accepts it,
            // so blob or about:blank popups are not sent out.
            more.DropDownItems.Add("用浏览器打开当前页面",null,delegate{ if(Ready && Policy.IsBusiness(Browser.Source.AbsoluteUri,BusinessOrigin)) OpenExternal(Browser.Source.AbsoluteUri,false); });
            more.DropDownItems.Add("关于 / 更新说明",null,delegate{ShowAbout();});
            tools.Items.Add(more);
            var strip = new StatusStrip(); strip.SizingGrip=true; status.Spring=true; status.TextAlign=ContentAlignment.MiddleLeft; strip.Items.Add(status); strip.Items.Add(build); strip.BackColor=this.BackColor;
            Browser.Dock=DockStyle.Fill; failure.Dock=DockStyle.Fill; failure.BackColor=this.BackColor; failure.Visible=false;
            failureMessage.AutoSize=false; failureMessage.Dock=DockStyle.Top; failureMessage.Height=180; failureMessage.Padding=new Padding(48,48,24,20); failureMessage.Font=new Font("Microsoft YaHei UI",12F);
            // Before initialization has succeeded there is no page to reload, so retry runs the
            // whole Initialize again.
            var retry = new Button{Text="重新连接",Location=new Point(48,200),Size=new Size(140,42),FlatStyle=FlatStyle.Flat}; retry.Click+=async delegate{ if(Ready) await RefreshPage(); else await Initialize(null,true);};
            failure.Controls.Add(retry); failure.Controls.Add(failureMessage);
            // Docking follows reverse order of addition, so the status strip and toolbar take
            // their edges first and the two fill controls share what is left; failure is brought
            // to the front when shown.
            Controls.Add(Browser); Controls.Add(failure); Controls.Add(tools); Controls.Add(strip);
            // Commands stay disabled until Initialize reaches Ready.
            tools.Dock=DockStyle.Top; strip.Dock=DockStyle.Bottom; SetCommands(false);

            back.Click+=async delegate{await Back();}; home.Click+=async delegate{await NavigateHome();}; refresh.Click+=async delegate{await RefreshPage();}; UpdateButton.Click+=async delegate{await RefreshPage();};
            check.Click+=async delegate{await CheckVersion(true);};
            // Records use of the printer because SafeForAutomaticUpdate refuses to update once
            // printing has happened in this window.
            print.Click+=delegate{ if(Ready){ this.PrinterUsed=true; Browser.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);} };
            downloads.Click+=delegate{ if(Ready) Browser.CoreWebView2.OpenDefaultDownloadDialog(); };
            // Redirects and cookies are off, so a login redirect surfaces as a non-success status
            // and the check fails, with no cookie being sent.
            var handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};
            // Ten-second timeout and a 64 KB response cap keep a slow or oversized status reply
            // from stalling the check.
            this.health=new HttpClient(handler); this.health.Timeout=TimeSpan.FromSeconds(10); this.health.MaxResponseContentBufferSize=65536; this.health.DefaultRequestHeaders.UserAgent.ParseAdd("BeldetroDesktop/0.4.28");
            // 120000 ms, so the background check runs every two minutes.
            this.updateTimer.Interval=120000; this.updateTimer.Tick+=async delegate{await CheckVersion(false);};
            // Resources are released only after the close has actually happened, not when it is
            // first requested.
            FormClosing+=OnClosing; FormClosed+=delegate{ updateTimer.Stop(); updateTimer.Dispose(); health.Dispose(); Browser.Dispose(); };
            // Popups are initialized by their opener in OnNewWindow with the shared environment
            // instead.
            if(!popup) Shown+=async delegate{await Initialize(null,true);};
        }

        private void SetCommands(bool enabled){foreach(ToolStripButton b in new[]{back,home,refresh,print,downloads,check}) b.Enabled=enabled;}

        /// <summary>
        /// Turns the form into a borderless child control that fills parent, hiding the toolbar and
        /// status strip; the host is expected to provide its own commands such as PrintCurrent and
        /// ShowDownloads.
        /// </summary>
        internal void EmbedForLive(Control parent) {
            TopLevel=false; FormBorderStyle=FormBorderStyle.None; MinimumSize=Size.Empty; Dock=DockStyle.Fill;
            // Embedded windows never go through Shown-based setup, so the update timer is started
            // here.
            tools.Visible=false; updateTimer.Start();
            foreach (Control control in Controls) if(control is StatusStrip) control.Visible=false;
            parent.Controls.Add(this); Show();
        }

        /// <summary>
        /// Tears down an embedded window directly instead of through Close, so OnClosing's prompts
        /// are not run; children are disposed first.
        /// </summary>
        internal void DiscardEmbedded() {
            updateTimer.Stop(); updateTimer.Dispose(); health.Dispose();
            foreach (ClientWindow child in children.ToArray()) child.Dispose();
            Browser.Dispose(); Dispose();
        }

        internal void ShowEmbeddedTools(bool visible) { tools.Visible=visible; }
        internal void PrintCurrent(){ if(Ready){ this.PrinterUsed=true; Browser.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);} }
        internal void ShowDownloads(){ if(Ready) Browser.CoreWebView2.OpenDefaultDownloadDialog(); }
        /// <summary>
        /// Returns true when the live page is already open or navigation to it was started, false
        /// when not ready or the user declines to leave.
        /// </summary>
        internal async Task<bool> OpenLiveAttendance() {
            if(!Ready) return false;
            if(Browser.Source.AbsoluteUri==BusinessOrigin+"/modern.html#live") return true;
            if(!await CanLeave("打开本班打卡")) return false;
            Browser.CoreWebView2.Navigate(BusinessOrigin+"/modern.html#live"); return true;
        }
        private bool attendanceCompact;
        /// <summary>
        /// The flag is stored before the readiness check, so the NavigationCompleted handler
        /// reapplies it on the next successful business page load.
        /// </summary>
        internal async Task SetAttendanceCompact(bool enabled) {
            this.attendanceCompact=enabled;
            if(!Ready || IsDisposed || !Policy.IsBusiness(Browser.CoreWebView2.Source,BusinessOrigin)) return;
            // Every rule is scoped to the data-beldetro-attendance attribute on the root element,
            // so the stylesheet has no effect until the paint function sets that attribute.
            string style="html[data-beldetro-attendance] .sidebar,html[data-beldetro-attendance] .topbar,html[data-beldetro-attendance] .page-footer,\r\n                html[data-beldetro-attendance] .page-heading,html[data-beldetro-attendance] .modern-live-tabs,\r\n                html[data-beldetro-attendance] #collectorQuick,html[data-beldetro-attendance] #liveDutyReminder,\r\n                html[data-beldetro-attendance] .experience-room-monitor,html[data-beldetro-attendance] .experience-room-sales,\r\n                html[data-beldetro-attendance] .experience-comments,html[data-beldetro-attendance] .live-room-settings{display:none!important}\r\n                html[data-beldetro-attendance] .app{margin:0!important;padding:0!important;min-width:0!important;width:100%!important}\r\n                html[data-beldetro-attendance] main{padding:12px!important;min-width:0!important}\r\n                html[data-beldetro-attendance] .collector-live-layout,html[data-beldetro-attendance] .experience-room-grid{display:grid!important;grid-template-columns:minmax(0,1fr)!important;min-width:0!important}\r\n                html[data-beldetro-attendance] .experience-room-card{min-width:0!important;width:auto!important}\r\n                html[data-beldetro-attendance] .experience-live-toolbar{display:flex!important;flex-wrap:wrap!important}\r\n                html[data-beldetro-attendance] .experience-live-toolbar>*{max-width:100%!important;min-width:0!important}\r\n                html[data-beldetro-attendance] .drawer,html[data-beldetro-attendance] .business-dialog{max-width:100vw!important}\r\n                html[data-beldetro-attendance] body{min-width:0!important}";
            var serializer=new JavaScriptSerializer();
            // Both values are JSON-serialized into the script to quote them safely; the style
            // element is reused by id, and the paint function is installed and bound to hashchange
            // only once per document, showing the compact layout only while the flag is on and the
            // hash is exactly #live.
            string script="(()=>{if(location.origin!=="+serializer.Serialize(BusinessOrigin)+")return;window.__beldetroAttendanceCompact="+(enabled?"true":"false")+
                ";let style=document.getElementById('beldetro-attendance-style');if(!style){style=document.createElement('style');style.id='beldetro-attendance-style';document.documentElement.append(style);}style.textContent="+serializer.Serialize(style)+
                ";if(!window.__beldetroAttendancePaint){window.__beldetroAttendancePaint=()=>document.documentElement.toggleAttribute('data-beldetro-attendance',!!window.__beldetroAttendanceCompact&&location.hash==='#live');addEventListener('hashchange',window.__beldetroAttendancePaint);}window.__beldetroAttendancePaint();})()";
            // Waits at most two seconds for the script; on timeout the task is left running, and
            // any script error is ignored.
            try{var task=Browser.ExecuteScriptAsync(script); var done=await Task.WhenAny(task,Task.Delay(2000)); if(done==task) await task;}catch{} 
        }
        /// <summary>
        /// Fire-and-forget wrapper for callers that cannot await.
        /// </summary>
        internal async void ClearAttendanceCompact() { await SetAttendanceCompact(false); }

        /// <summary>
        /// Asks each open popup first and stops at the first refusal, so this window's own prompt
        /// appears only after all children agree.
        /// </summary>
        internal async Task<bool> CanLeaveEmbedded() {
            foreach(ClientWindow child in children.ToArray()) if(!child.IsDisposed && !await child.CanLeave("关闭博匠工作台")) return false;
            return await CanLeave("关闭博匠工作台");
        }

        /// <summary>
        /// shared is the opener's environment for popups or null for a new one; navigate decides
        /// whether to load the start page right away.
        /// </summary>
        internal async Task Initialize(CoreWebView2Environment shared, bool navigate) {
            // Makes repeated calls, such as the retry button after success, harmless.
            if(Ready||IsDisposed) return;
            try{
                Directory.CreateDirectory(profile);
                var options = new CoreWebView2EnvironmentOptions{Language="zh-CN"};
                // A new environment is bound to the profile folder with Chinese UI language.
                this.environment = shared ?? await CoreWebView2Environment.CreateAsync(null, profile, options);
                await Browser.EnsureCoreWebView2Async(this.environment);
                var core=Browser.CoreWebView2;
                // Host objects, web messages, browser shortcuts, dev tools, password and form
                // autofill are turned off; keyboard shortcuts are reimplemented by the KeyDown
                // handler below.
                core.Settings.AreHostObjectsAllowed=false; core.Settings.IsWebMessageEnabled=false; core.Settings.AreBrowserAcceleratorKeysEnabled=false; core.Settings.AreDevToolsEnabled=false; core.Settings.IsPasswordAutosaveEnabled=false; core.Settings.IsGeneralAutofillEnabled=false; core.Settings.UserAgent+=" BeldetroDesktop/0.4.28";
                core.Profile.DefaultDownloadFolderPath=DownloadsFolder();
                // Registered before any navigation, so every document in every frame gets the edit
                // and write tracking.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(DirtyScript());
                // Runs only in the top frame on the business origin: it sets every localStorage
                // key matching bj-desktop-notice- followed by digits to 'off' and injects a style,
                // once per document, that hides the element #desktopNoticeToggle.
                await core.AddScriptToExecuteOnDocumentCreatedAsync("(()=>{if(window!==top||location.origin!=="+new JavaScriptSerializer().Serialize(BusinessOrigin)+"){return;}\r\n                  try{for(let i=0;i<localStorage.length;i++){const k=localStorage.key(i);if(/^bj-desktop-notice-[0-9]+$/.test(k))localStorage.setItem(k,'off');}}catch{}\r\n                  const paint=()=>{if(document.getElementById('beldetro-native-notice-ui'))return;const s=document.createElement('style');s.id='beldetro-native-notice-ui';s.textContent='#desktopNoticeToggle{display:none!important}';(document.head||document.documentElement).append(s);};\r\n                  if(document.documentElement)paint();else document.addEventListener('DOMContentLoaded',paint,{once:true});\r\n                })();");
                core.NavigationStarting += OnNavigation;
                // Subframes use the same rule as the main frame, plus about:blank and
                // about:srcdoc; blocked frame loads are counted but the user is not prompted.
                core.FrameNavigationStarting+=delegate(object s,CoreWebView2NavigationStartingEventArgs e){ if(!AllowedNavigation(e.Uri,true)){e.Cancel=true;BlockedNavigations++;} };
                core.NavigationCompleted+=async delegate(object s,CoreWebView2NavigationCompletedEventArgs e){
                    if(IsDisposed) return;
                    navigating=false;
                    // A successful load means the page now runs the latest release seen, so
                    // pageVersion catches up and the update button hides before a fresh check.
                    if(e.IsSuccess){hadPage=true;failure.Visible=false; status.Text="已连接 · 原账号与权限 · 数据保存到服务器"; back.Enabled=core.CanGoBack; if(latestVersion!=null){pageVersion=latestVersion; UpdateButton.Visible=false;} if(attendanceCompact) await SetAttendanceCompact(true); await CheckVersion(false);}
                    else if(e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) ShowFailure("暂时无法打开工作台","请检查网络，然后点击重新连接。",e.WebErrorStatus.ToString());
                };
                // Window title follows the page title, with a fallback when the page has none.
                core.DocumentTitleChanged+=delegate{ string t=core.DocumentTitle; Text=(string.IsNullOrWhiteSpace(t)?"博匠工作台":t)+" · 电脑版"; };
                core.NewWindowRequested+=OnNewWindow;
                core.DownloadStarting+=OnDownload;
                // Any certificate error cancels the request instead of offering to proceed.
                core.ServerCertificateErrorDetected+=delegate(object s,CoreWebView2ServerCertificateErrorDetectedEventArgs e){e.Action=CoreWebView2ServerCertificateErrorAction.Cancel;};
                // Links to external protocols are always refused.
                core.LaunchingExternalUriScheme+=delegate(object s,CoreWebView2LaunchingExternalUriSchemeEventArgs e){e.Cancel=true;};
                // Permissions fall back to WebView2's default prompt only for URLs that
                // Policy.IsBusiness accepts; every other origin is denied.
                core.PermissionRequested+=delegate(object s,CoreWebView2PermissionRequestedEventArgs e){e.State=Policy.IsBusiness(e.Uri,BusinessOrigin)?CoreWebView2PermissionState.Default:CoreWebView2PermissionState.Deny;};
                core.ProcessFailed+=delegate(object s,CoreWebView2ProcessFailedEventArgs e){status.Text="页面运行异常，请保存可保存的内容后重新打开客户端。";LastError=e.ProcessFailedKind.ToString();};
                // Each action is queued with BeginInvoke so it runs after the key event has
                // returned, and Handled stops the key from reaching the page.
                Browser.KeyDown+=delegate(object s,KeyEventArgs e){Keys key=e.KeyCode;bool ctrl=e.Control;
                    if(key==Keys.F5||(ctrl&&key==Keys.R)){e.Handled=true;this.BeginInvoke((Action)async delegate{await RefreshPage();});}
                    else if(ctrl&&key==Keys.P){e.Handled=true;this.BeginInvoke((Action)delegate{print.PerformClick();});}
                    else if(ctrl&&(key==Keys.Oemplus||key==Keys.Add)){e.Handled=true;this.BeginInvoke((Action)delegate{Zoom(0.1);});}
                    else if(ctrl&&(key==Keys.OemMinus||key==Keys.Subtract)){e.Handled=true;this.BeginInvoke((Action)delegate{Zoom(-0.1);});}
                    else if(ctrl&&key==Keys.D0){e.Handled=true;this.BeginInvoke((Action)delegate{Browser.ZoomFactor=1;});}
                };
                // Commands and the timer come on only after every handler is attached; popups
                // leave navigation to the NewWindow the opener assigns.
                Ready=true; SetCommands(true); failure.Visible=false; if(!popup) updateTimer.Start(); if(navigate) core.Navigate(BusinessOrigin+"/departments.html");
            } catch(WebView2RuntimeNotFoundException){
                // Missing runtime is reported separately from other startup errors; both leave
                // Ready false so retry runs Initialize again.
                ShowFailure("电脑缺少 Microsoft WebView2 运行组件","请安装微软 WebView2 后重新打开。\n可在安装包旁的使用说明中找到官方下载地址。","WebView2RuntimeNotFound");
            } catch(Exception ex){ ShowFailure("客户端启动未完成","请关闭此窗口后重试。",ex.GetType().Name); }
        }
        /// <summary>
        /// Builds the tracking script that keeps two values on the top window:
        /// __beldetroClientEdited for trusted user input and __beldetroClientWrites for write
        /// requests still in flight; frames that cannot reach top or are on another origin do
        /// nothing.
        /// </summary>
        private string DirtyScript(){ string expected=new JavaScriptSerializer().Serialize(BusinessOrigin); return @"(()=>{let root;try{root=window.top;if(root.location.origin!==" + expected + @")return;}catch{return;}
              if(root===window){root.__beldetroClientEdited=false;root.__beldetroClientWrites=0;}
              const begin=()=>{root.__beldetroClientWrites=(root.__beldetroClientWrites||0)+1;};
              const end=()=>{root.__beldetroClientWrites=Math.max(0,(root.__beldetroClientWrites||0)-1);};
              const mutating=m=>!['GET','HEAD','OPTIONS'].includes(String(m||'GET').toUpperCase());
              const nativeFetch=window.fetch;window.fetch=function(input,init){const write=mutating(init?.method||input?.method);if(write)begin();try{return nativeFetch.apply(this,arguments).finally(()=>{if(write)end();});}catch(e){if(write)end();throw e;}};
              const open=XMLHttpRequest.prototype.open,send=XMLHttpRequest.prototype.send;
              XMLHttpRequest.prototype.open=function(method){this.__beldetroWrite=mutating(method);return open.apply(this,arguments);};
              XMLHttpRequest.prototype.send=function(){if(this.__beldetroWrite){begin();this.addEventListener('loadend',end,{once:true});}try{return send.apply(this,arguments);}catch(e){if(this.__beldetroWrite)end();throw e;}};
              document.addEventListener('input',e=>{if(e.isTrusted && e.target.matches('input,textarea,[contenteditable]'))root.__beldetroClientEdited=true;},true);
              document.addEventListener('change',e=>{if(e.isTrusted && e.target.matches('input,select,textarea'))root.__beldetroClientEdited=true;},true);
              document.addEventListener('reset',e=>{if(e.target.id==='loginForm')root.__beldetroClientEdited=false;},true);
            })();"; }
        /// <summary>
        /// Top-level about:blank is allowed only for popups; about:srcdoc is allowed only in
        /// frames.
        /// </summary>
        private bool AllowedNavigation(string url,bool frame){ return Policy.IsBusiness(url,BusinessOrigin) || Policy.IsBlob(url,BusinessOrigin) || ((frame || popup) && url=="about:blank") || (frame && url=="about:srcdoc"); }
        private void OnNavigation(object sender,CoreWebView2NavigationStartingEventArgs e){
            if(!AllowedNavigation(e.Uri,false)){
                e.Cancel=true; BlockedNavigations++;
                // A user-initiated link that Policy.IsExternalWeb accepts is offered to the system
                // browser after the event returns; anything else just shows a status message.
                if(e.IsUserInitiated && Policy.IsExternalWeb(e.Uri)) this.BeginInvoke((Action)delegate{OpenExternal(e.Uri,true);});
                else status.Text="此链接不能在工作台中打开。";
                return;
            }
            // Cleared again in NavigationCompleted; while set, both update readiness checks
            // refuse.
            navigating=true; status.Text="正在读取页面…";
        }
        /// <summary>
        /// Strictest readiness test for applying an update without the user: it needs a loaded idle
        /// page, no printing, close, download, popup or disabled form, and then asks the page
        /// itself.
        /// </summary>
        internal async Task<bool> SafeForAutomaticUpdate() {
            if(!Ready || !hadPage || navigating || PrinterUsed || closePending || activeDownloads.Count>0 || children.Count>0 || !Enabled) return false;
            // The page refuses if it is still loading, has edits or pending writes, holds selected
            // files, or shows any visible dialog or .modal element.
            const string script = @"(()=>{if(document.readyState!=='complete'||window.__beldetroClientEdited||window.__beldetroClientWrites)return false;
                  if(document.querySelector('input[type=file]')&&Array.from(document.querySelectorAll('input[type=file]')).some(e=>e.files?.length))return false;
                  return !Array.from(document.querySelectorAll('dialog[open],[role=dialog],.modal')).some(e=>e.getClientRects().length&&getComputedStyle(e).visibility!=='hidden');})()";
            try {
                // Anything but the exact string "true" within two seconds, including a timeout or
                // script error, counts as not safe.
                Task<string> task=Browser.ExecuteScriptAsync(script); var first=await Task.WhenAny(task,Task.Delay(2000));
                return first==task && await task=="true";
            } catch { return false; }
        }
        /// <summary>
        /// Looser test used when the user asks for an update: edits, printing, selected files and
        /// open dialogs are not checked, only a loaded page without pending writes.
        /// </summary>
        internal async Task<bool> ReadyForManualUpdate() {
            if(!Ready || !hadPage || navigating || activeDownloads.Count>0 || children.Count>0) return false;
            const string script = "document.readyState==='complete' && !window.__beldetroClientWrites";
            try { Task<string> task=Browser.ExecuteScriptAsync(script); var first=await Task.WhenAny(task,Task.Delay(2000)); return first==task && await task=="true"; } catch { return false; }
        }
        /// <summary>
        /// Returns true without prompting when bypass is set, before initialization or before any
        /// page has loaded; if the page does not answer, the user is still asked rather than
        /// silently allowed.
        /// </summary>
        internal async Task<bool> CanLeave(string action){
            if(!bypass && Ready && hadPage){ string edited; try{ edited=await Browser.ExecuteScriptAsync("Boolean(window.__beldetroClientEdited)"); }catch{return Confirm("页面暂时没有响应。请确认已保存后再"+action+"，继续吗？");} if(edited=="true") return Confirm("本页输入过内容。请确认已经保存，再"+action+"。\n\n继续将离开当前页面，未保存的填写内容可能丢失。"); }
            return true;
        }
        /// <summary>
        /// Cancel is the default button, so pressing Enter keeps the user on the page.
        /// </summary>
        internal bool Confirm(string message) {
            return MessageBox.Show(this,message,"请先保存手头内容",MessageBoxButtons.OKCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.OK;
        }
        /// <summary>
        /// The failure panel is hidden before reloading so the reloaded page is visible.
        /// </summary>
        internal async Task RefreshPage(){ if(Ready && await CanLeave("刷新")){failure.Visible=false;Browser.CoreWebView2.Reload();} }
        internal async Task NavigateHome(){ if(Ready && await CanLeave("回到工作台")){failure.Visible=false;Browser.CoreWebView2.Navigate(BusinessOrigin+"/departments.html");} }
        /// <summary>
        /// Back is only offered when there is history, and the prompt comes before going back.
        /// </summary>
        internal async Task Back(){ if(Ready && Browser.CoreWebView2.CanGoBack && await CanLeave("返回")) Browser.CoreWebView2.GoBack(); }
        /// <summary>
        /// Closes in two passes: the first is cancelled while prompts run asynchronously, and once
        /// everything agrees closeApproved is set and Close is queued again so the second pass
        /// returns at once.
        /// </summary>
        private async void OnClosing(object sender,FormClosingEventArgs e){
            // Shutdown and Task Manager closes are never delayed by prompts.
            if(closeApproved || bypass || e.CloseReason==CloseReason.WindowsShutDown || e.CloseReason==CloseReason.TaskManagerClosing) return;
            // A close request arriving while prompts are already open is cancelled and ignored.
            e.Cancel=true; if(closePending) return; closePending=true;
            try{
                foreach(ClientWindow child in children.ToArray()) if(!child.IsDisposed && !await child.CanLeave("关闭")) return;
                // Children are marked approved so their own OnClosing does not ask again; Close is
                // queued because this runs inside the cancelled FormClosing.
                if(await CanLeave("关闭")) { closeApproved=true; foreach(ClientWindow child in children.ToArray()) if(!child.IsDisposed){child.closeApproved=true;child.Close();} this.BeginInvoke((Action)Close); }
            } finally{ closePending=false; }
        }
        /// <summary>
        /// The deferral keeps WebView2 waiting while the async child setup runs; Handled stops
        /// WebView2 from opening its own window.
        /// </summary>
        private async void OnNewWindow(object sender,CoreWebView2NewWindowRequestedEventArgs e){
            var deferral=e.GetDeferral(); e.Handled=true;
            try{
                // Popups are only created when the opener page is on the business site, a business
                // blob, or a popup's about:blank.
                if(Policy.IsBusiness(Browser.CoreWebView2.Source,BusinessOrigin)||Policy.IsBlob(Browser.CoreWebView2.Source,BusinessOrigin)||(popup && Browser.CoreWebView2.Source=="about:blank")){
                    if(Policy.IsBusiness(e.Uri,BusinessOrigin)||Policy.IsBlob(e.Uri,BusinessOrigin)||e.Uri=="about:blank"){
                        var child=new ClientWindow(BusinessOrigin,profile,true);
                        children.Add(child); child.FormClosed+=delegate{children.Remove(child);}; child.Show(this);
                        // The child reuses this environment so it shares cookies and profile with
                        // the opener.
                        await child.Initialize(environment,false);
                        // If the child failed to initialize it is closed with bypass set, and
                        // WebView2 gets no new window.
                        if(child.Ready) e.NewWindow = child.Browser.CoreWebView2; else {child.bypass=true;child.Close();}
                    } else if(e.IsUserInitiated && Policy.IsExternalWeb(e.Uri)) this.BeginInvoke((Action)delegate{OpenExternal(e.Uri,true);});
                }
            } finally{deferral.Complete();}
        }
        /// <summary>
        /// Only downloads from business or blob URLs are allowed; anything else is cancelled before
        /// the user sees a dialog.
        /// </summary>
        private void OnDownload(object sender,CoreWebView2DownloadStartingEventArgs e){
            if(!Policy.IsBusiness(e.DownloadOperation.Uri,BusinessOrigin) && !Policy.IsBlob(e.DownloadOperation.Uri,BusinessOrigin)) { e.Cancel=true; return; }
            var deferral=e.GetDeferral();
            // The save dialog is shown after the event returns, while the deferral holds the
            // download open until a path is set or cancelled.
            this.BeginInvoke((Action)delegate {
                try{
                    string chosen=null;
                    // The suggested name goes through Policy.SafeDownloadName and the dialog
                    // starts in the app's download folder.
                    using (var dialog=new SaveFileDialog()){ dialog.Title="保存博匠导出文件"; dialog.InitialDirectory=DownloadsFolder(); dialog.FileName=Policy.SafeDownloadName(e.ResultFilePath); dialog.OverwritePrompt=true; if(dialog.ShowDialog(this)==DialogResult.OK) chosen=dialog.FileName; }
                    if(chosen==null){ e.Cancel=true; return; }
                    // Tracked downloads block both update readiness checks until they leave the
                    // InProgress state.
                    e.ResultFilePath=chosen; DownloadPath=chosen; activeDownloads.Add(e.DownloadOperation);
                    e.DownloadOperation.StateChanged+=delegate {
                        if(IsDisposed) return;
                        // Any state other than InProgress, completed or interrupted, ends
                        // tracking.
                        if(e.DownloadOperation.State!=CoreWebView2DownloadState.InProgress) activeDownloads.Remove(e.DownloadOperation);
                        if(e.DownloadOperation.State==CoreWebView2DownloadState.Completed){ CompletedDownloads++; status.Text="文件已保存 · "+System.IO.Path.GetFileName(chosen); }
                        if(e.DownloadOperation.State==CoreWebView2DownloadState.Interrupted){ status.Text="下载未完成，请在下载记录中查看或重新导出。"; }
                    };
                    status.Text="正在保存文件…";
                } finally { deferral.Complete(); }
            });
        }
        /// <summary>
        /// manual selects whether success and failure are reported in the status bar; background
        /// checks fail quietly apart from LastError.
        /// </summary>
        internal async Task CheckVersion(bool manual){
            if(checking || IsDisposed) return;
            checking=true; check.Enabled=false;
            try{
                using(var req=new HttpRequestMessage(HttpMethod.Get,BusinessOrigin+"/api/auth/status")){
                // No-cache and no-store ask intermediaries for a fresh copy, so a new release is
                // seen promptly.
                req.Headers.CacheControl=new System.Net.Http.Headers.CacheControlHeaderValue{NoCache=true,NoStore=true};
                using(var response=await health.SendAsync(req,HttpCompletionOption.ResponseContentRead)){ response.EnsureSuccessStatusCode(); string body=await response.Content.ReadAsStringAsync();
                var data=new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(body); object raw;
                // A missing, null, empty or over-160-character release_version is treated as a
                // failed check.
                if(!data.TryGetValue("release_version",out raw) || raw==null) throw new System.IO.InvalidDataException(); string v=Convert.ToString(raw);
                if(v.Length==0 || v.Length>160) throw new System.IO.InvalidDataException();
                // The first version seen becomes the baseline, so the first check never shows the
                // update button.
                latestVersion=v; if(pageVersion==null) pageVersion=v;
                // For example, a page loaded under release A gives pageVersion A; if a later check
                // returns B, the button appears until a successful reload sets pageVersion to B.
                if(pageVersion!=v){ UpdateButton.Visible=true; status.Text="业务系统有更新，请保存后点击右上角刷新。"; }
                else if(manual) status.Text="业务系统已连接，当前网页已是最新";
                build.ToolTipText="业务系统："+v+"\n客户端：0.4.28";
                }
                }
            } catch(Exception ex){ LastError=ex.GetType().Name; if(manual) status.Text="暂时无法检查业务更新，请稍后重试；当前页面继续保留。"; }
            finally{ checking=false; if(!IsDisposed) check.Enabled=Ready; }
        }
        /// <summary>
        /// The error code is shown under the message and stored in LastError.
        /// </summary>
        private void ShowFailure(string title,string help,string code){ LastError=code; failureMessage.Text=title+"\n\n"+help+"\n"+code; failure.Visible=true; failure.BringToFront(); status.Text=title; }
        /// <summary>
        /// Zoom is clamped to 60–200%; at 1.95 a step of +0.1 gives 2.05, which is held at 2.0.
        /// </summary>
        private void Zoom(double delta){ Browser.ZoomFactor=Math.Max(0.6,Math.Min(2.0,Browser.ZoomFactor+delta)); }
        private static string DownloadsFolder(){
            // Created on demand under the user's Downloads folder, so the default download path
            // and save dialog always point to an existing directory.
            string folder=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads","博匠");
            Directory.CreateDirectory(folder); return folder;
        }
        private void OpenDownloadsFolder(){ Process.Start(new ProcessStartInfo("explorer.exe","\""+DownloadsFolder()+"\"") { UseShellExecute=true }); }
        /// <summary>
        /// When ask is true, only the host of the URL is shown in the confirmation, and the URL
        /// must pass Policy.IsExternalWeb before anything opens.
        /// </summary>
        private void OpenExternal(string url,bool ask){ if(!Policy.IsExternalWeb(url)) return; if(ask && MessageBox.Show(this,"该链接将使用电脑浏览器打开：\n"+new Uri(url).Host,"打开外部网站",MessageBoxButtons.OKCancel)!=DialogResult.OK) return; Process.Start(new ProcessStartInfo(url){UseShellExecute=true}); }
        private void ShowAbout() {
            MessageBox.Show(this,"博匠工作台 · Windows 电脑版 0.4.28\n\n客服、管理、仓库和生产共用现有系统。\n原账号登录，功能权限由服务器控制。\n\n业务更新：保存后刷新，或下次重新打开即可。\n客户端更新：后台下载，电脑空闲且工作已保存时自动完成；正常退出后也可完成更新。\n\n支持文件选择、另存导出、打印、下载记录。\n需要联网。直播岗位可使用内置直播助手。\n使用服务器上的真实业务数据，请勿随意提交测试单。","关于博匠工作台",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
    }
}
