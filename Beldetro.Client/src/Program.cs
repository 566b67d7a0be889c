/*
 * Keeps refund snapshots on disk as one JSON file per event and uploads them oldest first,
 * deleting each file only after the server echoes back its event id. The time of the next hourly
 * refund cycle is saved beside the queue, so it survives a restart, and CollectorSchedule compares
 * it with the clock. Program starts the client. The remaining helpers size and center the main window within the work area,
 * pick the window state to restore after minimizing, decide from a user dictionary whether the
 * live module opens, and choose a landing page for single-department users.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Beldetro.Client
{
    internal static class Program
    {
        /// <summary>
        /// An installer that hands over to this version passes "/handoff &lt;token&gt;"; the business
        /// origin comes from the config file's appSettings BusinessOrigin, else Policy.Origin.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            int handoff = Array.IndexOf(args, "/handoff");
            if (handoff >= 0 && handoff + 1 < args.Length) LiveWindow.UpdateToken = args[handoff + 1];
            string origin = System.Configuration.ConfigurationManager.AppSettings["BusinessOrigin"];
            Application.Run(new LiveWindow(string.IsNullOrEmpty(origin) ? Policy.Origin : origin.TrimEnd('/')));
        }
    }
    internal sealed class FinancialRefreshQueue
    {
        private readonly string root;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
        /// <summary>
        /// Guards against re-entry: Flush awaits between files, so a second call made during that
        /// wait returns at once instead of sending the same files again.
        /// </summary>
        private bool flushing;
        internal string Error = "";
        internal string LastUpload = "";
        internal string Progress = "等待每小时退款补采";
        internal DateTime NextCycle = DateTime.MinValue;
        /// <summary>
        /// Counted from disk on every read; half-written files are named *.finance.tmp and do not
        /// match the pattern.
        /// </summary>
        internal int Pending { get { return Directory.GetFiles(root, "*.finance").Length; } }
        internal FinancialRefreshQueue(string path)
        {
            root = path;
            Directory.CreateDirectory(root);
            try
            {
                DateTime next;
                // A missing or unparsable next.txt leaves NextCycle at MinValue, which makes the
                // first refund cycle due immediately.
                if (DateTime.TryParse(File.ReadAllText(Path.Combine(root, "next.txt")), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out next))
                    NextCycle = next.ToUniversalTime();
            }
            catch
            {
            }
            // A saved time more than an hour ahead is pulled back to now, so one run is never
            // postponed past one interval: saved 15:00 UTC with now 12:00 gives 12:00.
            if (NextCycle > DateTime.UtcNow.AddHours(1)) NextCycle = DateTime.UtcNow;
        }
        /// <summary>
        /// Writes the full text to path.tmp and flushes it to disk before swapping it over path, so
        /// the target is only ever replaced by a completely written file.
        /// </summary>
        private static void Atomic(string path, string value)
        {
            string temp = path + ".tmp";
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // File.Replace needs an existing target and File.Move needs an absent one, hence the
            // branch.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        internal void Schedule(DateTime when)
        {
            NextCycle = when;
            Atomic(Path.Combine(root, "next.txt"), when.ToString("o"));
        }
        internal void Enqueue(string room, string start, string end, Dictionary<string, object> metrics, string error)
        {
            // At 10000 queued files this throws instead of dropping older data, so the caller must
            // handle the refusal.
            if (Pending >= 10000) throw new InvalidOperationException("退款补采待传已满，旧数据保留");
            string id = Guid.NewGuid().ToString("N");
            Dictionary<string, object> package = new Dictionary<string, object>();
            package["event_id"] = id;
            package["captured_at"] = DateTime.UtcNow.ToString("o");
            package["room_id"] = room;
            package["started_at"] = start;
            package["ended_at"] = end;
            package["metrics"] = metrics;
            package["error"] = error;
            // The name starts with the UTC time to the millisecond, so the ordinal sort in Flush
            // follows capture order; the guid keeps names unique within one millisecond.
            Atomic(Path.Combine(root, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + id + ".finance"), json.Serialize(package));
        }
        internal async Task Flush(Func<object, Task<Dictionary<string, object>>> post)
        {
            if (flushing) return;
            flushing = true;
            try
            {
                bool stale = false;
                int sent = 0;
                foreach (string file in Directory.GetFiles(root, "*.finance").OrderBy(x => x, StringComparer.Ordinal))
                {
                    Dictionary<string, object> package = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8));
                    DateTimeOffset captured = DateTimeOffset.Parse(Convert.ToString(package["captured_at"]), CultureInfo.InvariantCulture);
                    // A file counts as stale once its capture time is earlier than eight days
                    // minus one minute ago; it stays on disk, is skipped, and raises the stale
                    // message.
                    if (captured < DateTimeOffset.UtcNow.AddDays(-8).AddMinutes(1))
                    {
                        stale = true;
                        continue;
                    }
                    // At most 50 uploads happen per call; stale files skip the increment, so they
                    // never use up this budget.
                    if (sent++ >= 50) break;
                    Dictionary<string, object> response = await post(package);
                    // Unless accepted equals this event id, the throw ends the pass: this file and
                    // every later file stay queued, while files already confirmed remain deleted.
                    if (!response.ContainsKey("accepted") || Convert.ToString(response["accepted"]) != Convert.ToString(package["event_id"]))
                        throw new InvalidOperationException("退款补采尚未确认，保留待传");
                    // The file is deleted only after confirmation, so a crash between post and
                    // delete resends the same event_id next time.
                    File.Delete(file);
                    LastUpload = DateTime.UtcNow.ToString("o");
                }
                // A pass that stops at the 50-file limit also reaches this line and clears the
                // error.
                Error = stale ? "超过8天的退款补传已保留本机，请核对" : "";
            }
            catch { Error = "退款补采上传未成功，恢复网络后自动重试"; }
            finally { flushing = false; }
        }
    }
    internal static class CollectorSchedule
    {
        internal static readonly TimeSpan PageInterval = TimeSpan.FromMinutes(10);
        internal static readonly TimeSpan RefundInterval = TimeSpan.FromHours(1);
        internal static bool RefreshDue(DateTime now, DateTime last, bool enabled, bool loading) { return enabled && !loading && now - last >= PageInterval; }
        internal static bool RefundDue(DateTime now, DateTime next, bool enabled, bool busy) { return enabled && !busy && now >= next; }
    }
    internal static class WindowPresentation
    {
        internal static Rectangle InitialBounds(Rectangle work)
        {
            // Width is 90% of the work area, but at least 1180 when that fits and never wider than
            // the area: 1920→1728, 1280→1180, 1000→1000.
            int width = Math.Min(work.Width, Math.Max(Math.Min(1180, work.Width), (int)(work.Width * 0.9)));
            int height = Math.Min(work.Height, Math.Max(Math.Min(760, work.Height), (int)(work.Height * 0.9)));
            return new Rectangle(work.Left + (work.Width - width) / 2, work.Top + (work.Height - height) / 2, width, height);
        }
        internal static Size MinimumBounds(Rectangle work) { return new Size(Math.Min(1000, work.Width), Math.Min(640, work.Height)); }
        internal static FormWindowState RestoredState(FormWindowState current, FormWindowState remembered)
        {
            if (current != FormWindowState.Minimized) return current;
            // When minimized, the window comes back Normal only if Normal was remembered; any
            // other remembered state comes back Maximized.
            return remembered == FormWindowState.Normal ? FormWindowState.Normal : FormWindowState.Maximized;
        }
    }
    internal static class DesktopAccess
    {
        /// <summary>
        /// Returns "" for a null user or a missing key, so callers compare against "" rather than
        /// null.
        /// </summary>
        internal static string Text(Dictionary<string, object> user, string key) { object value; return user != null && user.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }
        internal static bool Live(Dictionary<string, object> user)
        {
            if (user == null || Text(user, "id") == "" || Text(user, "id") == "0") return false;
            object value;
            // The user is refused only when active is present and false; a missing key lets the
            // check pass.
            if (user.TryGetValue("active", out value) && !Convert.ToBoolean(value)) return false;
            // The department list is enforced only when present; in that case it must contain
            // ecommerce.
            if (user.TryGetValue("account_departments", out value) && value is System.Collections.IEnumerable)
            {
                bool ecommerce = false;
                foreach (object department in (System.Collections.IEnumerable)value) if (Convert.ToString(department) == "ecommerce") ecommerce = true;
                if (!ecommerce) return false;
            }
            Dictionary<string, object> modules = null;
            // effective_modules wins over module_permissions, and any module map alone decides:
            // live must be write or manage.
            if (user.TryGetValue("effective_modules", out value)) modules = value as Dictionary<string, object>;
            if (modules == null && user.TryGetValue("module_permissions", out value)) modules = value as Dictionary<string, object>;
            if (modules != null) return Text(modules, "live") == "write" || Text(modules, "live") == "manage";
            string role = Text(user, "role");
            string scope = Text(user, "manager_scope");
            // Without a module map, role rules apply; a boss with an empty manager_scope is
            // treated like scope all.
            return (role == "member" && Text(user, "member_type") == "live") || (role == "boss" && (scope == "all" || scope == "live" || scope == "" || Text(user, "is_owner") == "1" || Text(user, "is_owner") == "True"));
        }
        internal static string Landing(Dictionary<string, object> user)
        {
            object departments;
            if (user == null || !user.TryGetValue("account_departments", out departments)) return null;
            System.Collections.IEnumerable values = departments as System.Collections.IEnumerable;
            if (values == null) return null;
            int count = 0;
            string only = null;
            foreach (object department in values) { count++; only = Convert.ToString(department); }
            // A forced landing page applies only to exactly one department; null leaves the
            // default start page.
            if (count != 1) return null;
            // A production user with the password flag set to True or 1 is sent to the account
            // page first.
            if (only == "production") return Text(user, "must_change_production_password") == "True" || Text(user, "must_change_production_password") == "1" ? "/production-accounts.html" : "/production.html";
            return only == "ecommerce" ? "/modern.html" : null;
        }
    }
}
