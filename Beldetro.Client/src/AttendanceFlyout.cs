/*
 * Hosts a second, embedded business page inside the live window as a card that can shrink to a
 * round button. The card and the button share one anchor point, which dragging updates, resizing
 * re-applies and a small JSON file keeps between sessions. The constructor builds the controls,
 * wires the drag handlers and loads the saved anchor. SetAvailable shows or tears down the entry,
 * and Open creates and initializes the embedded client on first use before revealing the card.
 * Collapse hides only the card, so the embedded page stays loaded, and the leave and update checks
 * defer to that client while it is attached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Beldetro.Client {
    // A draggable compact attendance view hosted inside the live window.
    internal sealed class AttendanceFlyout : IDisposable {
        private readonly LiveWindow owner;
        private readonly ClientWindow mainBusiness;
        private readonly Panel card = new Panel { BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Visible = false };
        private readonly Panel content = new Panel { Dock = DockStyle.Fill };
        private readonly Button bubble = new Button { Text = "打卡", Visible = false, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(35, 103, 225), ForeColor = Color.White, TabStop = true, AccessibleName = "展开本班打卡" };
        private bool opening;
        private bool available;
        /// <summary>
        /// Top-right corner shared by the card and the bubble, in owner client coordinates. It
        /// stays null until a drag or a saved file sets it, and Position then uses a default near
        /// the right edge.
        /// </summary>
        private Point? anchor;
        /// <summary>
        /// Set once a press turns into a drag, so the Click raised on release doesn't open the
        /// card. It is cleared on every new press or key press.
        /// </summary>
        private bool suppressClick;
        internal ClientWindow Client { get; private set; }
        internal Control DragTitle { get; private set; }
        internal Control DragBubble { get { return bubble; } }
        internal Rectangle PopupBounds { get { return card.Bounds; } }
        private string PositionFile { get { return Path.Combine(mainBusiness.ProfileFolder, "attendance-position.json"); } }
        internal bool Attached { get { return Client != null && !Client.IsDisposed; } }
        internal bool Expanded { get { return Attached && card.Visible; } }
        internal bool Collapsed { get { return Attached && bubble.Visible && !card.Visible; } }
        internal bool EntryVisible { get { return bubble.Visible; } }
        /// <summary>
        /// Covers both an open that is still in progress and a shown card, so both update checks
        /// refuse while either is true.
        /// </summary>
        internal bool Busy { get { return opening || Expanded; } }

        internal AttendanceFlyout(LiveWindow owner, ClientWindow business, Control workspace) {
            this.owner = owner; mainBusiness = business;
            var titlebar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(241, 246, 255) };
            var title = new Label { Text = "本班打卡 · 拖动可移动", AutoSize = true, Location = new Point(14, 15), Font = new Font(owner.Font, FontStyle.Bold) };
            titlebar.Controls.Add(title); DragTitle = titlebar;
            var close = new Button { Text = "收起", Dock = DockStyle.Right, Width = 64, FlatStyle = FlatStyle.Flat, AccessibleName = "收起本班打卡" };
            var workspaceButton = new Button { Text = "工作台", Dock = DockStyle.Right, Width = 78, FlatStyle = FlatStyle.Flat };
            close.FlatAppearance.BorderSize = workspaceButton.FlatAppearance.BorderSize = 0;
            close.Click += (_, __) => Collapse(); workspaceButton.Click += (_, __) => owner.ShowWorkspace();
            titlebar.Controls.Add(workspaceButton); titlebar.Controls.Add(close);
            card.Controls.Add(content); card.Controls.Add(titlebar);
            bubble.FlatAppearance.BorderSize = 0;
            bubble.Click += async (_, __) => { if (!suppressClick) await Open(); };
            // Keyboard activation doesn't pass through MouseDown, so the flag is cleared here to
            // let Enter or Space open the card after a drag.
            bubble.KeyDown += (_, __) => suppressClick = false;
            // The bubble drags itself, while the title bar and its label both move the whole card,
            // so grabbing the text drags too.
            AttachDrag(bubble, bubble); AttachDrag(titlebar, card); AttachDrag(title, card);
            LoadPosition();
            owner.Controls.Add(card); owner.Controls.Add(bubble);
            // Runs after LoadPosition so a saved anchor applies on the first layout.
            owner.Resize += OnResize; Position();
        }

        private void LoadPosition() {
            try {
                var saved = new JavaScriptSerializer().Deserialize<Dictionary<string, int>>(File.ReadAllText(PositionFile));
                // Values are widened to long before Math.Abs so an extreme int can't overflow. A
                // missing file, bad JSON or a missing key leaves the anchor null.
                if (saved.ContainsKey("x") && saved.ContainsKey("y") && Math.Abs((long)saved["x"]) < 100000L && Math.Abs((long)saved["y"]) < 100000L) anchor = new Point(saved["x"], saved["y"]);
            } catch {}
        }
        private void SavePosition() {
            if (!anchor.HasValue) return;
            // Write failures are swallowed, so an unwritable profile folder only loses the
            // remembered position.
            try { Directory.CreateDirectory(mainBusiness.ProfileFolder); File.WriteAllText(PositionFile, new JavaScriptSerializer().Serialize(new { x = anchor.Value.X, y = anchor.Value.Y })); } catch {}
        }
        private Point Fit(Point location, Size size) {
            // Keeps an 8-pixel margin on the left, right and bottom and at least 112 pixels from
            // the top. The inner Max lets the lower bound win when the window is too small: width
            // 400 with a 490-wide card gives Max(8, -98) = 8.
            return new Point(Math.Max(8, Math.Min(location.X, Math.Max(8, owner.ClientSize.Width - size.Width - 8))),
                Math.Max(112, Math.Min(location.Y, Math.Max(112, owner.ClientSize.Height - size.Height - 8))));
        }
        private void AttachDrag(Control handle, Control target) {
            // These locals are captured per handle, so each handle keeps its own drag state while
            // anchor and suppressClick are shared.
            bool down = false, moved = false; Point start = Point.Empty; Rectangle original = Rectangle.Empty;
            handle.Cursor = Cursors.SizeAll;
            // Capture keeps moves arriving after the cursor leaves the small button.
            handle.MouseDown += (_, e) => { if (e.Button != MouseButtons.Left) return; down = true; moved = false; suppressClick = false; start = handle.PointToScreen(e.Location); original = target.Bounds; handle.Capture = true; };
            handle.MouseMove += (_, e) => {
                if (!down) return;
                var now = handle.PointToScreen(e.Location); int dx = now.X - start.X, dy = now.Y - start.Y;
                // Movement under half the system drag size on both axes still counts as a click;
                // with a 4×4 drag size, moves under 2 pixels are ignored.
                if (!moved && Math.Abs(dx) < SystemInformation.DragSize.Width / 2 && Math.Abs(dy) < SystemInformation.DragSize.Height / 2) return;
                moved = true; suppressClick = true;
                var fitted = Fit(new Point(original.X + dx, original.Y + dy), target.Size);
                // The fitted top-right corner becomes the anchor, so dragging either control moves
                // both to the same right edge.
                anchor = new Point(fitted.X + target.Width, fitted.Y); Position();
            };
            handle.MouseUp += (_, e) => { if (!down || e.Button != MouseButtons.Left) return; down = false; handle.Capture = false; if (moved) SavePosition(); };
            // Ends a drag whose capture was lost without a MouseUp, and still saves any move.
            handle.MouseCaptureChanged += (_, __) => { if (down && !handle.Capture) { down = false; if (moved) SavePosition(); } };
        }
        private void OnResize(object sender, EventArgs args) { Position(); }
        private void Position() {
            Point a = anchor ?? new Point(owner.ClientSize.Width - 96, 142);
            // Width is held between 200 and 490 and height between 200 and 640; an 800×600 client
            // gives 490×456.
            card.Size = new Size(Math.Min(490, Math.Max(200, owner.ClientSize.Width - 16)), Math.Max(200, Math.Min(640, owner.ClientSize.Height - 144)));
            card.Location = Fit(new Point(a.X - card.Width, a.Y), card.Size);
            bubble.Size = new Size(54, 54); bubble.Location = Fit(new Point(a.X - 54, a.Y), bubble.Size);
            // Clips the button to a circle and disposes the region it replaced, since this runs on
            // every resize.
            using (var path = new GraphicsPath()) { path.AddEllipse(0, 0, bubble.Width - 1, bubble.Height - 1); var previous = bubble.Region; bubble.Region = new Region(path); if (previous != null) previous.Dispose(); }
        }
        internal void SetAvailable(bool enabled) {
            available = enabled;
            // Client is cleared before the discard, so an Open still awaiting sees that Client no
            // longer matches and stops.
            if (!enabled) { card.Hide(); bubble.Hide(); if (Client != null) { var embedded = Client; Client = null; embedded.DiscardEmbedded(); } return; }
            if (!Expanded) { Position(); bubble.Show(); bubble.BringToFront(); }
        }
        internal async Task<bool> Open() {
            if (opening || !available || !owner.LiveAllowed || !mainBusiness.Ready) return false;
            opening = true;
            ClientWindow embedded = null;
            try {
                if (!Attached) {
                    Client = new ClientWindow(mainBusiness.BusinessOrigin, Path.Combine(mainBusiness.ProfileFolder, "WebView2"), isPopup: true);
                    Client.EmbedForLive(content);
                    embedded = Client;
                    // Reuses the main browser's environment. Availability can change during this
                    // await, hence the checks that follow.
                    await embedded.Initialize(mainBusiness.Browser.CoreWebView2.Environment, navigate: false);
                    if (!available || !owner.LiveAllowed || embedded.IsDisposed || Client != embedded || !embedded.Ready) return false;
                    // The owner's ObserveAccess receives every response the embedded page gets.
                    embedded.Browser.CoreWebView2.WebResourceResponseReceived += owner.ObserveAccess;
                    await embedded.SetAttendanceCompact(true);
                    // Navigation happens only when the client is first created; later opens reuse
                    // the loaded page.
                    embedded.Browser.CoreWebView2.Navigate(mainBusiness.BusinessOrigin + "/modern.html#live");
                }
                // Checked again because Open can reach here without initializing, after
                // availability was withdrawn.
                if (!available || !owner.LiveAllowed || !Attached) return false;
                Position();
                bubble.Hide();
                card.Show(); card.BringToFront(); Client.Show();
                return true;
            } catch {
                // A client that never became ready, was disposed or was made by this failed open is
                // dropped so the next Open builds and navigates a fresh one; a ready client from an
                // earlier open is kept.
                if (Client != null && (!Client.Ready || Client.IsDisposed || Client == embedded)) { var failed = Client; Client = null; failed.DiscardEmbedded(); }
                return false;
            }
            finally { opening = false; }
        }
        internal void Collapse() {
            card.Hide();
            if (available) { bubble.Show(); bubble.BringToFront(); }
        }
        internal void Restore() { Collapse(); }
        internal async Task<bool> CanLeave() {
            // With no embedded client there is no page that could lose work.
            return !Attached || await Client.CanLeaveEmbedded();
        }
        internal async Task<bool> SafeForAutomaticUpdate() {
            return !Busy && (!Attached || await Client.SafeForAutomaticUpdate());
        }
        internal async Task<bool> ReadyForManualUpdate() {
            return !Busy && (!Attached || await Client.ReadyForManualUpdate());
        }
        /// <summary>
        /// Resize is unhooked first so Position can't run on disposed panels, and the embedded
        /// client is discarded before the panels hosting it.
        /// </summary>
        public void Dispose() { owner.Resize -= OnResize; SetAvailable(false); card.Dispose(); bubble.Dispose(); }
    }
}
