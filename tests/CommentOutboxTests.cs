/*
 * Tests for CommentOutbox, which validates comment packets, stores accepted events as .comments
 * files and uploads them. Receive rejects a whole packet over any bad field, returns the ids it
 * saw and skips ids already known or near-duplicates from another source. Flush goes through the
 * test's Post, which records each body and answers with the ids chosen by Ack. Health snapshots
 * control the "ready" flag and the empty heartbeat posts, and Set ages private timestamps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Beldetro.Client;
using Xunit;
using static Beldetro.Tests.Sandbox;

namespace Beldetro.Tests;

using Map = Dictionary<string, object>;

public class CommentOutboxTests
{
    /// <summary>
    /// Room, the Console path and sources A and B are values the outbox accepts; the refusal cases
    /// vary one of them.
    /// </summary>
    const string Room = "7300000000001", Console = "/dashboard/live/control", A = "page-source-aaaaaaaa", B = "page-source-bbbbbbbb";
    readonly string folder = NewFolder();
    readonly CommentOutbox box;
    /// <summary>What Flush posted; Ack picks the ids the server acknowledges (all by default).</summary>
    readonly List<Map> posts = new List<Map>();
    /// <summary>
    /// By default every posted event id is acknowledged; individual tests reassign Ack.
    /// </summary>
    Func<Map, IEnumerable<object>> Ack = p => ((List<object>)p["events"]).Select(e => ((Map)e)["event_id"]);
    public CommentOutboxTests() { box = new CommentOutbox(folder); }

    Task<Map> Post(object body)
    {
        // The body goes through a Json round trip so that asserts see parsed maps. The events are
        // then made a List<object> so they can be indexed, and the reply always reports mode
        // "active".
        var p = Parse(Json.Serialize(body)); posts.Add(p);
        p["events"] = ((IEnumerable)p["events"]).Cast<object>().ToList();
        return Task.FromResult(new Map { { "accepted", Ack(p).ToArray() }, { "mode", "active" } });
    }
    Task Flush() { return box.Flush(Post); }
    static Map Event(string id, string content = "hello", DateTimeOffset? at = null, string type = "comment", string nick = "viewer")
    {
        return new Map { { "event_id", id }, { "captured_at", (at ?? DateTimeOffset.UtcNow).ToString("o") }, { "nickname", nick }, { "content", content }, { "event_type", type } };
    }
    static Map Packet(string source, string path, string room, params object[] events) { return new Map { { "room_id", room }, { "source_path", path }, { "source_id", source }, { "events", events } }; }
    string[] From(string source, params object[] events) { return box.Receive(Packet(source, Console, Room, events)); }
    string[] Receive(params object[] events) { return From(A, events); }
    /// <summary>
    /// Id(4) gives "event-000000000004", a valid id, whereas "short" is not.
    /// </summary>
    static string Id(int n) { return "event-" + n.ToString("D12"); }
    int Files() { return Directory.GetFiles(folder, "*.comments").Length; }

    [Theory]
    [InlineData("/dashboard/live/other", Room, A), InlineData(Console, "1234", A), InlineData(Console, Room, "short-source")]
    public void ReceiveRefusesAnUnconfirmedSource(string path, string room, string source)
    {
        Assert.Throws<InvalidDataException>(() => box.Receive(Packet(source, path, room, Event(Id(1)))));
        Assert.Equal(0, box.Pending);
    }

    /// <summary>
    /// Each row breaks exactly one rule: a short id, a blank nickname, an 81-character nickname,
    /// empty content, 501-character content, the type "gift", an age of just over eight days, a
    /// time six minutes ahead, or a row that is not an object.
    /// </summary>
    public static readonly TheoryData<object> BadRows = new TheoryData<object>
    {
        Event("short"), Event(Id(2), nick: " "), Event(Id(2), nick: new string('n', 81)), Event(Id(2), content: ""), Event(Id(2), content: new string('c', 501)),
        Event(Id(2), type: "gift"), Event(Id(2), at: DateTimeOffset.UtcNow.AddDays(-8).AddMinutes(-1)), Event(Id(2), at: DateTimeOffset.UtcNow.AddMinutes(6)), "not an object",
    };

    [Theory, MemberData(nameof(BadRows))]
    public void OneBadRowRejectsTheWholePacket(object bad)
    {
        // The good first row is discarded along with the bad one, and no file is written.
        Assert.Throws<InvalidDataException>(() => Receive(Event(Id(1)), bad));
        Assert.Equal(0, box.Pending);
        Assert.Equal(0, Files());
    }

    [Fact]
    public void MoreThan50EventsAreRejected()
    {
        object[] Events(int n) { return Enumerable.Range(0, n).Select(i => (object)Event(Id(i), "c" + i)).ToArray(); }
        Assert.Throws<InvalidDataException>(() => Receive(Events(51)));
        Assert.Equal(50, Receive(Events(50)).Length);
    }

    [Fact]
    public void KnownIdsAreReturnedButStoredOnce()
    {
        // Repeated ids are still returned from both calls, but only one event and one file are
        // stored.
        Assert.Equal(new[] { Id(1), Id(1) }, Receive(Event(Id(1)), Event(Id(1))));
        Assert.Equal(new[] { Id(1) }, Receive(Event(Id(1))));
        Assert.Equal(1, box.Pending);
        Assert.Equal(1, Files());
    }

    [Fact]
    public void AMirrorFromAnotherSourceWithin2SecondsIsDropped()
    {
        // Starting 3 s back, B's identical text 1.4 s later is returned but dropped. A's own
        // repeat at 1.4 s is kept, as is B's text at 3.5 s, which gives three pending.
        var t = DateTimeOffset.UtcNow.AddSeconds(-3);
        Receive(Event(Id(1), "same words", t));
        Assert.Equal(new[] { Id(2) }, From(B, Event(Id(2), "same words", t.AddSeconds(1.4))));
        Assert.Equal(1, box.Pending);
        Receive(Event(Id(3), "same words", t.AddSeconds(1.4)));
        From(B, Event(Id(4), "same words", t.AddSeconds(3.5)));
        Assert.Equal(3, box.Pending);
    }

    [Fact]
    public async Task PendingAndSourceIdSurviveARestart()
    {
        Receive(Event(Id(1)), Event(Id(2))); Receive(Event(Id(3)));
        // A second outbox over the same folder reloads the three events and their ids, so Id(3) is
        // not stored again.
        var second = new CommentOutbox(folder);
        Assert.Equal(3, second.Pending);
        second.Receive(Packet(A, Console, Room, Event(Id(3))));
        Assert.Equal(3, second.Pending);
        await second.Flush(Post);
        Assert.Equal(File.ReadAllText(Path.Combine(folder, "source-id.txt")).Trim(), posts[0]["source_id"]);
        Assert.Equal(0, new CommentOutbox(folder).Pending);
    }

    [Fact]
    public async Task UnreadableCacheFilesAreKeptAndReported()
    {
        // The unreadable file keeps its name and bytes and sets Error. It is not counted in
        // Pending, so after the flush Pending is 0 while one file remains.
        File.WriteAllBytes(Path.Combine(folder, "20000101000000000-x.comments"), new byte[] { 1, 2, 3 });
        var reopened = new CommentOutbox(folder);
        Assert.Equal("部分评论缓存无法读取，原文件保留。", reopened.Error);
        reopened.Receive(Packet(A, Console, Room, Event(Id(1))));
        await reopened.Flush(Post);
        Assert.Equal(0, reopened.Pending);
        Assert.Equal("部分评论缓存无法读取，原文件保留。", reopened.Error);
        Assert.Equal(1, Files());
    }

    [Fact]
    public async Task FlushSendsAtMostFourFilesNewestFirst()
    {
        // Five single-event files, 3 ms apart, are created; one flush posts the four newest and
        // leaves the oldest.
        for (int i = 0; i < 5; i++) { Receive(Event(Id(i), "c" + i)); Thread.Sleep(3); }
        await Flush();
        Assert.Equal(new[] { Id(4), Id(3), Id(2), Id(1) }, posts.Select(p => ((Map)((List<object>)p["events"])[0])["event_id"]));
        Assert.Equal(1, box.Pending);
        Assert.Equal(new[] { "active", "" }, new[] { box.Mode, box.Error });
        Assert.NotEqual("", box.LastUpload);
    }

    [Fact]
    public async Task APartialAckKeepsThatFileAndStopsTheFlush()
    {
        // This creates the files [1], [2,3] and [4], newest last. Ack returns 4 and 2, so [4] is
        // deleted and [2,3] is only partly confirmed. The flush stops there with [1] unsent,
        // leaving 3 events in 2 files.
        Receive(Event(Id(1))); Thread.Sleep(3); Receive(Event(Id(2)), Event(Id(3))); Thread.Sleep(3); Receive(Event(Id(4)));
        Ack = p => new[] { Id(4), Id(2) };
        await Flush();
        Assert.Equal(2, posts.Count);
        Assert.Equal(3, box.Pending);
        Assert.Equal(2, Files());
        Assert.Equal("评论未完整确认，保留本机待传。", box.Error);
    }

    [Fact]
    public async Task EventsPastTheUploadWindowAreKeptAndReported()
    {
        // Receive accepts this event, which is 30 seconds short of eight days old, yet Flush must
        // not post it and must report it.
        Receive(Event(Id(1), at: DateTimeOffset.UtcNow.AddDays(-8).AddSeconds(30)));
        await Flush();
        Assert.Empty(posts);
        Assert.Equal(1, box.Pending);
        Assert.Equal("部分评论超过 8 天补传范围，已保留本机，请核对。", box.Error);
    }

    [Fact]
    public async Task ReadyIsSentOnlyForAFreshMatchingReadySnapshot()
    {
        // Adds a fresh event so Flush posts, rewinds lastHeartbeat, and reports whether that post
        // carried ready true.
        async Task<bool> Ready() { Receive(Event(Guid.NewGuid().ToString("N"))); posts.Clear(); await Flush(); Set(box, "lastHeartbeat", DateTime.MinValue); return Equals(posts[0]["ready"], true); }
        Assert.False(await Ready());
        box.Health(Room, Console, true);
        Assert.True(await Ready());
        box.Health("7300000000002", Console, true);
        Assert.False(await Ready());
        box.Health(Room, "/screen/anchor/talent", true);
        Assert.False(await Ready());
        // A later not-ready snapshot from a bad room still leaves ready true for the matching
        // snapshot.
        box.Health(Room, Console, true); box.Health("bad", Console, false);
        Assert.True(await Ready());
        box.Pause();
        Assert.False(await Ready());
        // A matching snapshot whose healthAt is five seconds old counts as stale.
        box.Health(Room, Console, true); Set(box, "healthAt", DateTime.UtcNow.AddSeconds(-5));
        Assert.False(await Ready());
    }

    [Fact]
    public async Task HeartbeatGoesOutAtMostEvery2SecondsWhileTheSnapshotIsFresh()
    {
        // With nothing queued and no health snapshot, Flush posts nothing.
        await Flush();
        Assert.Empty(posts);
        box.Health(Room, Console, true);
        // Two back-to-back flushes send a single heartbeat, with no events and ready true.
        await Flush(); await Flush();
        Assert.Empty((List<object>)posts.Single()["events"]);
        Assert.Equal(true, posts[0]["ready"]);
        Set(box, "lastHeartbeat", DateTime.UtcNow.AddSeconds(-3));
        await Flush();
        Assert.Equal(2, posts.Count);
        // Even with the heartbeat due, a five-second-old snapshot stops it.
        Set(box, "lastHeartbeat", DateTime.UtcNow.AddSeconds(-3)); Set(box, "healthAt", DateTime.UtcNow.AddSeconds(-5));
        await Flush();
        Assert.Equal(2, posts.Count);
    }
}
