/*
 * Drives the live-room capture side of the workbench window. It pairs with the collection service
 * through a modal dialog, turns on timed capture with the assistant overlay, and reads a JSON
 * sample from the console page by script on each capture. A sample must pass an origin and path
 * check. It then goes back to the page as overlay context and, unless historical or from the
 * control page, is queued on Collector for upload. Flags such as CaptureEnabled, requestedAssist
 * and backgroundTabs gate every step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Beldetro.Client {
    internal sealed partial class LiveWindow : Form {
        /// <summary>
        /// Fire-and-forget: the hide call runs only when the view has a live CoreWebView2, and any
        /// script failure is swallowed.
        /// </summary>
        async void ClosePlatformPanel(Microsoft.Web.WebView2.WinForms.WebView2 view) {
            try { if (view.CoreWebView2 != null) await ReadPage(view, "window.BeldetroLiveAssist&&window.BeldetroLiveAssist.hide()"); } catch {}
        }
        async Task OpenCollectorDialog() {
            if (LiveAllowed) {
                if (Collector.Bound)
                    MessageBox.Show(this, "当前连接：" + Collector.Account + "\n上传队列：待传 " + Collector.Pending + " 条（0 条只代表已传完）\n采集状态：" + CollectionHealth + "\n" + Collector.Error, "采集连接");
                else {
                using (var dialog = new Form { Text = "连接本机采集", Size = new Size(560, 350), StartPosition = FormStartPosition.CenterParent, Font = Font, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false }) {
                var note = new Label { Text = "粘贴该直播间的固定配对码，连接后自动开始采集。", AutoSize = false, Size = new Size(500, 40), Location = new Point(20, 20) };
                var code = new TextBox { Location = new Point(20, 55), Width = 445, MaxLength = 32 };
                var name = new TextBox { Location = new Point(20, 100), Width = 445, MaxLength = 60, Text = Environment.MachineName + " · 星桥工作台" };
                var error = new Label { Location = new Point(20, 138), Size = new Size(500, 72), ForeColor = Color.Firebrick };
                var save = new Button { Text = "连接并开启自动采集", Location = new Point(300, 230), Width = 205, Height = 36 };
                dialog.Controls.AddRange(new Control[] { note, code, name, error, save });
                // Save is disabled while Pair runs so a second click cannot start another pairing.
                // The dialog closes only on success. On failure, InvalidOperationException
                // messages are shown as they are, while other errors get a generic retry hint, and
                // the button is re-enabled.
                save.Click += async (s, ea) => { save.Enabled = false; try { await Collector.Pair(code.Text, name.Text); dialog.Close(); } catch (Exception ex) { error.Text = ex is InvalidOperationException ? ex.Message : "连接暂未完成，请检查配对码和网络后重试。"; save.Enabled = true; } };
                dialog.ShowDialog(this);
                }
                // Checked after the dialog closes, so dismissing it without pairing publishes
                // nothing and starts no capture.
                if (Collector.Bound) { await PublishStatus(); await StartAutomaticCapture(); }
                }
            }
        }
        async Task ReceiveCapture(Microsoft.Web.WebView2.WinForms.WebView2 view) {
            if (!LiveAllowed || !CaptureEnabled || recoveringBrowser || recoveringPages.Contains(view) || view.IsDisposed || view.CoreWebView2 == null || !IsCapturePage(view.CoreWebView2.Source)) return;
            // Recorded before the script await so a navigation during the read can be detected
            // below.
            string source = view.CoreWebView2.Source;
            try {
                string rawMessage = await ReadPage(view, captureScript);
                // Results are dropped if capture was switched off meanwhile, if the page moved to
                // another source, if the script returned null, or if the payload exceeds 65536
                // characters.
                if (!LiveAllowed || !CaptureEnabled || view.IsDisposed || source != view.CoreWebView2.Source || rawMessage == "null" || rawMessage.Length > 65536) return;
                var data = json.Deserialize<Dictionary<string, object>>(rawMessage);
                var page = new Uri(source);
                // The sample must report the same scheme-and-host and path as the page that
                // produced it; the trailing slash is trimmed so "/a/" matches "/a".
                if (Convert.ToString(data["origin"]) != page.GetLeftPart(UriPartial.Authority) || Convert.ToString(data["path"]) != page.AbsolutePath.TrimEnd('/')) return;
                string state = Convert.ToString(data["state"]);
                if ((state != "live" && state != "idle" && state != "needs_login" && state != "unrecognized") || !(data["metrics"] is Dictionary<string, object>)) return;
                // Mirror views only refresh the overlay and never queue a sample.
                if (VisibleConsoleMirror(view)) {
                    data = PrepareMirrorSample(view, data);
                    try { await PublishAssist(view, data); } catch {}
                    return;
                }
                PrepareSample(view, data);
                try { await PublishAssist(view, data); } catch {}
                // Control-page samples feed the overlay only; other live samples go to the upload
                // queue.
                if (!Historical(data) && Convert.ToString(data["path"]) != "/dashboard/live/control") Collector.Enqueue(data);
            } catch {}
        }
        async Task ToggleCapture(bool openConsole) {
            if (!LiveAllowed) { ShowWorkspace(); return; }
            await EnsurePlatformEnvironment();
            CaptureEnabled = true; AssistMode = true;
            autoCapture.Text = "暂停自动采集";
            captureTimer.Start();
            split.Panel1Collapsed = false;
            split.Panel2Collapsed = true;
            SyncPlatformHosts();
            if (openConsole) await ShowConsole();
            // This first pass injects the script without showing it unless this view was already
            // requested; the second pass, after requestedAssist is set, appends the show call.
            await EnsureAssist(Current);
            requestedAssist = Current;
            await EnsureAssist(Current);
            await CaptureOnce();
            status.Text = "直播助手已打开；登录百应后可读取商品，设置好后手动开始。";
        }
        async Task EnsureAssist(Microsoft.Web.WebView2.WinForms.WebView2 target) {
            if (target == null || target.IsDisposed || target.CoreWebView2 == null || assistScript == null || SourcePath(target) != "/dashboard/live/control" || backgroundTabs.ContainsKey(target)) return;
            try {
                target.ZoomFactor = 1;
                string script = assistScript; bool show = Object.ReferenceEquals(requestedAssist, target);
                if(show) script = script + "\n;!!window.BeldetroLiveAssist&&(window.BeldetroLiveAssist.show(),true);";
                string result = await ReadPage(target, script);
                // The request is cleared only when show reported true and the view is still the
                // requested one, so a failed show is retried on the next pass.
                if(show && result == "true" && Object.ReferenceEquals(requestedAssist, target)) requestedAssist = null;
            }
            catch {}
        }
        async Task PublishAssist(Microsoft.Web.WebView2.WinForms.WebView2 target, Dictionary<string,object> data) {
            if (backgroundTabs.ContainsKey(target) || !IsCapturePage(target.CoreWebView2.Source)) return;
            // State becomes "paused" while capture is off, "history" for historical samples, and
            // otherwise the sample's own state; metrics is null when the sample has none.
            string running = await ReadPage(target, "window.BeldetroLiveAssist&&window.BeldetroLiveAssist.updateContext(" + json.Serialize(new { state = CaptureEnabled ? (Historical(data) ? (object)"history" : data["state"]) : "paused", room_id = data["room_id"], metrics = data.ContainsKey("metrics") ? data["metrics"] : null }) + ")");
            if (running == "true") assistRunning.Add(target); else assistRunning.Remove(target);
        }
    }
}
