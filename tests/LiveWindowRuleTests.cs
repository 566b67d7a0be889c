/*
 * Tests LiveWindow's private rules that turn page samples, play-info replies and screen metrics
 * into a room identity, a live or idle state and an end decision. Run builds a fresh window and a
 * bare WebView2 on an STA thread, runs the body, disposes the tray icon and collector, and
 * rethrows any failure on the test thread with its stack intact. Private methods are reached by
 * reflection through Call, and private fields through Sandbox.Get. This lets tests backdate
 * timestamps such as officialRoomObserved or idleStarted instead of waiting. Samples are
 * string-to-object maps built by Data in the shape pages report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Beldetro.Client;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Beldetro.Tests;

using Sample = Dictionary<string, object>;

/// <summary>
/// LiveWindow's private sample, room and end rules. Each test runs on its own STA thread with a
/// fresh window (no browser starts until it is shown) and a bare WebView2 as the view key.
/// </summary>
public class LiveWindowRuleTests
{
    /// <summary>
    /// Two room ids differing in the last digit, and Start: the play-info timestamp 1700000000
    /// shown eight hours ahead of UTC. Control is the console page path and Talent a screen page
    /// path.
    /// </summary>
    const string Room = "7300000000001", Other = "7300000000002", Start = "2023-11-15 06:13:20", Control = "/dashboard/live/control", Talent = "/screen/live/talent";
    /// <summary>
    /// B is the origin that hosts the console, and C is the origin that hosts the screens.
    /// </summary>
    const string B = "https://buyin.jinritemai.com", C = "https://compass.jinritemai.com";
    /// <summary>
    /// Opening of a live play-info reply (status 2) for Room; tests append the start_time value and
    /// the closing braces.
    /// </summary>
    const string PlayInfo = "{'code':0,'data':{'room_id':'" + Room + "','status':2,'start_time':";
    /// <summary>
    /// Run sets both anew for each test. The view serves as the key of LiveWindow's per-view maps.
    /// </summary>
    LiveWindow w; WebView2 view;

    void Run(Action body)
    {
        // Holds the worker thread's failure so it can be rethrown on the test thread, where xUnit
        // sees it.
        ExceptionDispatchInfo error = null;
        var t = new Thread(() =>
        {
            // The tray icon and collector are disposed in the inner finally, before the window and
            // view, whether or not the body throws. Call's failures arrive wrapped in
            // TargetInvocationException, so the inner exception is captured instead.
            try { using (w = new LiveWindow("http://127.0.0.1:1")) using (view = new WebView2()) try { body(); } finally { D<NotifyIcon>("trayIcon").Dispose(); w.Collector.Dispose(); } }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e is TargetInvocationException ? e.InnerException : e); }
        });
        // WinForms controls and WebView2 need a single-threaded apartment. Join blocks until the
        // body has finished.
        t.SetApartmentState(ApartmentState.STA); t.Start(); t.Join();
        error?.Throw();
    }
    /// <summary>
    /// Finds the private instance method by name alone, so an overloaded name would make GetMethod
    /// throw for ambiguity.
    /// </summary>
    object Call(string name, params object[] args) { return typeof(LiveWindow).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(w, args); }
    T D<T>(string name) { return Sandbox.Get<T>(w, name); }
    Dictionary<WebView2, DateTime> Times(string name) { return D<Dictionary<WebView2, DateTime>>(name); }
    Dictionary<WebView2, Sample> Official() { return D<Dictionary<WebView2, Sample>>("officialRooms"); }
    HashSet<WebView2> Empty() { return D<HashSet<WebView2>>("emptyOfficialRooms"); }
    Dictionary<string, Sample> Recent() { return D<Dictionary<string, Sample>>("recentSources"); }
    HashSet<string> Ended() { return D<HashSet<string>>("endedRooms"); }
    string SourceRoom() { return D<string>("sourceRoom"); }
    /// <summary>
    /// Builds a sample as a page reports it. started_at defaults to empty and metrics to an empty
    /// map.
    /// </summary>
    static Sample Data(string path, string state, string room = Room, string started = "", Sample metrics = null)
    {
        return new Sample { { "path", path }, { "state", state }, { "room_id", room }, { "started_at", started }, { "metrics", metrics ?? new Sample() } };
    }
    static Sample Viewers(object n) { return new Sample { { "online_viewers", n } }; }
    static object Metric(Sample s, string key) { return ((Sample)s["metrics"])[key]; }
    /// <summary>
    /// End, State and Identity each pass a console sample to a different private step: the end
    /// check, the console state tracker and the identity rewrite.
    /// </summary>
    void End(string state, string room = Room) { Call("CheckEnd", view, Data(Control, state, room)); }
    void State(string state, string room = Room) { Call("ObserveConsoleState", view, Data(Control, state, room)); }
    void Identity(Sample data) { Call("ApplyConsoleIdentity", view, data); }
    /// <summary>Play-info replies are written with ' for ".</summary>
    void Play(string body) { Call("ObserveRoom", view, body.Replace('\'', '"')); }
    /// <summary>
    /// Marks Room as the view's official room, observed age seconds ago. A negative age puts the
    /// observation in the future.
    /// </summary>
    void SetOfficial(double age) { Official()[view] = new Sample { { "room_id", Room }, { "started_at", Start } }; Times("officialRoomObserved")[view] = DateTime.UtcNow.AddSeconds(-age); }

    /// <summary>
    /// The key keeps origin and path, drops a trailing slash, and keeps a lone room_id renamed to
    /// live_room_id. With both room_id and live_room_id present, no room is kept, and other query
    /// parts such as token vanish. Non-URL text is returned unchanged, and null becomes empty.
    /// </summary>
    [Theory]
    [InlineData(C + "/screen/live/talent/?room_id=" + Room + "&token=x", C + "/screen/live/talent?live_room_id=" + Room)]
    [InlineData(C + "/screen/live/talent?room_id=" + Room + "&live_room_id=" + Room, C + "/screen/live/talent")]
    [InlineData(B + "/dashboard/live/control?from=menu", B + "/dashboard/live/control"), InlineData("not a url", "not a url"), InlineData(null, "")]
    public void PageKeyKeepsOriginPathAndOneRoom(string url, string key) { Assert.Equal(key, LiveWindow.PageKey(url)); }

    /// <summary>
    /// Only https on the platform domain or its subdomains passes. http, user info, a hyphenated
    /// look-alike host and a host that only begins with the domain all fail.
    /// </summary>
    [Theory]
    [InlineData(B + "/dashboard", true), InlineData("https://jinritemai.com/", true), InlineData("http://buyin.jinritemai.com/", false)]
    [InlineData("https://u@buyin.jinritemai.com/", false), InlineData("https://evil-jinritemai.com/", false)]
    [InlineData("https://jinritemai.com.evil.test/", false)]
    public void IsPlatformAcceptsOnlyThePlatformsHttpsHosts(string url, bool ok) { Assert.Equal(ok, LiveWindow.IsPlatform(url)); }

    /// <summary>
    /// The console counts only on origin B and screens only on origin C. A trailing slash and the
    /// anchor screen path still count, but login pages and http do not.
    /// </summary>
    [Theory]
    [InlineData(B + "/dashboard/live/control/", true), InlineData(C + "/screen/anchor/talent?live_room_id=1", true), InlineData(B + "/screen/live/talent", false)]
    [InlineData(C + "/dashboard/live/control", false), InlineData(B + "/mpa/account/login", false)]
    [InlineData("http://buyin.jinritemai.com/dashboard/live/control", false)]
    public void IsCapturePageIsTheConsoleOrAScreen(string url, bool ok) { Assert.Equal(ok, LiveWindow.IsCapturePage(url)); }

    /// <summary>
    /// Query strings are dropped, so tokens do not appear. Host plus path is cut to 79 characters
    /// and an ellipsis, making 80 (21 host characters plus 58 digits here). Text that cannot be
    /// parsed shows a fixed placeholder.
    /// </summary>
    [Theory]
    [InlineData(B + "/dashboard?token=secret", "buyin.jinritemai.com/dashboard")]
    [InlineData(B + "/0123456789012345678901234567890123456789012345678901234567890123456789", "buyin.jinritemai.com/0123456789012345678901234567890123456789012345678901234567…")]
    [InlineData("::", "未知地址")]
    public void SafeLocationShowsHostAndPathWithin80Characters(string url, string shown) { Assert.Equal(shown, LiveWindow.SafeLocation(url)); }

    /// <summary>
    /// Money is in cents, so 123456 shows as ¥1,234.56. Counts get thousands separators, and
    /// numeric strings are accepted. Negatives, fractions, non-numeric text, null, a missing key
    /// and 9007199254740992 (2^53) all show a dash.
    /// </summary>
    [Theory]
    [InlineData(123456L, true, "¥1,234.56"), InlineData(1234567L, false, "1,234,567"), InlineData("42", false, "42"), InlineData(null, false, "—")]
    [InlineData(-1L, false, "—"), InlineData(1.5, false, "—"), InlineData("abc", false, "—"), InlineData(9007199254740992L, false, "—")]
    public void FormatMetricShowsWholeNonNegativeValues(object value, bool money, string shown)
    {
        var format = typeof(LiveWindow).GetMethod("FormatMetric", BindingFlags.Static | BindingFlags.NonPublic);
        Assert.Equal(shown, format.Invoke(null, new object[] { new Sample { { "k", value } }, "k", money }));
        Assert.Equal("—", format.Invoke(null, new object[] { new Sample(), "k", money }));
    }

    [Fact]
    public void ALivePlayInfoReplyBecomesTheOfficialRoom() => Run(() =>
    {
        // A status-4 reply comes first and marks the view empty. The status-2 reply for Room then
        // records room and start, stamps the observation time and clears both empty marks.
        Play("{'code':0,'data':{'status':4}}");
        Play(PlayInfo + "1700000000}}");
        Assert.Equal(new Sample { { "room_id", Room }, { "started_at", Start } }, Official()[view]);
        Assert.InRange(Times("officialRoomObserved")[view], DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow);
        Assert.Empty(Empty()); Assert.Empty(Times("emptyOfficialSince"));
    });

    /// <summary>
    /// Replies with no usable live room: room 0 with status 4, a start time sent as a string, a
    /// start time of 1400000000, and a four-digit room id.
    /// </summary>
    [Theory]
    [InlineData("{'code':0,'data':{'room_id':'0','status':4}}"), InlineData(PlayInfo + "'1700000000'}}"), InlineData(PlayInfo + "1400000000}}")]
    [InlineData("{'code':0,'data':{'room_id':'1234','status':2,'start_time':1700000000}}")]
    public void AReplyWithoutALiveRoomMarksTheViewEmptySinceTheFirstOne(string body) => Run(() =>
    {
        var since = DateTime.UtcNow.AddSeconds(-30);
        Play(body);
        Assert.Contains(view, Empty());
        // The start of the empty period is backdated, and the second reply must not move it: only
        // the first empty reply sets it.
        Times("emptyOfficialSince")[view] = since;
        Play(body);
        Assert.Equal(since, Times("emptyOfficialSince")[view]);
        Assert.Empty(Official());
    });

    [Theory]
    [InlineData("{'code':1,'data':{'room_id':'" + Room + "','status':2,'start_time':1700000000}}"), InlineData("{'code':0}"), InlineData("<html>")]
    public void OtherRepliesAreIgnored(string body) => Run(() =>
    {
        Play(body);
        Assert.Empty(Times("officialRoomObserved")); Assert.Empty(Empty());
    });

    [Fact]
    public void AnOfficialRoomSeenWithin45SecondsReplacesThePagesIdentity() => Run(() =>
    {
        // 44 seconds is just inside the 45-second window. The page's own room and start are
        // replaced by the official ones, and the state stays live.
        SetOfficial(44);
        var data = Data(Control, "live", Other, "2024-01-01 00:00:00");
        Identity(data);
        Assert.Equal(new[] { Room, Start, "live" }, new[] { data["room_id"], data["started_at"], data["state"] });
    });

    [Theory]
    [InlineData(50), InlineData(-5)]
    public void WithoutAnOfficialRoomInTheLast45SecondsLiveIsNotBelieved(int age) => Run(() =>
    {
        SetOfficial(age);
        var data = Data(Control, "live", Room, Start);
        Identity(data);
        Assert.Equal(new[] { "", "", "unrecognized" }, new[] { data["room_id"], data["started_at"], data["state"] });
        Assert.Empty(Official());
    });

    [Theory]
    [InlineData(25, "idle", 0), InlineData(10, "unrecognized", 1)]
    public void AnOfficialSourceEmptyFor20SecondsMeansIdle(int emptyFor, string state, int metrics) => Run(() =>
    {
        Times("officialRoomObserved")[view] = DateTime.UtcNow; Empty().Add(view); Times("emptyOfficialSince")[view] = DateTime.UtcNow.AddSeconds(-emptyFor);
        var data = Data(Control, "live", Room, Start, Viewers(5L));
        Identity(data);
        Assert.Equal(state, data["state"]);
        Assert.Equal(metrics, ((Sample)data["metrics"]).Count);
    });

    [Fact]
    public void NeedsLoginDropsTheOfficialRecords() => Run(() =>
    {
        // A needs_login sample clears all four per-view official records at once.
        SetOfficial(0); Empty().Add(view); Times("emptyOfficialSince")[view] = DateTime.UtcNow;
        Identity(Data(Control, "needs_login"));
        Assert.Empty(Official()); Assert.Empty(Times("officialRoomObserved")); Assert.Empty(Empty()); Assert.Empty(Times("emptyOfficialSince"));
    });

    [Fact]
    public void ARoomlessIdleKeepsTheRoomLastSeenLiveOnThatView() => Run(() =>
    {
        // This view last saw Room live, so an idle sample without a room is given that room.
        D<Dictionary<WebView2, string>>("consoleSeenLive")[view] = Room;
        var data = Data(Control, "idle", "");
        Identity(data);
        Assert.Equal(Room, data["room_id"]);
    });

    [Fact]
    public void IdleForTheRoomLastSeenLiveIsEndEvidence() => Run(() =>
    {
        var evidence = D<Dictionary<WebView2, Sample>>("consoleEndEvidence");
        // Live for Room sets consoleSeenLive. Idle for another room is no end evidence, but idle
        // for Room records the room and a time, and lastLiveRoom keeps Room. Unrecognized clears
        // the evidence, and a live sample for an ended room does not replace the room seen live.
        State("live");
        Assert.Equal(Room, D<Dictionary<WebView2, string>>("consoleSeenLive")[view]);
        State("idle", Other);
        Assert.Empty(evidence);
        State("idle");
        Assert.Equal(Room, evidence[view]["room_id"]);
        Assert.IsType<DateTime>(evidence[view]["at"]);
        Assert.Equal(Room, D<Dictionary<WebView2, string>>("lastLiveRoom")[view]);
        State("unrecognized");
        Assert.Empty(evidence);
        Ended().Add(Other);
        State("live", Other);
        Assert.Equal(Room, D<Dictionary<WebView2, string>>("consoleSeenLive")[view]);
    });

    [Fact]
    public void ANewLiveRoomReplacesTheSourceRoomAndEndsTheOldOne() => Run(() =>
    {
        // The first live room becomes the source room. A different live room takes over and puts
        // the old one in endedRooms. After that, neither the ended Room going live again nor a
        // screen-page sample for a third room displaces Other.
        End("live");
        Assert.Equal(Room, SourceRoom());
        End("live", Other);
        Assert.Equal(Other, SourceRoom());
        Assert.Contains(Room, Ended());
        End("live");
        Call("CheckEnd", view, Data(Talent, "live", "7300000000003"));
        Assert.Equal(Other, SourceRoom());
    });

    [Fact]
    public void TwoIdleReads20SecondsApartEndTheRoom() => Run(() =>
    {
        // The first idle read starts the timer. Backdating it 21 seconds puts the second read past
        // 20 seconds, which ends the room, clears the source room and shows the end notice in the
        // status label.
        End("live");
        End("idle");
        Times("idleStarted")[view] = DateTime.UtcNow.AddSeconds(-21);
        End("idle");
        Assert.Contains(Room, Ended());
        Assert.Equal("", SourceRoom());
        Assert.Equal("检测到直播结束，请核对本班下播打卡。", D<ToolStripStatusLabel>("status").Text);
    });

    [Fact]
    public void IdleReadsDoNotEndTheRoomTooSoonForAnotherRoomOrAfterAnotherState() => Run(() =>
    {
        // Repeated idle reads end nothing until 20 seconds have passed. Idle for another room does
        // not count, and a live or unrecognized read before the idle reads starts the wait again,
        // so endedRooms stays empty.
        End("live"); End("idle"); End("idle");
        Assert.Equal(Room, SourceRoom());
        Times("idleStarted")[view] = DateTime.UtcNow.AddSeconds(-21);
        End("idle", Other);
        Assert.Equal(Room, SourceRoom());
        End("live"); End("idle"); End("idle");
        Assert.Equal(Room, SourceRoom());
        End("unrecognized"); End("idle"); End("idle");
        Assert.Equal(Room, SourceRoom());
        Assert.Empty(Ended());
    });

    [Fact]
    public void ALiveSampleOfAnEndingRoomIsSuppressed() => Run(() =>
    {
        // A live sample of an ended room becomes unrecognized with its metrics emptied, while idle
        // samples and other rooms pass unchanged. The empty room is in endedRooms too, yet
        // RoomEnding is false for it.
        Ended().Add(Room); Ended().Add("");
        var live = Data(Control, "live", Room, Start, Viewers(5L)); Call("SuppressEndedRoom", live);
        Assert.Equal("unrecognized", live["state"]);
        Assert.Empty((Sample)live["metrics"]);
        var idle = Data(Control, "idle"); Call("SuppressEndedRoom", idle);
        var other = Data(Control, "live", Other); Call("SuppressEndedRoom", other);
        Assert.Equal(new[] { "idle", "live" }, new[] { idle["state"], other["state"] });
        Assert.False((bool)Call("RoomEnding", ""));
    });

    [Fact]
    public void AConsoleSampleIsStoredWithItsOfficialIdentity() => Run(() =>
    {
        // With a fresh official room, a roomless console sample is stored under its path with the
        // official identity, a time stamp and its metrics. The same object is kept as the view's
        // console sample. At 60 seconds the official room is stale, so the stored sample is
        // unrecognized without viewers.
        SetOfficial(0);
        Call("PrepareSample", view, Data(Control, "live", "", "", Viewers(5L)));
        var stored = Recent()[Control];
        Assert.Equal(new object[] { Room, Start, 5L }, new[] { stored["room_id"], stored["started_at"], Metric(stored, "online_viewers") });
        Assert.InRange((DateTime)stored["at"], DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow);
        Assert.Same(stored, D<Dictionary<WebView2, Sample>>("consoleSamples")[view]);
        SetOfficial(60);
        Call("PrepareSample", view, Data(Control, "live", Room, Start, Viewers(5L)));
        Assert.Equal("unrecognized", Recent()[Control]["state"]);
        Assert.Null(Metric(Recent()[Control], "online_viewers"));
    });

    /// <summary>
    /// Gives a ScreenMetrics two replies for Room: base info with live status 4 if ended or 2 if
    /// live and a start at 1700000000, and core data with a pay amount of 12345. It then installs
    /// the metrics as the view's screen metrics.
    /// </summary>
    ScreenMetrics Screen(bool ended)
    {
        var m = new ScreenMetrics(); string page = C + Talent + "?live_room_id=" + Room, api = C + "/compass_api/author/live/live_screen/";
        m.Observe(page, api + "live_base_info?room_id=" + Room, "{\"st\":0,\"data\":{\"live_status\":" + (ended ? 4 : 2) + ",\"live_start_ts\":1700000000,\"live_end_ts\":1700003600,\"server_cur_ts\":1700003700}}");
        m.Observe(page, api + "core_data?room_id=" + Room, "{\"st\":0,\"data\":{\"pay_amt\":{\"unit\":\"price\",\"value\":12345}}}");
        return D<Dictionary<WebView2, ScreenMetrics>>("screenMetrics")[view] = m;
    }
    /// <summary>
    /// The sample carries its own values, 1 cent of sales and 9 viewers, so an overlay shows as
    /// 12345 replacing the 1.
    /// </summary>
    Sample Screened(string state, string room = Room)
    {
        var data = Data(Talent, state, room, "", new Sample { { "cumulative_sales_cents", 1L }, { "online_viewers", 9L } });
        Call("PrepareSample", view, data);
        return data;
    }

    [Fact]
    public void FreshScreenMetricsOfTheSameRoomOverlayANonIdleScreenSample() => Run(() =>
    {
        // Only a non-idle sample of the same room gets the overlay, and metrics that are 31
        // seconds old are ignored.
        var m = Screen(false);
        Assert.Equal(12345L, Metric(Screened("live"), "cumulative_sales_cents"));
        Assert.Equal(1L, Metric(Screened("live", Other), "cumulative_sales_cents"));
        Assert.Equal(1L, Metric(Screened("idle"), "cumulative_sales_cents"));
        m.At = DateTime.UtcNow.AddSeconds(-31);
        Assert.Equal(1L, Metric(Screened("live"), "cumulative_sales_cents"));
    });

    [Fact]
    public void AnEndedScreenRoomBecomesAnIdleHistoricalPreview() => Run(() =>
    {
        // An ended room becomes an idle historical preview with the start from live_start_ts, the
        // overlaid sales and no viewer count.
        Screen(true);
        var data = Screened("live");
        Assert.Equal(new object[] { "idle", true, true, Start, 12345L, null }, new[] { data["state"], data["historical"], data["preview_only"], data["started_at"], Metric(data, "cumulative_sales_cents"), Metric(data, "online_viewers") });
    });

    [Fact]
    public void NeedsLoginDropsTheViewsRoomScreenAndOrderSources() => Run(() =>
    {
        // needs_login on a screen page drops the view's official room and screen metrics but keeps
        // order sources. Only a console page at needs_login clears those.
        SetOfficial(0); Screen(false);
        var orders = D<Dictionary<string, Sample>>("orderSources"); orders[Room] = new Sample();
        Call("PrepareSample", view, Data(Talent, "needs_login"));
        Assert.Empty(Official()); Assert.Empty(D<Dictionary<WebView2, ScreenMetrics>>("screenMetrics"));
        Assert.Single(orders);
        Call("PrepareSample", view, Data(Control, "needs_login"));
        Assert.Empty(orders);
    });

    [Fact]
    public void AScreenOfTheFreshLiveConsoleRoomIsPromotedToLive() => Run(() =>
    {
        // A live console sample for Room that is under 31 seconds old lifts an unrecognized screen
        // sample of that room to live with the console's start. Another room, or a 31-second-old
        // console sample, leaves it unrecognized.
        Recent()[Control] = new Sample { { "state", "live" }, { "room_id", Room }, { "started_at", Start }, { "at", DateTime.UtcNow } };
        var data = Screened("unrecognized");
        Assert.Equal(new[] { "live", Start }, new[] { data["state"], data["started_at"] });
        Assert.Equal("unrecognized", Screened("unrecognized", Other)["state"]);
        Recent()[Control]["at"] = DateTime.UtcNow.AddSeconds(-31);
        Assert.Equal("unrecognized", Screened("unrecognized")["state"]);
    });

    /// <summary>
    /// One order-table row. The defaults give a live row with 12 orders started in Start's minute.
    /// </summary>
    static Sample Row(string room, string minute = "2023-11-15 06:13", object live = null, object orders = null)
    {
        return new Sample { { "room_id", room }, { "started_minute", minute }, { "live", live ?? true }, { "orders", orders ?? 12 } };
    }
    /// <summary>
    /// Attaches an order_snapshot taken at the given time, holding the rows, to a live console
    /// sample.
    /// </summary>
    static Sample Snapshot(DateTime at, params Sample[] rows) { var d = Data(Control, "live", Room, Start); d["order_snapshot"] = new Sample { { "at", at.ToString("o") }, { "rows", rows } }; return d; }

    [Fact]
    public void OrderSnapshotsKeepOnlyWellFormedRowsOfAFreshSnapshot() => Run(() =>
    {
        var orders = D<Dictionary<string, Sample>>("orderSources");
        // A snapshot 31 seconds old is ignored entirely.
        Call("ReadOrderSnapshot", Snapshot(DateTime.UtcNow.AddSeconds(-31), Row(Room)));
        Assert.Empty(orders);
        // Only the Room and Other rows survive. The rest have a four-digit room, a minute without
        // a leading zero, live given as text, or a negative or fractional count. A non-live row
        // with zero orders is still kept.
        Call("ReadOrderSnapshot", Snapshot(DateTime.UtcNow, Row(Room), Row("1234"), Row("7300000000003", "2023-11-15 6:13"), Row("7300000000004", live: "true"),
            Row("7300000000005", orders: -1), Row("7300000000006", orders: 1.5), Row(Other, live: false, orders: 0)));
        Assert.Equal(new[] { Room, Other }, orders.Keys.OrderBy(k => k));
        Assert.IsType<DateTime>(orders[Room]["at"]);
        // Fifty-one well-formed rows are more than accepted, and the sources are emptied.
        Call("ReadOrderSnapshot", Snapshot(DateTime.UtcNow, Enumerable.Range(0, 51).Select(i => Row((7300000000100L + i).ToString())).ToArray()));
        Assert.Empty(orders);
    });

    [Fact]
    public void TheMatchingLiveRowQueuesItsOrderCountOncePerSnapshot() => Run(() =>
    {
        string folder = Sandbox.NewFolder();
        // The collector's folder holds a device record protected with DPAPI for the current user;
        // queued samples appear there as .sample files.
        File.WriteAllBytes(Path.Combine(folder, "device.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"token\":\"t\",\"device_id\":\"d\",\"account_name\":\"a\"}"), null, DataProtectionScope.CurrentUser));
        using (var collector = new CollectorSession(folder, "http://127.0.0.1:1"))
        {
            // Swaps this collector into the window's private field for the rest of the test.
            typeof(LiveWindow).GetField("Collector", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(w, collector);
            var at = DateTime.UtcNow;
            // Nothing is queued when Room's row has a different start minute and the other row
            // belongs to another room.
            Call("ReadOrderSnapshot", Snapshot(at, Row(Room, "2023-11-15 06:14"), Row(Other)));
            Assert.Equal(0, collector.Pending);
            // The same snapshot sent twice queues one sample, with a count of 12 under the order
            // source path.
            Call("ReadOrderSnapshot", Snapshot(at, Row(Room)));
            Call("ReadOrderSnapshot", Snapshot(at, Row(Room)));
            var queued = Sandbox.Parse(File.ReadAllText(Directory.GetFiles(folder, "*.sample").Single()));
            Assert.Equal(LiveWindow.OrderSource, queued["source_path"]);
            Assert.Equal(12, Metric(queued, "transaction_count"));
            // A snapshot with a different time queues again, giving two pending.
            Call("ReadOrderSnapshot", Snapshot(at.AddSeconds(-1), Row(Room)));
            Assert.Equal(2, collector.Pending);
        }
    });

    [Fact]
    public void DisplaySampleFillsGapsFromCurrentSourcesNewestFirst() => Run(() =>
    {
        // Makes Room the source room, so its sources may fill gaps.
        Sandbox.Set(w, "sourceRoom", Room);
        // Stores a live sample for Room under the given path, stamped age seconds ago.
        Sample Source(string path, int age, Sample metrics) { var s = Data(path, "live", Room, Start, metrics); s["at"] = DateTime.UtcNow.AddSeconds(-age); return Recent()[path] = s; }
        Source("/a", 5, new Sample { { "online_viewers", 1L }, { "refund_cents", 7L } });
        Source("/b", 1, new Sample { { "online_viewers", 2L }, { "item_count", null } });
        Source("/c", 40, new Sample { { "item_count", 3L } });
        var own = Source(Control, 0, new Sample { { "online_viewers", null }, { "cumulative_sales_cents", 100L } });
        // Gaps are filled newest source first. online_viewers comes from /b at 1 second over /a at
        // 5, and refund_cents comes from /a. item_count is missing because /b holds null and /c at
        // 40 seconds is too old. The console's own sales stay.
        Assert.Equal(new Sample { { "online_viewers", 2L }, { "cumulative_sales_cents", 100L }, { "refund_cents", 7L } }, ((Sample)Call("DisplaySample", own))["metrics"]);
        // DisplaySample does not write into the sample it is given.
        Assert.Null(Metric(own, "online_viewers"));
        // No filling happens for an idle sample, or for a room other than the source room.
        Assert.Null(Metric((Sample)Call("DisplaySample", Data(Control, "idle", Room, Start, Viewers(null))), "online_viewers"));
        Assert.Null(Metric((Sample)Call("DisplaySample", Data(Control, "live", Other, Start, Viewers(null))), "online_viewers"));
    });
}
