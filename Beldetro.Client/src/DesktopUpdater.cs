/*
 * Keeps an installed copy current by polling a signed release manifest on a 30-second UI timer,
 * verifying and storing the installer in a per-version folder, and handing over to it. Check
 * fetches and verifies the manifest and signature, reuses or downloads setup.exe, and records the
 * release as pending. Tick runs due checks and, once the app has run and the user has been idle
 * five minutes and the owner reports it safe, calls Prepare. Prepare writes a ticket, launches the
 * installer with its token and waits for a ".prepared" marker, and any failure goes through
 * CancelHandoff.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;

namespace Beldetro.Client {
    internal sealed class DesktopUpdater : IDisposable {
        /// <summary>
        /// nextCheck starts 20 seconds after construction, so the first check waits past startup.
        /// checking, ticking and handingOff guard against reentry, because the async Tick and Click
        /// handlers can fire again before an earlier await finishes.
        /// </summary>
        private readonly LiveWindow owner; private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 30000 }; private readonly HttpClient http; private DateTime nextCheck = DateTime.UtcNow.AddSeconds(20); private DesktopRelease pending; private bool checking, ticking, handingOff, disposed; private readonly ToolStripMenuItem menu; private DateTime started = DateTime.UtcNow; private string handoffToken;
        [StructLayout(LayoutKind.Sequential)] private struct LastInput { internal uint size; internal uint time; }
        [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInput info);
        [DllImport("user32.dll")] internal static extern bool IsWindowEnabled(IntPtr hwnd);
        internal string Phase { get; private set; }
        /// <summary>
        /// TickCount values wrap around, but unsigned subtraction still gives the right gap: now 5
        /// and last input 0xFFFFFFFB give 10. A gap at or above 0x80000000 means the input appears
        /// to come after now, so it counts as zero idle, and so does a failed call. size is 8
        /// because the struct holds two uints.
        /// </summary>
        internal static uint IdleMilliseconds() { LastInput i = new LastInput { size = 8 }; if (!GetLastInputInfo(ref i)) return 0; uint now = unchecked((uint)Environment.TickCount); uint used = now - i.time; return used >= 0x80000000 ? 0 : used; }
        /// <summary>
        /// 300000 ms is five minutes, and all four conditions must hold.
        /// </summary>
        internal static bool IdleEnough(uint idle, bool pageSafe, bool liveBusy, bool windowEnabled) { return idle >= 300000 && pageSafe && !liveBusy && windowEnabled; }
        internal DesktopUpdater(LiveWindow window, ToolStripMenuItem item) {
            owner = window; menu = item;
            // Redirects are not followed, so a redirect reply is not 200 and makes Fetch throw.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            http.Timeout = TimeSpan.FromSeconds(90);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("BeldetroDesktopUpdater/0.4.28");
            http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
            // If a release is already pending, a click updates at once; otherwise it starts a
            // manual check.
            timer.Tick += async delegate { await Tick(); }; menu.Click += async delegate { if (pending != null) await owner.UpdateNow(); else await Check(true); };
            // Only an installed copy starts the timer; otherwise the menu shows a notice and no
            // automatic checks run.
            if (UpdateProtocol.IsInstalled()) { timer.Start(); UpdatePaths.Log("auto_update_enabled", Policy.Version); } else menu.Text = "软件更新：请使用安装版";
        }

        /// <summary>
        /// Buffers the whole body in memory, capped at limit bytes twice: up front from
        /// Content-Length when the server sends one, and again while streaming, so a missing or
        /// wrong length still cannot exceed the cap. The 90-second token covers both the headers
        /// and the body reads.
        /// </summary>
        private async Task<byte[]> Fetch(string url, int limit) {
            using (CancellationTokenSource cancel = new CancellationTokenSource(TimeSpan.FromSeconds(90)))
            using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token)) {
                if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("更新服务暂不可用");
                if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value > limit) throw new InvalidDataException();
                using (Stream input = await response.Content.ReadAsStreamAsync()) using (MemoryStream output = new MemoryStream()) {
                    byte[] buffer = new byte[16384]; int n;
                    while ((n = await input.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0) { if (output.Length + n > limit) throw new InvalidDataException(); output.Write(buffer, 0, n); }
                    return output.ToArray();
                }
            }
        }

        internal async Task Check(bool manual) {
            if (checking || disposed || handingOff || !UpdateProtocol.IsInstalled()) return; checking = true;
            try {
                menu.Text = "正在检查软件更新…";
                byte[] release = await Fetch("https://updates.example/downloads/desktop-release.json", 65536);
                byte[] signature = await Fetch("https://updates.example/downloads/desktop-release.sig", 4096);
                // The signature text is trimmed and decoded from base64 before Verify. The
                // five-minute delay is set here only after verification succeeds; failures reach
                // the catch, which sets the same delay.
                DesktopRelease remote = UpdateProtocol.Verify(release, Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(signature).Trim())); nextCheck = DateTime.UtcNow.AddMinutes(5);
                if (!UpdateProtocol.Newer(remote.version, Policy.Version)) { Phase = "current"; menu.Text = "当前版本 0.4.28 · 已是最新"; UpdatePaths.Log("up_to_date", Policy.Version); return; }
                if (UpdatePaths.IsFailed(remote.version)) { Phase = "failed"; menu.Text = "软件更新已暂缓，继续使用当前版本"; return; }
                string folder = UpdatePaths.ReleaseFolder(remote.version); Directory.CreateDirectory(folder); string setup = Path.Combine(folder, "setup.exe");
                // A setup.exe already in the folder that passes CheckFile is reused. Any
                // exception, including a missing file, just means it is downloaded again.
                bool cached=false; try { UpdateProtocol.CheckFile(remote,setup); cached=true; } catch {}
                // The download is written to a .part file, flushed to disk and checked before it
                // replaces setup.exe, so setup.exe is only replaced by a file that passed
                // CheckFile. The manifest size serves as the download cap.
                if (!cached) { Phase="downloading"; menu.Text="软件更新正在后台下载…"; UpdatePaths.Log("downloading",remote.version); byte[] setupBytes=await Fetch(remote.url,(int)remote.size); string part=setup+".part"; using (FileStream file=new FileStream(part,FileMode.Create,FileAccess.Write,FileShare.None)) { file.Write(setupBytes,0,setupBytes.Length); file.Flush(true); } UpdateProtocol.CheckFile(remote,part); if(File.Exists(setup)) File.Replace(part,setup,null); else File.Move(part,setup); }
                // Stores the verified manifest and signature in the folder that Prepare later
                // passes to ReadRelease.
                UpdatePaths.AtomicWrite(Path.Combine(folder, "release.json"), System.Text.Encoding.UTF8.GetString(release)); UpdatePaths.AtomicWrite(Path.Combine(folder, "release.sig"), System.Text.Encoding.UTF8.GetString(signature)); pending = remote; ShowPending(); UpdatePaths.Log("waiting_for_idle", remote.version);
            } catch (Exception error) { nextCheck = DateTime.UtcNow.AddMinutes(5); if (pending == null) { Phase = "failed"; menu.Text = "版本 0.4.28 · 检查更新失败，点击重试"; } else ShowPending(); UpdatePaths.Log("check_retry_" + error.GetType().Name, Policy.Version); } finally { checking = false; }
        }
        internal string PendingVersion { get { return pending == null ? null : pending.version; } }
        private void ShowPending() { Phase = "waiting_pages"; menu.Text = "0.4.28 → " + pending.version + " · 已下载，更新并重启…"; menu.ToolTipText = "确认未开播、内容已保存、评论已传完且电脑空闲5分钟后自动更新。页面可以保留打开；直播或状态不明时不自动重启。也可点击立即更新。"; }

        private async Task Tick() {
            if (ticking || disposed || handingOff) return; ticking = true;
            try {
                if (DateTime.UtcNow >= nextCheck) await Check(false);
                if (pending != null && DateTime.UtcNow - started >= TimeSpan.FromMinutes(5) && IdleMilliseconds() >= 300000 && await owner.SafeForAutomaticUpdate()) {
                    // Idle time and safety are checked again because Prepare can wait up to 20
                    // seconds. If the user returned in that time, the handoff is cancelled instead
                    // of closing the window.
                    if (await Prepare(true)) { if (IdleMilliseconds() >= 300000 && await owner.SafeForAutomaticUpdate() && IdleMilliseconds() >= 300000) owner.CloseForAutomaticUpdate(); else CancelHandoff(); }
                }
            } catch { if (handingOff) CancelHandoff(); } finally { ticking = false; }
        }
        internal async Task<bool> Prepare(bool restart) {
            // Setting handingOff makes Check, Tick and further Prepare calls return early until
            // CancelHandoff clears it. The fresh token names this attempt's ticket files.
            if (pending == null || handingOff || disposed) return false; handingOff = true; Phase = "reloading"; string token = Guid.NewGuid().ToString("N"); handoffToken = token;
            try {
                // The release is read back from the folder and must match the pending version.
                string folder = UpdatePaths.ReleaseFolder(pending.version); DesktopRelease release = UpdateProtocol.ReadRelease(folder); string setup = Path.Combine(folder, "setup.exe"); if (release.version != pending.version) throw new InvalidDataException();
                // setup.exe stays open with read-only sharing while it is checked and launched, so
                // nothing can write or replace it in between. The ticket records this process's id
                // and start time, both versions, and the restart flag.
                using (FileStream check = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read)) { UpdateProtocol.CheckFile(release, setup); using (Process current = Process.GetCurrentProcess()) UpdatePaths.AtomicWrite(UpdatePaths.TicketFile(token,".json"), UpdatePaths.Json.Serialize(new UpdateTicket{token=token,parent=current.Id,parentStart=current.StartTime.ToUniversalTime().Ticks,from=Policy.Version,version=release.version,restart=restart,created=DateTime.UtcNow.Ticks})); using (Process helper = UpdateProtocol.Launch(setup, "/auto " + token)) {
                    // Success means the ".prepared" ticket file appears. If the installer exits,
                    // the updater is disposed, or 20 seconds pass, control falls through to
                    // CancelHandoff.
                    DateTime deadline=DateTime.UtcNow.AddSeconds(20); while(DateTime.UtcNow<deadline && !helper.HasExited && !disposed) { if(File.Exists(UpdatePaths.TicketFile(token,".prepared"))) return true; await Task.Delay(100); }
                } }
            } catch(Exception error){ UpdatePaths.Log("handoff_retry_" + error.GetType().Name,pending.version); }
            CancelHandoff(); return false;
        }
        /// <summary>
        /// handingOff is cleared even when the ".cancel" write fails, so later ticks can try again.
        /// </summary>
        internal void CancelHandoff() { try { if (handoffToken != null) UpdatePaths.AtomicWrite(UpdatePaths.TicketFile(handoffToken,".cancel"),"cancel"); } catch {} handingOff = false; if(pending!=null) Phase="waiting_pages"; }
        /// <summary>
        /// Setting disposed also ends Prepare's wait loop.
        /// </summary>
        public void Dispose() { disposed = true; timer.Stop(); timer.Dispose(); http.Dispose(); }
    }
}
