/*
 * Tests for the collector client's device session, its refund upload queue and its scheduling
 * rules. Each CollectorSessionTests instance gets its own folder and a local Peer server whose
 * Reply callback decides each response; the tests assert on the requests it records. Pair sets up
 * a bound session, and SampleFile plants queued samples with backdated times. Set moves private
 * timers into the past so a rate-limited report is due again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Beldetro.Client;
using Xunit;
using static Beldetro.Tests.Sandbox;

namespace Beldetro.Tests;

using Map = Dictionary<string, object>;

/// <summary>
/// xUnit builds a new instance for every test, so each test gets its own folder and Peer, and
/// Dispose shuts that Peer down afterwards.
/// </summary>
public class CollectorSessionTests : IDisposable
{
    readonly string folder = NewFolder();
    readonly Peer peer = new Peer();
    public void Dispose() { peer.Dispose(); }
    /// <summary>
    /// This is the canned pairing reply. Later asserts expect its token back as "Bearer tok-1" and
    /// its account_name exposed as Account.
    /// </summary>
    const string Paired = "{\"token\":\"tok-1\",\"device_id\":\"d-1\",\"account_name\":\"一号直播间\"}";
    /// <summary>
    /// Reads the event_id of each element of the request's "samples" array, in the order they were
    /// sent.
    /// </summary>
    static List<string> Ids(Peer.Request r) { return ((IEnumerable)r.Body["samples"]).Cast<Map>().Select(s => (string)s["event_id"]).ToList(); }
    /// <summary>
    /// Builds a 200 reply whose "accepted" list is exactly the given ids. Passing a subset produces
    /// a partial acknowledgement.
    /// </summary>
    static Tuple<int, string> Ack(IEnumerable<string> ids) { return Tuple.Create(200, Json.Serialize(new { accepted = ids })); }
    CollectorSession Session() { return new CollectorSession(folder, peer.Origin); }
    /// <summary>
    /// The order matters. Reply must return Paired before Pair runs, then switch to echoing every
    /// uploaded id so later flushes are fully acknowledged. The padded code and name check that the
    /// session trims them.
    /// </summary>
    async Task<CollectorSession> Pair()
    {
        peer.Reply = r => Tuple.Create(200, Paired);
        var s = Session(); await s.Pair(" 123456 ", " 前台电脑 ");
        peer.Reply = r => Ack(Ids(r));
        return s;
    }
    static Map Sample() { return new Map { { "path", "/dashboard/live/control" }, { "state", "live" }, { "metrics", new Map() }, { "room_id", "7300000000001" } }; }
    /// <summary>
    /// Writes a queued sample straight into the folder, bypassing Enqueue, so its capture time can
    /// lie in the past. The file name begins with the capture time as yyyyMMddHHmmssfff.
    /// </summary>
    void SampleFile(DateTime at)
    {
        string id = Guid.NewGuid().ToString("N");
        File.WriteAllText(Path.Combine(folder, at.ToString("yyyyMMddHHmmssfff") + "-" + id + ".sample"), Json.Serialize(new { event_id = id, captured_at = at.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), state = "live", metrics = new { }, room_id = "7300000000001", source_path = "/dashboard/live/control", started_at = "" }));
    }

    [Fact]
    public async Task PairSendsTrimmedCodeStoresTheDeviceAndRefusesASecondPairing()
    {
        using (var s = await Pair())
        {
            var pair = peer.Requests.Single();
            // A null Authorization shows that the pairing request carries no bearer token.
            Assert.Equal(new object[] { "/api/room-collector/pair", null, "123456", "前台电脑" }, new object[] { pair.Path, pair.Authorization, pair.Body["code"], pair.Body["name"] });
            Assert.True(s.Bound);
            Assert.Equal("一号直播间", s.Account);
            // A session that is already bound refuses a second Pair and reports this message.
            Assert.Equal("已有连接或待传记录，请保留原绑定并联系管理员核对。", (await Fails(s.Pair("1", "x"))).Message);
        }
        // A fresh session over the same folder reads back what pairing stored, so it starts bound.
        using (var again = Session()) Assert.True(again.Bound);
    }

    [Fact]
    public async Task PairRefusesWhileQueuedSamplesCommentsOrAnUnreadableDeviceFileExist()
    {
        // A single leftover .sample file is enough to block pairing, even when its contents are
        // just "{}".
        File.WriteAllText(Path.Combine(folder, "x.sample"), "{}");
        using (var s = Session()) Assert.IsType<InvalidOperationException>(await Fails(s.Pair("1", "x")));
        File.Delete(Path.Combine(folder, "x.sample"));
        using (var s = Session())
        {
            // Single quotes are swapped for double quotes to form the JSON packet. After it is
            // accepted, the queued comment also blocks pairing.
            s.Comments.Receive(Parse(("{'room_id':'7300000000001','source_path':'/dashboard/live/control','source_id':'page-source-aaaaaaaa','events':[{'event_id':'event-000000000001','captured_at':'" + DateTimeOffset.UtcNow.ToString("o") + "','nickname':'n','content':'c','event_type':'comment'}]}").Replace('\'', '"')));
            Assert.IsType<InvalidOperationException>(await Fails(s.Pair("1", "x")));
        }
        string other = NewFolder();
        // These three bytes are not readable device data. The session must report the error, stay
        // unbound and still refuse to pair.
        File.WriteAllBytes(Path.Combine(other, "device.bin"), new byte[] { 1, 2, 3 });
        using (var s = new CollectorSession(other, peer.Origin))
        {
            Assert.False(s.Bound);
            Assert.Equal("本机连接资料读取失败，请联系管理员；待传数据仍保留。", s.Error);
            Assert.IsType<InvalidOperationException>(await Fails(s.Pair("1", "x")));
        }
        // None of the refused pairings may reach the server.
        Assert.Empty(peer.Requests);
    }

    [Theory]
    [InlineData(400, "{\"error\":\"配对码已过期\"}", "配对码已过期"), InlineData(403, "{\"detail\":\"x\"}", "服务器暂未接收")]
    [InlineData(502, "<html>bad gateway</html>", "服务器连接暂未恢复，请稍后重试（HTTP 502）；不需要重新获取配对码。"), InlineData(200, "{\"token\":\"t\",\"device_id\":\"d\"}", "配对响应不完整")]
    public async Task PairReportsTheServersErrorAndStaysUnpaired(int status, string body, string message)
    {
        // The four cases cover the JSON "error" text shown as given, a 403 with only "detail"
        // mapped to a fixed message, a non-JSON 502 giving a retry message with the status code,
        // and a 200 without account_name treated as incomplete.
        peer.Reply = r => Tuple.Create(status, body);
        using (var s = Session()) { Assert.Equal(message, (await Fails(s.Pair("123456", "pc"))).Message); Assert.False(s.Bound); }
        // A failed pairing must leave no device.bin behind.
        Assert.False(File.Exists(Path.Combine(folder, "device.bin")));
    }

    [Fact]
    public async Task PairExplainsAnUnreachableServer()
    {
        // Disposing the Peer first makes its origin unreachable for this test.
        peer.Dispose();
        using (var s = Session()) Assert.Equal("暂时连不上服务器，请检查网络后用原配对码重试。", (await Fails(s.Pair("123456", "pc"))).Message);
    }

    [Fact]
    public async Task AnUnpairedSessionQueuesAndSendsNothing()
    {
        using (var s = Session())
        {
            s.Enqueue(Sample());
            // While unpaired, Enqueue leaves Pending at 0 and the later calls send nothing.
            Assert.Equal(0, s.Pending);
            await s.Flush();
            await s.ReportHealth(true, "ok", "/dashboard/live/control", new string[0]);
            Assert.Equal("请先连接采集", (await Fails(s.FinancialJobs())).Message);
        }
        Assert.Empty(peer.Requests);
    }

    [Fact]
    public async Task FlushSendsTheNewest50WithTheTokenAndDeletesThemOnFullAck()
    {
        using (var s = await Pair())
        {
            // This drops the pairing request so that Single sees only the upload.
            peer.Requests.Clear();
            // With one sample an hour old and 50 new ones, the first flush must send exactly 50
            // with the token. One sample stays pending until the second flush sends it.
            SampleFile(DateTime.UtcNow.AddHours(-1));
            for (int i = 0; i < 50; i++) s.Enqueue(Sample());
            await s.Flush();
            var r = peer.Requests.Single();
            Assert.Equal(new object[] { "/api/room-collector/samples", "Bearer tok-1", 50 }, new object[] { r.Path, r.Authorization, Ids(r).Count });
            Assert.Equal(1, s.Pending);
            Assert.Equal("", s.Error);
            Assert.NotEqual("", s.LastUpload);
            await s.Flush();
            Assert.Equal(0, s.Pending);
        }
    }

    [Fact]
    public async Task APartialAckKeepsTheWholeBatch()
    {
        using (var s = await Pair())
        {
            s.Enqueue(Sample()); s.Enqueue(Sample());
            // Only the first of the two ids is acknowledged, and the test expects both samples to
            // remain queued.
            peer.Reply = r => Ack(Ids(r).Take(1));
            await s.Flush();
            Assert.Equal(2, s.Pending);
            Assert.Equal("服务器未完整确认，待传数据保留。", s.Error);
        }
    }

    [Fact]
    public async Task SamplesOlderThan8DaysAreKeptUnsentAndReported()
    {
        using (var s = await Pair())
        {
            peer.Requests.Clear();
            // This sample is eight days and two minutes old. Only the fresh one is uploaded, while
            // the old one stays pending and raises the error.
            SampleFile(DateTime.UtcNow.AddDays(-8).AddMinutes(-2));
            s.Enqueue(Sample());
            await s.Flush();
            Assert.Single(Ids(peer.Requests.Single()));
            Assert.Equal(1, s.Pending);
            Assert.Equal("部分历史记录超过 8 天，已保留本机，请联系管理员核对。", s.Error);
        }
    }

    [Fact]
    public async Task HealthIsReportedAtMostEvery15Seconds()
    {
        using (var s = await Pair())
        {
            peer.Requests.Clear(); peer.Reply = r => Tuple.Create(200, "{}");
            // A 300-character health string must arrive cut to 240. The page kinds must arrive as
            // console then screen, with the duplicate and "other" absent. The second call inside
            // the interval sends nothing.
            await s.ReportHealth(true, new string('h', 300), "/dashboard/live/control", new[] { "console", "screen", "console", "other" });
            await s.ReportHealth(true, "ok", "/dashboard/live/control", new string[0]);
            var beat = peer.Requests.Single();
            Assert.Equal("/api/room-collector/heartbeat", beat.Path);
            Assert.Equal(new[] { "console", "screen" }, ((IEnumerable)beat.Body["pages"]).Cast<Map>().Select(p => p["kind"]));
            var desktop = (Map)beat.Body["desktop"];
            Assert.Equal(240, ((string)desktop["health"]).Length);
            Assert.Equal(true, ((Map)desktop["comments"])["ready"]);
            // Moving nextHealthReport into the past makes the next report due at once.
            Set(s, "nextHealthReport", DateTime.UtcNow.AddSeconds(-1));
            await s.ReportHealth(true, "ok", "/somewhere/else", new string[0]);
            var comments = (Map)((Map)peer.Requests[1].Body["desktop"])["comments"];
            // A report from a different page path marks comments not ready, with an empty
            // source_path.
            Assert.Equal(new object[] { false, "" }, new[] { comments["ready"], comments["source_path"] });
        }
    }
}

/// <summary>
/// Each test gets its own folder, and posts records every body handed to the upload callback.
/// </summary>
public class FinancialRefreshQueueTests
{
    readonly string folder = NewFolder();
    readonly List<Map> posts = new List<Map>();
    /// <summary>
    /// Returns the upload callback for Flush. The accepted function picks what the server echoes
    /// back for each posted body.
    /// </summary>
    Func<object, Task<Map>> Post(Func<Map, object> accepted)
    {
        return body => { var p = (Map)body; posts.Add(p); return Task.FromResult(new Map { { "accepted", accepted(p) } }); };
    }
    static object Echo(Map p) { return p["event_id"]; }
    /// <summary>
    /// Sleeping 2 ms between adds gives each entry a later time, so the oldest-first order is well
    /// defined.
    /// </summary>
    static void Add(FinancialRefreshQueue q, string room) { q.Enqueue(room, "2024-05-01 20:00:00", "2024-05-01 23:00:00", new Map { { "refund_cents", 1L } }, ""); System.Threading.Thread.Sleep(2); }

    [Fact]
    public async Task FlushSendsOldestFirstAndStopsAtTheFirstUnechoedId()
    {
        var q = new FinancialRefreshQueue(folder);
        Add(q, "7300000000001"); Add(q, "7300000000002"); Add(q, "7300000000003");
        // Room 2 is answered with "other" instead of its own id. The flush must stop there, so
        // room 3 is never posted and two entries stay pending.
        await q.Flush(Post(p => Equals(p["room_id"], "7300000000002") ? "other" : p["event_id"]));
        Assert.Equal(new[] { "7300000000001", "7300000000002" }, posts.Select(p => p["room_id"]));
        Assert.Equal(2, q.Pending);
        Assert.Equal("退款补采上传未成功，恢复网络后自动重试", q.Error);
        await q.Flush(Post(Echo));
        Assert.Equal(0, q.Pending);
        Assert.Equal("", q.Error);
        Assert.NotEqual("", q.LastUpload);
    }

    [Fact]
    public async Task StaleFilesAreKeptUnsentAndReported()
    {
        var q = new FinancialRefreshQueue(folder);
        Add(q, "7300000000001");
        string file = Directory.GetFiles(folder, "*.finance").Single();
        // Rewrites today's UTC date inside the stored file to nine days ago, which makes that
        // entry stale. This only works if the file text contains today's date.
        File.WriteAllText(file, File.ReadAllText(file).Replace(DateTime.UtcNow.ToString("yyyy-MM-dd"), DateTime.UtcNow.AddDays(-9).ToString("yyyy-MM-dd")));
        Add(q, "7300000000002");
        await q.Flush(Post(Echo));
        Assert.Equal(new[] { "7300000000002" }, posts.Select(p => p["room_id"]));
        Assert.Equal(1, q.Pending);
        Assert.Equal("超过8天的退款补传已保留本机，请核对", q.Error);
    }

    [Fact]
    public async Task FlushSendsAtMost50PerCall()
    {
        var q = new FinancialRefreshQueue(folder);
        // With 51 entries, one flush posts 50 and leaves 1.
        for (int i = 0; i < 51; i++) q.Enqueue("7300000000001", "", "", new Map(), "");
        await q.Flush(Post(Echo));
        Assert.Equal(50, posts.Count);
        Assert.Equal(1, q.Pending);
    }

    [Fact]
    public void NextCycleSurvivesARestartButIsPulledBackToNow()
    {
        // Without a saved time, NextCycle is DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, new FinancialRefreshQueue(folder).NextCycle);
        var when = DateTime.UtcNow.AddMinutes(30);
        new FinancialRefreshQueue(folder).Schedule(when);
        Assert.Equal(when, new FinancialRefreshQueue(folder).NextCycle);
        // A time 30 minutes ahead is restored exactly, but one three hours ahead reloads as
        // roughly now, within the last five seconds.
        new FinancialRefreshQueue(folder).Schedule(DateTime.UtcNow.AddHours(3));
        Assert.InRange(new FinancialRefreshQueue(folder).NextCycle, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow);
        // An unparsable next.txt falls back to DateTime.MinValue.
        File.WriteAllText(Path.Combine(folder, "next.txt"), "garbage");
        Assert.Equal(DateTime.MinValue, new FinancialRefreshQueue(folder).NextCycle);
    }
}

public class CollectorScheduleTests
{
    /// <summary>
    /// A fixed clock keeps the boundary cases exact.
    /// </summary>
    static readonly DateTime Now = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// At exactly 600 seconds the refresh is due, while at 599 it is not. Being disabled or loading
    /// blocks it either way.
    /// </summary>
    [Theory]
    [InlineData(600, true, false, true), InlineData(599, true, false, false), InlineData(900, false, false, false), InlineData(900, true, true, false)]
    public void RefreshIsDueAfter10MinutesWhenEnabledAndNotLoading(int since, bool enabled, bool loading, bool due) { Assert.Equal(due, CollectorSchedule.RefreshDue(Now, Now.AddSeconds(-since), enabled, loading)); }

    /// <summary>
    /// "past" counts seconds since the scheduled time. Zero is due and -1, one second ahead, is
    /// not. Being disabled or busy blocks it.
    /// </summary>
    [Theory]
    [InlineData(0, true, false, true), InlineData(-1, true, false, false), InlineData(60, false, false, false), InlineData(60, true, true, false)]
    public void RefundIsDueFromTheScheduledTimeWhenEnabledAndIdle(int past, bool enabled, bool busy, bool due) { Assert.Equal(due, CollectorSchedule.RefundDue(Now, Now.AddSeconds(-past), enabled, busy)); }
}
