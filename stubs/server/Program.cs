// Stand-in servers: replaces the workbench business server (plain http) and the live-selling
// platform (https: console, login, analytics screens and their JSON APIs) for local runs of the
// client. Every reply is computed from the data file (re-read on each request) and from what the
// client sent; every POST is appended to <records>/<route-name>.jsonl.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var opt = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i]] = args[i + 1];
if (!opt.ContainsKey("--data") || !opt.ContainsKey("--records") || !opt.ContainsKey("--business-port") || !opt.ContainsKey("--platform-port"))
{ Console.Error.WriteLine("usage: --data FILE --records DIR --business-port N --platform-port N"); return 2; }
int businessPort = int.Parse(opt["--business-port"]), platformPort = int.Parse(opt["--platform-port"]);
var stub = new Stub(Path.GetFullPath(opt["--data"]), Path.GetFullPath(opt["--records"]));
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, businessPort);
    k.Listen(IPAddress.Loopback, platformPort, l => l.UseHttps(Stub.Certificate()));
});
var app = builder.Build();
app.Run(c => c.Connection.LocalPort == businessPort ? stub.Business(c) : stub.Platform(c));
Console.WriteLine($"business http://127.0.0.1:{businessPort}  platform https://127.0.0.1:{platformPort}");
app.Run();
return 0;

sealed class Stub
{
    static readonly JsonSerializerOptions Js = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] States = { "live", "idle", "needs_login", "unrecognized" };
    static readonly string[] Kinds = { "comment", "question", "host", "follow", "order", "add_cart", "system" };
    readonly string dataPath, records;
    readonly object writeLock = new();
    readonly ConcurrentDictionary<string, long> sessions = new();      // business cookie -> user id
    readonly ConcurrentDictionary<string, string> platform = new();    // platform cookie -> account
    readonly ConcurrentDictionary<string, long> tokens = new();        // bearer token -> device id
    readonly ConcurrentDictionary<string, JsonObject> explaining = new(); // room -> product being explained

    public Stub(string data, string recordDir)
    {
        dataPath = data; records = recordDir; Directory.CreateDirectory(records);
        // Tokens handed out earlier stay valid across restarts: they are read back from the pairing records.
        foreach (var r in Lines("pair")) if (S(r, "token") != "") tokens[S(r, "token")] = L(r["device_id"]) ?? 0;
    }

    public static X509Certificate2 Certificate()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=platform stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var h in new[] { "buyin.jinritemai.com", "compass.jinritemai.com", "localhost" }) san.AddDnsName(h);
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    // ---------- helpers ----------
    JsonObject Data()
    {
        for (int i = 0; ; i++)
            try { return JsonNode.Parse(File.ReadAllText(dataPath)).AsObject(); }
            catch when (i < 4) { Thread.Sleep(100); } // the tester may be saving the file right now
    }
    static string S(JsonNode n, string key) => n is JsonObject o && o[key] is JsonNode v ? v.ToString() : "";
    static long? L(JsonNode n) => n is JsonValue v && v.TryGetValue(out long x) ? x : n is JsonValue s && long.TryParse(s.ToString(), out var y) ? y : null;
    static bool B(JsonNode n) => n is JsonValue v && v.TryGetValue(out bool b) && b;
    static IEnumerable<JsonObject> Arr(JsonNode n, string key) => (n?[key] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
    static string Now => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", Inv);
    static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // Times in the data file are "yyyy-MM-dd HH:mm:ss" in UTC+8.
    static long? Unix(string s) => DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", Inv, DateTimeStyles.None, out var d) ? (long)(d.AddHours(-8) - DateTime.UnixEpoch).TotalSeconds : null;
    static string Bj(long unix) => DateTime.UnixEpoch.AddSeconds(unix).AddHours(8).ToString("yyyy-MM-dd HH:mm:ss", Inv);

    static Task Send(HttpContext c, int status, object body)
    {
        c.Response.StatusCode = status; c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.Headers.CacheControl = "no-store";
        return c.Response.WriteAsync(JsonSerializer.Serialize(body, Js));
    }
    static async Task<JsonNode> Body(HttpContext c)
    {
        try { return JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()); } catch { return null; }
    }
    static Task Page(HttpContext c, string file)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "pages", file);
        c.Response.ContentType = file.EndsWith(".js") ? "text/javascript; charset=utf-8" : "text/html; charset=utf-8";
        c.Response.Headers.CacheControl = "no-store";
        return c.Response.SendFileAsync(path);
    }
    void Record(string route, JsonNode body, string who)
    {
        var line = new JsonObject { ["at"] = Now, ["from"] = who, ["body"] = body?.DeepClone() }.ToJsonString(Js);
        lock (writeLock) File.AppendAllText(Path.Combine(records, route + ".jsonl"), line + "\n");
    }
    IEnumerable<JsonNode> Lines(string route)
    {
        string path = Path.Combine(records, route + ".jsonl");
        if (!File.Exists(path)) yield break;
        string[] lines; lock (writeLock) lines = File.ReadAllLines(path);
        foreach (var l in lines) { JsonNode n = null; try { n = JsonNode.Parse(l)?["body"]; } catch { } if (n != null) yield return n; }
    }

    // ---------- business side ----------
    JsonObject UserOf(HttpContext c, JsonObject d) =>
        c.Request.Cookies.TryGetValue("live_attr_session", out var sid) && sessions.TryGetValue(sid, out var id)
            ? Arr(d, "users").FirstOrDefault(u => L(u["id"]) == id) : null;
    static JsonObject Public(JsonObject u)
    {
        var o = u.DeepClone().AsObject(); o.Remove("password"); o.Remove("devices"); return o;
    }
    static bool LiveAllowed(JsonObject u)
    {
        if (u["active"] is JsonNode a && !B(a)) return false;
        var modules = u["effective_modules"] as JsonObject ?? u["module_permissions"] as JsonObject;
        if (modules != null) return S(modules, "live") is "write" or "manage";
        return S(u, "role") == "boss" || (S(u, "role") == "member" && S(u, "member_type") == "live");
    }

    public async Task Business(HttpContext c)
    {
        string p = c.Request.Path.Value ?? "/", m = c.Request.Method;
        var d = Data(); var user = UserOf(c, d);
        switch (p)
        {
            case "/": c.Response.Redirect("/departments.html"); return;
            case "/departments.html": case "/modern.html": case "/production.html": await Page(c, p[1..]); return;
            case "/production-accounts.html": await Page(c, "production.html"); return;
            case "/assets/business.js": await Page(c, "business.js"); return;
            case "/export/todo.csv":
                if (user == null) { await Send(c, 401, new { error = "请先登录" }); return; }
                var csv = "key,title,module,route\n" + string.Join("", Arr(d, "action_items").Where(i => L(i["user_id"]) == L(user["id"]))
                    .Select(i => string.Join(",", new[] { "key", "title", "module", "route" }.Select(k => "\"" + S(i, k).Replace("\"", "\"\"") + "\"")) + "\n"));
                c.Response.ContentType = "text/csv; charset=utf-8";
                c.Response.Headers.ContentDisposition = "attachment; filename=\"todo.csv\"; filename*=UTF-8''" + Uri.EscapeDataString("待办导出-" + S(user, "name") + ".csv");
                await c.Response.WriteAsync("\uFEFF" + csv); return;
            case "/api/auth/login" when m == "POST":
                {
                    var b = await Body(c); string name = S(b, "username"), pass = S(b, "password");
                    var u = Arr(d, "users").FirstOrDefault(x => S(x, "username") == name && pass != "" && S(x, "password") == pass);
                    Record("login", new JsonObject { ["username"] = name, ["ok"] = u != null }, c.Connection.RemoteIpAddress?.ToString());
                    if (u == null) { await Send(c, 401, new { error = "用户名或密码不正确" }); return; }
                    if (u["active"] is JsonNode a && !B(a)) { await Send(c, 403, new { error = "账号已停用，请联系管理员" }); return; }
                    string sid = Guid.NewGuid().ToString("N"); sessions[sid] = L(u["id"]) ?? 0;
                    c.Response.Cookies.Append("live_attr_session", sid, new CookieOptions { Path = "/", HttpOnly = true, SameSite = SameSiteMode.Lax });
                    await Send(c, 200, new { ok = true, user = Public(u) }); return;
                }
            case "/api/auth/logout" when m == "POST":
                if (c.Request.Cookies.TryGetValue("live_attr_session", out var old)) sessions.TryRemove(old, out _);
                Record("logout", new JsonObject { ["user_id"] = user == null ? null : L(user["id"]) }, "session");
                c.Response.Cookies.Delete("live_attr_session", new CookieOptions { Path = "/" });
                await Send(c, 200, new { ok = true }); return;
            case "/api/auth/status":
                await Send(c, 200, new { release_version = S(d, "release_version"), user = user == null ? null : Public(user) }); return;
            case "/api/mobile/action-items":
                if (user == null) { await Send(c, 401, new { error = "请先登录" }); return; }
                await Send(c, 200, new
                {
                    user_id = L(user["id"]),
                    items = Arr(d, "action_items").Where(i => L(i["user_id"]) == L(user["id"]))
                        .Select(i => new { key = S(i, "key"), version = S(i, "version"), title = S(i, "title"), detail = S(i, "detail"), module = S(i, "module"), route = S(i, "route") })
                }); return;
            case "/api/room-collector/view" or "/api/room-collector/status":
                if (user == null) { await Send(c, 401, new { error = "请先登录" }); return; }
                if (c.Request.Headers["X-Workspace-Module"] != "live" || !LiveAllowed(user)) { await Send(c, 403, new { error = "当前账号没有直播采集权限" }); return; }
                if (p.EndsWith("/view"))
                {
                    var mine = (user["devices"] as JsonArray ?? new JsonArray()).Select(L).ToHashSet();
                    await Send(c, 200, new { devices = Arr(d, "devices").Where(x => mine.Contains(L(x["id"]))).Select(x => new { id = L(x["id"]), name = S(x, "name"), active = B(x["active"]) }) });
                }
                else if (m == "POST") { Record("status", await Body(c), "user " + L(user["id"])); await Send(c, 200, new { ok = true }); }
                else await Send(c, 405, new { error = "method" });
                return;
        }
        if (p.StartsWith("/api/room-collector/") && m == "POST") { await Collector(c, d, p[20..]); return; }
        await Send(c, 404, new { error = "not found" });
    }

    async Task Collector(HttpContext c, JsonObject d, string route)
    {
        var b = await Body(c);
        if (route == "pair")
        {
            string code = S(b, "code").Trim();
            var pc = Arr(d, "pairing_codes").FirstOrDefault(x => code != "" && string.Equals(S(x, "code"), code, StringComparison.OrdinalIgnoreCase));
            var dev = pc == null ? null : Arr(d, "devices").FirstOrDefault(x => L(x["id"]) == L(pc["device_id"]));
            string refused = dev == null ? "配对码无效或已停用，请向管理员确认后重试。" : !B(dev["active"]) ? "该直播间设备已停用，请联系管理员。" : null;
            if (refused != null) { Record("pair", new JsonObject { ["code"] = code, ["name"] = S(b, "name"), ["error"] = refused }, "pairing"); await Send(c, 400, new { error = refused }); return; }
            string token = "dev_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            long id = L(dev["id"]) ?? 0; tokens[token] = id;
            Record("pair", new JsonObject { ["code"] = code, ["name"] = S(b, "name"), ["device_id"] = id, ["token"] = token }, "pairing");
            await Send(c, 200, new { token, device_id = id, account_name = S(dev, "account_name") }); return;
        }
        string auth = c.Request.Headers.Authorization.ToString();
        var device = auth.StartsWith("Bearer ") && tokens.TryGetValue(auth[7..], out var devId) ? Arr(d, "devices").FirstOrDefault(x => L(x["id"]) == devId) : null;
        if (device == null || !B(device["active"])) { await Send(c, 401, new { error = "本机采集连接已失效，请联系管理员重新配对。" }); return; }
        string who = "device " + L(device["id"]);
        bool Id(JsonNode e) => Regex.IsMatch(S(e, "event_id"), "^[A-Za-z0-9_-]{16,80}$");
        switch (route)
        {
            case "samples":
                {
                    var ok = Arr(b, "samples").Where(x => Id(x) && States.Contains(S(x, "state")) && x["metrics"] is JsonObject).Select(x => S(x, "event_id")).ToList();
                    Record("samples", b, who);
                    await Send(c, 200, new { accepted = ok, server_received_at = Now, formal = true }); return;
                }
            case "comments":
                {
                    var ok = Arr(b, "events").Where(x => Id(x) && Kinds.Contains(S(x, "event_type")) && S(x, "content").Trim() != "").Select(x => S(x, "event_id")).ToList();
                    Record("comments", b, who);
                    await Send(c, 200, new { accepted = ok, mode = B(b?["ready"]) ? "active" : "standby" }); return;
                }
            case "heartbeat": Record("heartbeat", b, who); await Send(c, 200, new { ok = true }); return;
            case "financial-jobs":
                {
                    Record("financial-jobs", b, who);
                    // A room is done once a refresh for it came back without an error.
                    var done = Lines("financial-refresh").Where(r => S(r, "error") == "").Select(r => S(r, "room_id")).ToHashSet();
                    var open = Arr(d, "ended_rooms").Where(r => !done.Contains(S(r, "room_id")) && Unix(S(r, "started_at")) != null).ToList();
                    await Send(c, 200, new { jobs = open.Take(5).Select(r => new { room_id = S(r, "room_id"), started_at = Bj(Unix(S(r, "started_at")).Value) }), has_more = open.Count > 5 }); return;
                }
            case "financial-refresh":
                Record("financial-refresh", b, who);
                if (!Id(b)) { await Send(c, 400, new { error = "退款补采记录不完整" }); return; }
                await Send(c, 200, new { accepted = S(b, "event_id") }); return;
        }
        await Send(c, 404, new { error = "not found" });
    }

    // ---------- platform side ----------
    sealed record Room(JsonObject Data, bool Live, long Start, long End);
    static Room FindRoom(JsonObject d, string id)
    {
        if (!Regex.IsMatch(id ?? "", "^\\d{5,40}$")) return null;
        var live = d["live_room"] as JsonObject;
        if (live != null && S(live, "room_id") == id && Unix(S(live, "started_at")) is long s)
            return S(live, "state") == "live" ? new Room(live, true, s, 0) : new Room(live, false, s, Math.Min(Unix(S(live, "ended_at")) ?? UnixNow, UnixNow));
        var r = Arr(d, "ended_rooms").FirstOrDefault(x => S(x, "room_id") == id);
        return r != null && Unix(S(r, "started_at")) is long st ? new Room(r, false, st, Unix(S(r, "ended_at")) ?? st) : null;
    }
    static object Unit(string unit, long? v) => new { unit, value = v };
    static object Ratio(long? bp) => new { unit = "ratio", value = bp / 10000m };

    public async Task Platform(HttpContext c)
    {
        string host = c.Request.Host.Host, p = c.Request.Path.Value ?? "/", q = c.Request.QueryString.Value ?? "";
        var d = Data();
        string account = c.Request.Cookies.TryGetValue("plat_sid", out var psid) && platform.TryGetValue(psid, out var a)
            && Arr(d, "platform_accounts").Any(x => S(x, "account") == a) ? a : null;
        if (p == "/mpa/account/login")
        {
            if (c.Request.Method != "POST") { await Page(c, "login.html"); return; }
            var f = await c.Request.ReadFormAsync();
            string acc = f["account"], pass = f["password"], next = f["next"];
            bool ok = Arr(d, "platform_accounts").Any(x => S(x, "account") == acc && pass != "" && S(x, "password") == pass);
            Record("platform-login", new JsonObject { ["host"] = host, ["account"] = acc, ["ok"] = ok }, "browser");
            if (!ok) { c.Response.Redirect("/mpa/account/login?error=1&next=" + Uri.EscapeDataString(next ?? "")); return; }
            string sid = Guid.NewGuid().ToString("N"); platform[sid] = acc;
            c.Response.Cookies.Append("plat_sid", sid, new CookieOptions { Path = "/", MaxAge = TimeSpan.FromDays(30), HttpOnly = true, Secure = true, SameSite = SameSiteMode.Lax, Domain = host.EndsWith(".jinritemai.com") ? ".jinritemai.com" : null });
            bool safe = next != null && (Regex.IsMatch(next, "^/(?!/)") || Regex.IsMatch(next, "^https://(buyin|compass)\\.jinritemai\\.com/"));
            c.Response.Redirect(safe ? next : "/dashboard/live/control"); return;
        }
        if (p == "/mpa/account/logout")
        {
            if (psid != null) platform.TryRemove(psid, out _);
            c.Response.Cookies.Delete("plat_sid", new CookieOptions { Path = "/", Domain = host.EndsWith(".jinritemai.com") ? ".jinritemai.com" : null });
            c.Response.Redirect("/mpa/account/login"); return;
        }
        if (p == "/assets/platform.js") { await Page(c, "platform.js"); return; }
        bool buyin = host == "buyin.jinritemai.com", compass = host == "compass.jinritemai.com";
        bool console = p == "/dashboard/live/control" && !compass, screen = (p == "/screen/live/talent" || p == "/screen/anchor/talent") && !buyin;
        if (p == "/" || console || screen)
        {
            if (account == null) { c.Response.Redirect("/mpa/account/login?next=" + Uri.EscapeDataString(p + q)); return; }
            if (p == "/") c.Response.Redirect(compass ? "https://buyin.jinritemai.com/dashboard/live/control" : "/dashboard/live/control");
            else await Page(c, console ? "console.html" : "screen.html");
            return;
        }
        if (!p.StartsWith("/api/") && !p.StartsWith("/compass_api/")) { await Send(c, 404, new { code = 404, msg = "not found" }); return; }
        if (account == null) { await Send(c, 401, new { code = 10008, st = 10008, msg = "登录已过期，请重新登录" }); return; }
        var live = d["live_room"] as JsonObject;
        bool isLive = live != null && S(live, "state") == "live" && Regex.IsMatch(S(live, "room_id"), "^\\d{5,40}$") && Unix(S(live, "started_at")) != null;
        string roomQ = c.Request.Query["room_id"];
        switch (p)
        {
            case "/api/anchor/livepc/playinfo":
                await Send(c, 200, new { code = 0, data = isLive ? new { room_id = S(live, "room_id"), status = 2, start_time = Unix(S(live, "started_at")).Value } : new { room_id = "", status = 4, start_time = 0L } }); return;
            case "/api/anchor/livepc/room_data":
                {
                    string room = isLive ? S(live, "room_id") : "";
                    await Send(c, 200, new
                    {
                        code = 0,
                        data = new
                        {
                            account = Arr(d, "platform_accounts").Where(x => S(x, "account") == account).Select(x => S(x, "name")).FirstOrDefault(),
                            state = isLive ? "live" : "idle", room_id = room, started_at = isLive ? Bj(Unix(S(live, "started_at")).Value) : "",
                            metrics = isLive ? live["metrics"] : new JsonObject(), comments = isLive ? live["comments"] : new JsonArray(),
                            products = live?["products"] ?? new JsonArray(), explaining = isLive && explaining.TryGetValue(room, out var e) ? e : null
                        }
                    }); return;
                }
            case "/api/anchor/explain" when c.Request.Method == "POST":
                {
                    var b = await Body(c);
                    var prod = Arr(live, "products").FirstOrDefault(x => S(x, "id") == S(b, "product_id"));
                    if (!isLive || prod == null) { await Send(c, 200, new { code = 1, msg = isLive ? "商品不存在" : "当前未开播，不能讲解" }); return; }
                    var item = new JsonObject { ["room_id"] = S(live, "room_id"), ["product_id"] = S(prod, "id"), ["title"] = S(prod, "title"), ["at"] = Bj(UnixNow) };
                    explaining[S(live, "room_id")] = item; Record("explain", item, account);
                    await Send(c, 200, new { code = 0, data = item }); return;
                }
            case "/compass_api/author/live/live_detail/today_live_room":
                {
                    string today = Bj(UnixNow)[..10];
                    var rows = new List<object>();
                    if (live != null && Regex.IsMatch(S(live, "room_id"), "^\\d{5,40}$") && Unix(S(live, "started_at")) is long ls)
                        rows.Add(new { room_id = S(live, "room_id"), started_minute = Bj(ls)[..16], live = isLive, orders = L(live["metrics"]?["transaction_count"]) ?? 0 });
                    foreach (var r in Arr(d, "ended_rooms"))
                        if (Unix(S(r, "started_at")) is long es && Bj(es)[..10] == today && S(r, "room_id") != S(live, "room_id"))
                            rows.Add(new { room_id = S(r, "room_id"), started_minute = Bj(es)[..16], live = false, orders = L(r["metrics"]?["transaction_count"]) ?? 0 });
                    await Send(c, 200, new { st = 0, msg = "ok", data = new { date = today, rows } }); return;
                }
            case "/compass_api/author/live/live_screen/live_base_info":
            case "/compass_api/author/live/basic_live_screen/live_base_info":
                {
                    var r = FindRoom(d, roomQ);
                    if (r == null) { await Send(c, 200, new { st = 10001, msg = "直播间不存在", data = (object)null }); return; }
                    await Send(c, 200, new { st = 0, msg = "ok", data = new { room_id = roomQ, title = S(r.Data, "title"), live_start_ts = r.Start, live_end_ts = r.End, server_cur_ts = UnixNow, live_status = r.Live ? 2 : 4 } }); return;
                }
            case "/compass_api/author/live/live_screen/core_data":
                {
                    var r = FindRoom(d, roomQ);
                    if (r == null) { await Send(c, 200, new { st = 10001, msg = "直播间不存在", data = (object)null }); return; }
                    var mt = r.Data["metrics"]; long? M(string k) => L(mt?[k]);
                    // "price" values are whole fen (ScreenMetrics reads them at scale 1), "ratio" is 0..1, "time" is seconds.
                    var rows = new List<object>();
                    void Add(string index, string display, object value, long? v) { if (v != null) rows.Add(new { index_name = index, index_display = display, value }); }
                    Add("pay_combo_cnt", "成交件数", Unit("number", M("item_count")), M("item_count"));
                    Add("stat_cost", "千川消耗", Unit("price", M("ad_cost_cents")), M("ad_cost_cents"));
                    Add("real_refund_amt", "退款金额", Unit("price", M("refund_cents")), M("refund_cents"));
                    Add("follow_anchor_ucnt", "新增粉丝数", Unit("number", M("new_followers")), M("new_followers"));
                    Add("watch_pay_ucnt_ratio", "观看-成交率(人数)", Ratio(M("conversion_rate_basis_points")), M("conversion_rate_basis_points"));
                    Add("avg_watch_duration", "人均观看时长", Unit("time", M("avg_watch_seconds")), M("avg_watch_seconds"));
                    if (r.Live) Add("online_user_cnt", "实时在线人数", Unit("number", M("online_viewers")), M("online_viewers"));
                    await Send(c, 200, new { st = 0, msg = "ok", data = new { room_id = roomQ, pay_amt = M("cumulative_sales_cents") == null ? null : Unit("price", M("cumulative_sales_cents")), core_data = rows } }); return;
                }
            case "/compass_api/author/live/basic_live_screen/anchor/core_data":
                {
                    var r = FindRoom(d, roomQ);
                    if (r == null) { await Send(c, 200, new { st = 10001, msg = "直播间不存在", data = (object)null }); return; }
                    var mt = r.Data["metrics"];
                    await Send(c, 200, new { st = 0, msg = "ok", data = new { room_id = roomQ, online_user_cnt = Unit("人", r.Live ? L(mt?["online_viewers"]) : 0), incr_fans_cnt = Unit("人", L(mt?["new_followers"])) } }); return;
                }
            case "/compass_api/author/live/basic_live_screen/comment_list":
                {
                    var r = FindRoom(d, roomQ);
                    await Send(c, 200, new { st = r == null ? 10001 : 0, msg = "ok", data = new { room_id = roomQ, comments = r?.Data["comments"] ?? new JsonArray() } }); return;
                }
        }
        await Send(c, 404, new { code = 404, msg = "not found" });
    }
}
