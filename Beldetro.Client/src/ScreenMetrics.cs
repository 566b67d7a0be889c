/*
 * Reads JSON responses from a live-stream dashboard for one room and keeps the latest figures as
 * integers, along with the stream's start and end times. Observe accepts only responses that
 * Supports ties to the same room on a matching page, and it resets all state when the room
 * changes. Base-info responses set the stream identity, while core-data responses replace the
 * metrics. Each complete set of sales, ad spend and refund is copied into a timestamped snapshot,
 * which CurrentMetrics overlays and EndedFinancial hands out only while it is recent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Beldetro.Client
{
    internal sealed class ScreenMetrics
    {
        internal const string Professional = "/screen/live/talent";
        internal const string Anchor = "/screen/anchor/talent";
        /// <summary>
        /// Rebuilt from scratch on each metrics response; a null value marks a metric that appeared
        /// more than once in one response.
        /// </summary>
        internal readonly Dictionary<string, object> Metrics = new Dictionary<string, object>();
        internal string Room = "";
        internal string Started = "";
        internal bool Ended;
        internal string EndedAt = "";
        /// <summary>
        /// Summary of the last core-data response, captured before its status checks so that
        /// rejected responses are recorded too.
        /// </summary>
        internal object Diagnostic;
        /// <summary>
        /// Time of the last metrics response; IdentityAt is the time of the last base-info
        /// response.
        /// </summary>
        internal DateTime At = DateTime.MinValue;
        internal DateTime IdentityAt = DateTime.MinValue;

        /// <summary>
        /// Copies Metrics and, while the last complete financial snapshot is under 30 seconds old,
        /// writes its three values over the copy, so they survive a later response that lacked
        /// them.
        /// </summary>
        internal Dictionary<string, object> CurrentMetrics()
        {
            var current = new Dictionary<string, object>(Metrics);
            if (DateTime.UtcNow - financialAt < TimeSpan.FromSeconds(30)) foreach (var pair in financial) current[pair.Key] = pair.Value;
            return current;
        }

        internal Dictionary<string, object> EndedFinancial(string room, string start)
        {
            // Returns null unless the stream has ended, the caller's room and start time match the
            // stored identity, and both the identity and the snapshot were refreshed within the
            // last 30 seconds.
            if (!Ended || Room != room || Started != start || EndedAt.Length == 0 || DateTime.UtcNow - IdentityAt > TimeSpan.FromSeconds(30) || DateTime.UtcNow - financialAt > TimeSpan.FromSeconds(30)) return null;
            // Only a full snapshot of refund, ad cost and sales is handed out, and the caller
            // receives a copy.
            if (financial.Count != 3) return null;
            return new Dictionary<string, object>(financial);
        }

        internal static bool IsScreen(string path) { return path == Professional || path == Anchor; }

        /// <summary>
        /// Reads the room from room_id or live_room_id. If both keys are present, a key repeats, or
        /// the value is not 5 to 40 digits, the result is empty, which callers treat as no room.
        /// </summary>
        internal static string RoomIn(Uri uri)
        {
            var values = new List<string>();
            foreach (var item in uri.Query.TrimStart('?').Split('&'))
            {
                var pair = item.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && (pair[0] == "room_id" || pair[0] == "live_room_id")) values.Add(Uri.UnescapeDataString(pair[1]));
            }
            if (values.Count != 1 || !Regex.IsMatch(values[0], "^\\d{5,40}$")) return "";
            return values[0];
        }

        internal static bool Supports(string page, string response)
        {
            Uri pageUri, responseUri;
            if (!Uri.TryCreate(page, UriKind.Absolute, out pageUri) || !Uri.TryCreate(response, UriKind.Absolute, out responseUri)) return false;
            if (pageUri.GetLeftPart(UriPartial.Authority) != "https://compass.jinritemai.com" || responseUri.GetLeftPart(UriPartial.Authority) != pageUri.GetLeftPart(UriPartial.Authority) || !string.IsNullOrEmpty(pageUri.UserInfo) || !string.IsNullOrEmpty(responseUri.UserInfo)) return false;
            string path = pageUri.AbsolutePath.TrimEnd('/'); string room = RoomIn(pageUri);
            // The page path, with trailing slashes trimmed, selects the page type; the page's room
            // must not be empty and must equal the room in the response.
            if (!IsScreen(path) || room.Length == 0 || room != RoomIn(responseUri)) return false;
            return path == Professional
                ? responseUri.AbsolutePath == "/compass_api/author/live/live_screen/core_data" || responseUri.AbsolutePath == "/compass_api/author/live/live_screen/live_base_info"
                : responseUri.AbsolutePath == "/compass_api/author/live/basic_live_screen/anchor/core_data" || responseUri.AbsolutePath == "/compass_api/author/live/basic_live_screen/live_base_info";
        }

        private static Dictionary<string, object> Dict(object value) { return value as Dictionary<string, object>; }
        private static object Get(Dictionary<string, object> d, string key) { object value; return d != null && d.TryGetValue(key, out value) ? value : null; }

        private static decimal? Number(object value)
        {
            // Only boxed numeric types count, so numbers sent as strings yield null, as do
            // negative values and values above 9007199254740991.
            if (!(value is int) && !(value is long) && !(value is decimal) && !(value is double) && !(value is float)) return null;
            try { decimal number = Convert.ToDecimal(value, CultureInfo.InvariantCulture); return number >= 0m && number <= 9007199254740991m ? number : (decimal?)null; } catch { return null; }
        }

        /// <summary>
        /// Returns a metric only when its unit matches and its scaled value is whole. With rounded
        /// set, the value is instead rounded half away from zero: a ratio of 0.03456 times 10000
        /// gives 345.6, which becomes 346. Without rounding, a price of 12.5 is rejected.
        /// </summary>
        private static long? Metric(object value, string unit, decimal scale = 1m, bool rounded = false)
        {
            var item = Dict(value);
            if (Convert.ToString(Get(item, "unit")) != unit) return null;
            var source = Number(Get(item, "value"));
            if (!source.HasValue || (unit == "ratio" && source.Value > 1m)) return null;
            decimal raw = source.Value * scale;
            decimal integral = decimal.Round(raw, 0, MidpointRounding.AwayFromZero);
            if (integral > 9007199254740991m || (!rounded && raw != integral)) return null;
            return (long)integral;
        }

        private void Put(string name, long? value) { if (value.HasValue) Metrics[name] = value.Value; }

        internal bool Observe(string page, string response, string raw)
        {
            if (!Supports(page, response) || raw == null || raw.Length > 131072) return false;
            try
            {
                var root = new JavaScriptSerializer { MaxJsonLength = 131072 }.Deserialize<Dictionary<string, object>>(raw);
                var data = Dict(Get(root, "data"));
                var rawMetrics = new List<object>();
                var core = Get(data, "core_data") as System.Collections.IEnumerable;
                if (core != null)
                {
                    foreach (var entry in core)
                    {
                        var item = Dict(entry);
                        var name = Convert.ToString(Get(item, "index_name"));
                        if (name != "stat_cost" && name != "real_refund_amt") continue;
                        var value = Dict(Get(item, "value"));
                        rawMetrics.Add(new { key = name, unit = Convert.ToString(Get(value, "unit")), value = Number(Get(value, "value")) });
                    }
                }
                // Records how the index_selected query value was written; if the key repeats, the
                // last occurrence wins.
                string shape = "absent";
                foreach (var part in new Uri(response).Query.TrimStart('?').Split('&'))
                {
                    if (!part.StartsWith("index_selected=", StringComparison.Ordinal)) continue;
                    string value = Uri.UnescapeDataString(part.Substring(15));
                    shape = value.StartsWith("[") ? "json-array" : value.Contains(",") ? "comma-list" : "other";
                }
                if (new Uri(response).AbsolutePath.EndsWith("/core_data", StringComparison.Ordinal)) Diagnostic = new { at = DateTime.UtcNow.ToString("o"), selectionShape = shape, st = Number(Get(root, "st")), code = Number(Get(root, "code")), rows = rawMetrics };
                decimal? st = Number(Get(root, "st")), code = Number(Get(root, "code"));
                // A missing or nonzero st rejects the response; code is checked only when it is
                // present, and a BaseResp, when present, must carry a zero StatusCode.
                if (!st.HasValue || st.Value != 0 || (Get(root, "code") != null && (!code.HasValue || code.Value != 0))) return false;
                var baseResponse = Dict(Get(root, "BaseResp"));
                decimal? baseStatus = baseResponse == null ? null : Number(Get(baseResponse, "StatusCode"));
                if (baseResponse != null && (!baseStatus.HasValue || baseStatus.Value != 0)) return false;
                var d = Get(root, "data") as Dictionary<string, object>;
                if (d == null) return false;
                var uri = new Uri(page);
                string room = RoomIn(uri);
                // A different room, including the first one seen, discards every stored figure,
                // the snapshot and the identity before anything new is recorded.
                if (Room != room) { Metrics.Clear(); financial.Clear(); financialAt = DateTime.MinValue; Ended = false; Started = EndedAt = ""; At = IdentityAt = DateTime.MinValue; }
                Room = room;
                if (new Uri(response).AbsolutePath.EndsWith("/live_base_info", StringComparison.Ordinal))
                {
                    var start = Number(Get(d, "live_start_ts")); var end = Number(Get(d, "live_end_ts")); var server = Number(Get(d, "server_cur_ts"));
                    // The start must be a whole number of seconds within a fixed range; both times
                    // are formatted as the Unix epoch plus those seconds plus eight hours.
                    if (!start.HasValue || start.Value < 1500000000m || start.Value > 5000000000m || start.Value != decimal.Truncate(start.Value)) return false;
                    Started = new DateTime(1970, 1, 1).AddSeconds((double)start.Value).AddHours(8).ToString("yyyy-MM-dd HH:mm:ss");
                    // Ended requires status 4 and an end time no earlier than the start and no
                    // later than the server's current time.
                    Ended = Number(Get(d, "live_status")) == 4 && end.HasValue && server.HasValue && end.Value >= start.Value && server.Value >= end.Value;
                    EndedAt = Ended ? new DateTime(1970, 1, 1).AddSeconds((double)end.Value).AddHours(8).ToString("yyyy-MM-dd HH:mm:ss") : "";
                    IdentityAt = DateTime.UtcNow;
                    return true;
                }
                // Clearing first means a metric missing from this response is no longer reported,
                // apart from the snapshot overlay.
                Metrics.Clear();
                if (uri.AbsolutePath.TrimEnd('/') == Professional)
                {
                    Put("cumulative_sales_cents", Metric(Get(d, "pay_amt"), "price"));
                    var indexes = Get(d, "core_data") as System.Collections.IEnumerable;
                    var seen = new HashSet<string>();
                    if (indexes != null) foreach (var entry in indexes)
                    {
                        var item = Dict(entry); string index = Convert.ToString(Get(item, "index_name")), display = Convert.ToString(Get(item, "index_display"));
                        // Each index is kept only when it comes with its expected display label;
                        // unknown pairs are skipped.
                        string name = ""; string unit = "number"; decimal scale = 1m; bool rounded = false;
                        if (index == "pay_combo_cnt" && display == "成交件数") name = "item_count";
                        if (index == "stat_cost" && display == "千川消耗") { name = "ad_cost_cents"; unit = "price"; }
                        if (index == "real_refund_amt" && display == "退款金额") { name = "refund_cents"; unit = "price"; }
                        if (index == "follow_anchor_ucnt" && display == "新增粉丝数") name = "new_followers";
                        if (index == "watch_pay_ucnt_ratio" && display == "观看-成交率(人数)") { name = "conversion_rate_basis_points"; unit = "ratio"; scale = 10000m; rounded = true; }
                        if (index == "avg_watch_duration" && display == "人均观看时长") { name = "avg_watch_seconds"; unit = "time"; }
                        if (index == "online_user_cnt" && (display == "实时在线人数" || display == "当前在线人数")) name = "online_viewers";
                        if (name.Length == 0) continue;
                        // A second entry mapping to the same name stores null, so neither value is
                        // reported; a failed conversion simply leaves the name absent.
                        if (!seen.Add(name)) Metrics[name] = null; else Put(name, Metric(Get(item, "value"), unit, scale, rounded));
                    }
                }
                else
                {
                    // Anchor pages supply only viewers and followers, both in the unit 人, so no
                    // sales figure, and therefore no financial snapshot, comes from them.
                    Put("online_viewers", Metric(Get(d, "online_user_cnt"), "人"));
                    Put("new_followers", Metric(Get(d, "incr_fans_cnt"), "人"));
                }
                // The snapshot is replaced only when refund, ad cost and sales are all present and
                // non-null, so it always holds exactly those three.
                if (Metrics.ContainsKey("refund_cents") && Metrics["refund_cents"] != null && Metrics.ContainsKey("ad_cost_cents") && Metrics["ad_cost_cents"] != null && Metrics.ContainsKey("cumulative_sales_cents") && Metrics["cumulative_sales_cents"] != null)
                {
                    financial.Clear();
                    foreach (var name in new[] { "refund_cents", "ad_cost_cents", "cumulative_sales_cents" }) financial[name] = Metrics[name];
                    financialAt = DateTime.UtcNow;
                }
                At = DateTime.UtcNow;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Last complete set of refund, ad cost and sales, with financialAt recording when it was
        /// taken.
        /// </summary>
        private readonly Dictionary<string, object> financial = new Dictionary<string, object>();
        private DateTime financialAt = DateTime.MinValue;
    }
}
