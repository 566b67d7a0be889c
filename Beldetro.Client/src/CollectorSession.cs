/*
 * Pairs this desktop with the server, keeps the returned credentials encrypted on disk, and uses
 * them as a bearer token for every later call. Each metric sample is written as its own file, and
 * the files are uploaded newest first, at most 50 at a time; a file is deleted only after the
 * server confirms every event_id in the batch. Comment and finance queues are sent through the
 * same Post helper. Heartbeats are limited to one every 15 seconds. Status and Diagnostics read
 * the shared Error, LastUpload, Receipt and Pending state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace Beldetro.Client
{
    /// <summary>
    /// Owns three HttpClient instances and must be disposed. Pair must succeed, or an existing
    /// device.bin must load in the constructor, before Enqueue, Flush and the other upload methods
    /// do anything.
    /// </summary>
    internal sealed class CollectorSession : IDisposable
    {
        private readonly string root, origin;
        /// <summary>
        /// Each endpoint has its own client: comments time out after 15 seconds, heartbeat after 10
        /// seconds with a 64 KB response cap, and everything else after 30 seconds.
        /// </summary>
        private readonly HttpClient http, commentHttp, healthHttp;
        internal readonly CommentOutbox Comments;
        internal readonly FinancialRefreshQueue Finance;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
        private Dictionary<string, object> config;
        private bool uploading, reportingHealth;
        private DateTime nextHealthReport;
        internal string Error = "", LastUpload = "";
        internal object Receipt;
        internal readonly Dictionary<string, object> BySource = new Dictionary<string, object>();
        internal CollectorSession(string path, string server) {
            root = path; origin = server; Directory.CreateDirectory(root);
            Comments = new CommentOutbox(Path.Combine(root, "comments"));
            Finance = new FinancialRefreshQueue(Path.Combine(root, "financial-refresh"));
            commentHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate }) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 1048576 };
            healthHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate }) { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 65536 };
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate }) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 1048576 };
            // Reads the stored pairing response, decrypting it for the current Windows user. On
            // any failure config stays null, so the session acts as unpaired and only sets Error;
            // sample files already on disk are left alone.
            try { string p = Path.Combine(root, "device.bin"); if (File.Exists(p)) config = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p), null, DataProtectionScope.CurrentUser))); }
            catch { Error = "本机连接资料读取失败，请联系管理员；待传数据仍保留。"; }
        }
        internal bool Bound { get { return config != null; } }
        internal string Account { get { return Bound ? Convert.ToString(config["account_name"]) : "尚未连接直播间"; } }
        /// <summary>
        /// Counts .sample files on disk on every read, so each use of Pending is a directory
        /// listing.
        /// </summary>
        internal int Pending { get { return Directory.GetFiles(root, "*.sample").Length; } }
        private async Task<Dictionary<string, object>> Post(string path, object body, string token) {
            using (var req = new HttpRequestMessage(HttpMethod.Post, origin + "/api/room-collector/" + path)) {
                if (token != null) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                req.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                // Picks the client from the path string, so only the exact paths "comments" and
                // "heartbeat" get their shorter limits.
                using (var res = await (path == "comments" ? commentHttp : path == "heartbeat" ? healthHttp : http).SendAsync(req)) {
                    // Parses the body whatever the status code. A body that is not JSON gives an
                    // error quoting the HTTP status; a JSON error body gives its "error" field.
                    Dictionary<string, object> value = null; try { value = json.Deserialize<Dictionary<string, object>>(await res.Content.ReadAsStringAsync()); } catch { }
                    if (value == null) throw new InvalidOperationException("服务器连接暂未恢复，请稍后重试（HTTP " + (int)res.StatusCode + "）；不需要重新获取配对码。");
                    if (!res.IsSuccessStatusCode) throw new InvalidOperationException(value.ContainsKey("error") ? Convert.ToString(value["error"]) : "服务器暂未接收");
                    return value;
                }
            }
        }
        internal async Task Pair(string code, string name) {
            // Refuses to pair while any local state exists, including a device.bin that could not
            // be decrypted, so queued records are never sent under a new pairing.
            if (Bound || Pending != 0 || Comments.Pending != 0 || File.Exists(Path.Combine(root, "device.bin"))) throw new InvalidOperationException("已有连接或待传记录，请保留原绑定并联系管理员核对。");
            Dictionary<string, object> res;
            try { res = await Post("pair", new { code = code.Trim(), name = name.Trim() }, null); }
            catch (TaskCanceledException) { throw new InvalidOperationException("连接服务器超时，请稍后用原配对码重试。"); }
            catch (HttpRequestException) { throw new InvalidOperationException("暂时连不上服务器，请检查网络后用原配对码重试。"); }
            if (!res.ContainsKey("token") || !res.ContainsKey("device_id") || !res.ContainsKey("account_name")) throw new InvalidDataException("配对响应不完整");
            // Persists the whole response (token, device_id, account_name and any extra fields)
            // before config is set in memory, so a failed write leaves the session unpaired.
            Atomic(Path.Combine(root, "device.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(res)), null, DataProtectionScope.CurrentUser));
            config = res; Error = "";
        }
        private static void Atomic(string path, byte[] data) {
            // Writes a sibling .tmp file and flushes it through to disk. Replace or Move then
            // swaps it in, so readers never see a half-written file.
            string tmp = path + ".tmp"; using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { f.Write(data, 0, data.Length); f.Flush(true); }
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
        internal void Enqueue(Dictionary<string, object> data) {
            // At 60000 queued files new samples are dropped rather than evicting old ones. Error
            // records this, and the caller gets no exception.
            if (!Bound) return; if (Pending >= 60000) { Error = "待传已满，暂停新增；请恢复网络，旧数据保留。"; return; }
            string source = Convert.ToString(data["path"]); string captured = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            // The input must contain path, state, metrics and room_id, otherwise a
            // KeyNotFoundException escapes; started_at defaults to an empty string.
            var sample = new Dictionary<string, object> { { "event_id", Guid.NewGuid().ToString("N") }, { "captured_at", captured }, { "state", data["state"] }, { "metrics", data["metrics"] }, { "room_id", data["room_id"] }, { "source_path", source }, { "started_at", data.ContainsKey("started_at") ? data["started_at"] : "" } };
            // The name starts with a 17-digit UTC timestamp followed by '-', the layout Flush
            // checks. This is a second UtcNow read, so it can differ from captured_at by a few
            // milliseconds.
            Atomic(Path.Combine(root, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "-" + Convert.ToString(sample["event_id"]) + ".sample"), Encoding.UTF8.GetBytes(json.Serialize(sample)));
            // Keeps only the latest sample for each source path; Status reports this map.
            BySource[source] = sample;
        }
        internal async Task Flush() {
            // Set before the first await, so a second Flush started while one is awaiting the
            // server returns at once.
            if (!Bound || uploading) return; uploading = true;
            try {
                var envelopes = new List<KeyValuePair<string, Dictionary<string, object>>>(); bool discarded = false;
                // The cutoff is 8 days minus one minute. A file whose name timestamp is 8 days and
                // 2 minutes old sorts below it and is skipped.
                string limit = DateTime.UtcNow.AddDays(-8).AddMinutes(1).ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                // Descending ordinal name order puts the newest files first. The loop keeps
                // scanning after 50 are collected so that stale files later in the list still set
                // discarded.
                foreach (string f in Directory.GetFiles(root, "*.sample").OrderByDescending(x => Path.GetFileName(x), StringComparer.Ordinal).ToArray()) {
                    // Stale files are skipped but never deleted, and they stay in Pending. Names
                    // not in the timestamp layout skip this check and rely on the captured_at
                    // check below.
                    string n = Path.GetFileName(f); if (n.Length > 18 && n[17] == '-' && string.CompareOrdinal(n.Substring(0, 17), limit) < 0) { discarded = true; continue; }
                    if (envelopes.Count >= 50) continue;
                    var data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(f, Encoding.UTF8));
                    // A second staleness check on the stored captured_at. A file that cannot be
                    // read or parsed throws and aborts the whole flush with the generic message.
                    var captured = DateTimeOffset.Parse(Convert.ToString(data["captured_at"]), CultureInfo.InvariantCulture); if (captured < DateTimeOffset.UtcNow.AddDays(-8).AddMinutes(1)) { discarded = true; continue; } envelopes.Add(new KeyValuePair<string, Dictionary<string, object>>(f, data));
                }
                if (envelopes.Count > 0) {
                    var res = await Post("samples", new { samples = envelopes.OrderByDescending(x => Convert.ToString(x.Value["captured_at"])).Take(50).Select(x => x.Value).ToArray() }, Convert.ToString(config["token"]));
                    var ids = ((System.Collections.IEnumerable)res["accepted"]).Cast<object>().Select(Convert.ToString).ToList();
                    // Files are removed only if every sent event_id is in "accepted". A partial
                    // acknowledgement leaves the whole batch on disk to be sent again on the next
                    // Flush.
                    if (envelopes.Any(x => !ids.Contains(Convert.ToString(x.Value["event_id"])))) throw new InvalidOperationException("服务器未完整确认，待传数据保留。");
                    foreach (var item in envelopes) { File.Delete(item.Key); }
                    LastUpload = DateTime.UtcNow.ToString("o");
                    Receipt = new { received_at = res.ContainsKey("server_received_at") ? res["server_received_at"] : null, formal = res.ContainsKey("formal") ? res["formal"] : null };
                }
                // Clears Error on success, unless stale records were seen; in that case the notice
                // stays even though the upload succeeded.
                Error = discarded ? "部分历史记录超过 8 天，已保留本机，请联系管理员核对。" : "";
            } catch (Exception ex) { Error = ex is InvalidOperationException ? ex.Message : "上传暂未成功，记录保留本机，恢复网络后重试。"; } finally { uploading = false; }
        }
        /// <summary>
        /// Uploads what is queued and hands back the latest server receipt.
        /// </summary>
        internal async Task<object> Publish() { await Flush(); return Receipt; }
        private Task<Dictionary<string, object>> PostComments(object body) { return Post("comments", body, Convert.ToString(config["token"])); }
        private Task<Dictionary<string, object>> PostFinance(object body) { return Post("financial-refresh", body, Convert.ToString(config["token"])); }
        internal async Task FlushComments() { if (Bound) await Comments.Flush(PostComments); }

        /// <summary>
        /// Truncates to at most limit characters; null or empty gives an empty string.
        /// </summary>
        private static string Short(string value, int limit) { return string.IsNullOrEmpty(value) ? "" : value.Substring(0, Math.Min(value.Length, limit)); }

        internal async Task ReportHealth(bool enabled, string health, string commentPath, string[] openPages, string platformState = "unknown", string screenRead = "", string updatePhase = "") {
            // Silently skips the call when unpaired, when a report is already running, or when
            // less than 15 seconds have passed since the last attempt.
            if (!Bound || reportingHealth || DateTime.UtcNow < nextHealthReport) return;
            // The next slot is set before sending, so a failed heartbeat also waits the full 15
            // seconds.
            reportingHealth = true; nextHealthReport = DateTime.UtcNow.AddSeconds(15);
            try {
                // Only the console, screen and history page kinds are reported, each at most once.
                var pages = openPages.Where(x => x == "console" || x == "screen" || x == "history").Distinct().Select(x => new { kind = x, open = true }).ToArray();
                // The comment path is reported only if CommentOutbox.Source accepts it; otherwise
                // it is sent as empty and comments.ready is false.
                string source = CommentOutbox.Source(commentPath) ? commentPath : "";
                string commentMode = Comments.Mode == "active" || Comments.Mode == "standby" ? Comments.Mode : "";
                await Post("heartbeat", new { version = Policy.Version, enabled, helper_connected = true, update_phase = updatePhase ?? "", last_upload = LastUpload, pages, refresh_minutes = 10,
                    desktop = new { health = Short(health, 240), platform_state = platformState, screen_read = Short(screenRead, 2000), comments = new { ready = enabled && source.Length > 0, source_path = source, pending = Comments.Pending, error = Short(Comments.Error, 240), last_upload = Comments.LastUpload, mode = commentMode } } }, Convert.ToString(config["token"]));
            } catch { } finally { reportingHealth = false; }
        }

        internal async Task FlushFinance() { if (Bound) await Finance.Flush(PostFinance); }
        /// <summary>
        /// Unlike the other upload methods, this throws when unpaired instead of returning quietly.
        /// </summary>
        internal async Task<Dictionary<string, object>> FinancialJobs() { if (!Bound) throw new InvalidOperationException("请先连接采集"); return await Post("financial-jobs", new Dictionary<string, object>(), Convert.ToString(config["token"])); }
        internal void Diagnostics(object sources, string health, string commentSource) {
            // Rewrites health.json atomically with a snapshot of the session, comment and finance
            // state; any error while writing is ignored.
            try { Atomic(Path.Combine(root, "health.json"), Encoding.UTF8.GetBytes(json.Serialize(new { at = DateTime.UtcNow.ToString("o"), version = Policy.Version, account = Account, bound = Bound, sources, health, commentSource, pending = Pending, error = Error, receipt = Receipt, commentPending = Comments.Pending, commentError = Comments.Error, commentUploadAt = Comments.LastUpload, commentMode = Comments.Mode, financePending = Finance.Pending, financeError = Finance.Error, financeProgress = Finance.Progress, financeUploadAt = Finance.LastUpload, financeNext = Finance.NextCycle.ToString("o"), refreshMinutes = 10 }))); } catch { }
        }
        /// <summary>
        /// Builds the status object for the UI. Reading Pending here lists the sample directory
        /// each time.
        /// </summary>
        internal object Status(bool enabled, bool background) { return new { ok = true, desktop = true, version = Policy.Version, device_id = Bound ? config["device_id"] : (object)null, account_name = Account, pending = Pending, enabled, background, error = Error, lastUpload = LastUpload, receipt = Receipt, bySource = BySource, commentPending = Comments.Pending, commentError = Comments.Error, commentUploadAt = Comments.LastUpload, commentMode = Comments.Mode }; }
        /// <summary>
        /// Disposes only the three HTTP clients.
        /// </summary>
        public void Dispose() { http.Dispose(); commentHttp.Dispose(); healthHttp.Dispose(); }
    }
}
