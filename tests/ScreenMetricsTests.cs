/*
 * Tests for ScreenMetrics, which takes a page URL, a response URL and a JSON body through Observe
 * and keeps the room identity, start and end times, a metrics dictionary and a financial snapshot
 * of an ended live. Response bodies are built from small string helpers. Ended drives an instance
 * through a base-info response with status 4 and then a core-data response, so tests start from a
 * finished live with refund and ad cost recorded. Staleness is tested by moving timestamps 31
 * seconds back.
 */
using System;
using System.Collections.Generic;
using Beldetro.Client;
using Xunit;

namespace Beldetro.Tests;

/// <summary>JSON bodies are written with ' for " to keep them short.</summary>
public class ScreenMetricsTests
{
    const string Room = "7300000000001", Host = "https://compass.jinritemai.com", Api = Host + "/compass_api/author/live/";
    const string Page = Host + "/screen/live/talent?live_room_id=" + Room, Core = Api + "live_screen/core_data?room_id=" + Room, Base = Api + "live_screen/live_base_info?room_id=" + Room;
    const string AnchorPage = Host + "/screen/anchor/talent?live_room_id=" + Room, AnchorCore = Api + "basic_live_screen/anchor/core_data?room_id=" + Room;
    /// <summary>
    /// Refund and cost are both needed for an ended snapshot; with cost alone, EndedFinancial stays
    /// null.
    /// </summary>
    static readonly string Refund = Index("real_refund_amt", "退款金额", "price", "200"), Cost = Index("stat_cost", "千川消耗", "price", "500");

    /// <summary>
    /// The value is spliced in raw, so cases can pass quoted, fractional or negative values to test
    /// the shape checks.
    /// </summary>
    static string Index(string name, string display, string unit, string value) { return "{'index_name':'" + name + "','index_display':'" + display + "','value':{'unit':'" + unit + "','value':" + value + "}}"; }
    /// <summary>
    /// Every core body carries a pay_amt of 12345 in unit price, reported as
    /// cumulative_sales_cents, so even a body with no indexes yields that one metric.
    /// </summary>
    static string CoreBody(params string[] indexes) { return "{'st':0,'code':0,'data':{'pay_amt':{'unit':'price','value':12345},'core_data':[" + string.Join(",", indexes) + "]}}"; }
    /// <summary>
    /// By default the end is 3600 s after the fixed start 1700000000 and the server clock is 100 s
    /// after the end, the ordering the tests treat as ended when status is 4.
    /// </summary>
    static string BaseBody(int status, long end = 1700003600, long server = 1700003700) { return "{'st':0,'data':{'live_status':" + status + ",'live_start_ts':1700000000,'live_end_ts':" + end + ",'server_cur_ts':" + server + "}}"; }
    static bool Observe(ScreenMetrics m, string page, string response, string body) { return m.Observe(page, response, body.Replace('\'', '"')); }
    static ScreenMetrics Ended()
    {
        var m = new ScreenMetrics();
        Assert.True(Observe(m, Page, Base, BaseBody(4)));
        Assert.True(Observe(m, Page, Core, CoreBody(Refund, Cost)));
        return m;
    }
    /// <summary>
    /// financialAt is not public, so reflection moves it 31 seconds back, far enough that the tests
    /// expect the snapshot to be ignored.
    /// </summary>
    static void AgeSnapshot(ScreenMetrics m) { Sandbox.Set(m, "financialAt", DateTime.UtcNow.AddSeconds(-31)); }

    /// <summary>
    /// A trailing slash on the page path is accepted; an extra room_id parameter, plain http, a
    /// user part before the host, another host, another path or a mismatched page type are refused.
    /// </summary>
    [Theory]
    [InlineData(Page, Core, true), InlineData(Page, Base, true), InlineData(AnchorPage, AnchorCore, true)]
    [InlineData(Host + "/screen/live/talent/?live_room_id=" + Room, Core, true)]
    [InlineData(AnchorPage, Core, false), InlineData(Page, AnchorCore, false)]
    [InlineData(Page, Api + "live_screen/core_data?room_id=7300000000002", false)]
    [InlineData(Page + "&room_id=" + Room, Core, false)]
    [InlineData("http://compass.jinritemai.com/screen/live/talent?live_room_id=" + Room, Core, false)]
    [InlineData("https://a@compass.jinritemai.com/screen/live/talent?live_room_id=" + Room, Core, false)]
    [InlineData(Page, "https://buyin.jinritemai.com/compass_api/author/live/live_screen/core_data?room_id=" + Room, false)]
    [InlineData(Host + "/screen/other?live_room_id=" + Room, Core, false)]
    public void SupportsTiesTheResponseToThePageTypeAndRoom(string page, string response, bool ok) { Assert.Equal(ok, ScreenMetrics.Supports(page, response)); }

    [Fact]
    public void BaseInfoSetsStartAndEndInUtcPlus8()
    {
        var m = Ended();
        // The start of 1700000000 plus eight hours gives the expected Started text, and the end,
        // 3600 s later, is one hour after that.
        Assert.Equal(new[] { Room, "2023-11-15 06:13:20", "2023-11-15 07:13:20" }, new[] { m.Room, m.Started, m.EndedAt });
        Assert.True(m.Ended);
    }

    [Theory]
    [InlineData(2, 1700003600, 1700003700), InlineData(4, 1700003800, 1700003700), InlineData(4, 1699999999, 1700003700)]
    public void BaseInfoIsNotEndedWithoutStatus4AndAnOrderedEnd(int status, long end, long server)
    {
        var m = Ended();
        Assert.True(Observe(m, Page, Base, BaseBody(status, end, server)));
        Assert.False(m.Ended);
        // A non-ended base-info clears EndedAt to "" but keeps Started.
        Assert.Equal(new[] { "", "2023-11-15 06:13:20" }, new[] { m.EndedAt, m.Started });
    }

    [Theory]
    [InlineData("'1700000000'"), InlineData("1700000000.5"), InlineData("1400000000")]
    public void BaseInfoRejectsABadStart(string start)
    {
        var m = new ScreenMetrics();
        Assert.False(Observe(m, Page, Base, "{'st':0,'data':{'live_status':2,'live_start_ts':" + start + "}}"));
        Assert.Equal("", m.Started);
    }

    [Theory]
    [InlineData("{'data':{}}", false), InlineData("{'st':1,'data':{}}", false), InlineData("{'st':0,'code':5,'data':{}}", false)]
    [InlineData("{'st':0,'code':'0','data':{}}", false), InlineData("{'st':0,'BaseResp':{'StatusCode':1},'data':{}}", false)]
    [InlineData("{'st':0,'code':0}", false), InlineData("not json", false), InlineData("{'st':0,'BaseResp':{'StatusCode':0},'data':{}}", true)]
    public void ObserveChecksTheResponseEnvelope(string body, bool ok) { Assert.Equal(ok, Observe(new ScreenMetrics(), Page, Core, body)); }

    [Fact]
    public void CoreDataReadsEachKnownIndexWithItsUnitAndScale()
    {
        var m = new ScreenMetrics();
        // The ratio 0.03456 becomes 346 basis points (345.6 rounded), while price, number and time
        // values pass through unchanged as longs.
        Assert.True(Observe(m, Page, Core, CoreBody(Refund, Cost, Index("pay_combo_cnt", "成交件数", "number", "7"), Index("follow_anchor_ucnt", "新增粉丝数", "number", "3"),
            Index("watch_pay_ucnt_ratio", "观看-成交率(人数)", "ratio", "0.03456"), Index("avg_watch_duration", "人均观看时长", "time", "95"), Index("online_user_cnt", "当前在线人数", "number", "88"))));
        Assert.Equal(new Dictionary<string, object> { { "cumulative_sales_cents", 12345L }, { "refund_cents", 200L }, { "ad_cost_cents", 500L }, { "item_count", 7L }, { "new_followers", 3L },
            { "conversion_rate_basis_points", 346L }, { "avg_watch_seconds", 95L }, { "online_viewers", 88L } }, m.Metrics);
    }

    [Theory]
    [InlineData("stat_cost", "千川消耗", "price", "12.5"), InlineData("stat_cost", "千川消耗", "number", "500"), InlineData("stat_cost", "千川消耗", "price", "'500'")]
    [InlineData("stat_cost", "千川消耗", "price", "-5"), InlineData("stat_cost", "千川", "price", "500"), InlineData("watch_pay_ucnt_ratio", "观看-成交率(人数)", "ratio", "1.2")]
    public void CoreDataLeavesOutAValueWithWrongUnitLabelOrShape(string name, string display, string unit, string value)
    {
        var m = new ScreenMetrics();
        Assert.True(Observe(m, Page, Core, CoreBody(Index(name, display, unit, value))));
        Assert.Equal(new[] { "cumulative_sales_cents" }, m.Metrics.Keys);
    }

    [Fact]
    public void ARepeatedIndexIsReportedAsNull()
    {
        var m = new ScreenMetrics();
        // Two entries with the same index_name leave the key present with a null value instead of
        // either 88 or 90.
        Observe(m, Page, Core, CoreBody(Index("online_user_cnt", "实时在线人数", "number", "88"), Index("online_user_cnt", "当前在线人数", "number", "90")));
        Assert.True(m.Metrics.ContainsKey("online_viewers"));
        Assert.Null(m.Metrics["online_viewers"]);
    }

    [Fact]
    public void AnchorPagesReadOnlyViewersAndFollowersInPersons()
    {
        var m = new ScreenMetrics();
        // Anchor data keys metrics directly under data, in unit 人; pay_amt is not reported, and
        // incr_fans_cnt maps to new_followers.
        Assert.True(Observe(m, AnchorPage, AnchorCore, "{'st':0,'data':{'pay_amt':{'unit':'price','value':1},'online_user_cnt':{'unit':'人','value':321},'incr_fans_cnt':{'unit':'人','value':9}}}"));
        Assert.Equal(new Dictionary<string, object> { { "online_viewers", 321L }, { "new_followers", 9L } }, m.Metrics);
    }

    [Fact]
    public void ANewRoomDiscardsFiguresIdentityAndSnapshot()
    {
        var m = Ended();
        // Even an empty core body for another room resets Started and EndedAt and drops the
        // earlier snapshot.
        Assert.True(Observe(m, Page.Replace(Room, "7300000000002"), Core.Replace(Room, "7300000000002"), CoreBody()));
        Assert.Equal(new[] { "7300000000002", "", "" }, new[] { m.Room, m.Started, m.EndedAt });
        Assert.False(m.Ended);
        Assert.False(m.CurrentMetrics().ContainsKey("refund_cents"));
    }

    [Fact]
    public void EndedFinancialHandsOutACopyOfTheSnapshotForTheSameRoomAndStart()
    {
        var m = Ended();
        // Clearing the returned dictionary does not shrink the next result, and a different room
        // or a start one second off yields null.
        var f = m.EndedFinancial(Room, "2023-11-15 06:13:20");
        Assert.Equal(new Dictionary<string, object> { { "refund_cents", 200L }, { "ad_cost_cents", 500L }, { "cumulative_sales_cents", 12345L } }, f);
        f.Clear();
        Assert.Equal(3, m.EndedFinancial(Room, "2023-11-15 06:13:20").Count);
        Assert.Null(m.EndedFinancial("7300000000002", "2023-11-15 06:13:20"));
        Assert.Null(m.EndedFinancial(Room, "2023-11-15 06:13:21"));
    }

    [Fact]
    public void EndedFinancialIsNullWhenNotEndedStaleOrIncomplete()
    {
        var live = new ScreenMetrics();
        Observe(live, Page, Base, BaseBody(2)); Observe(live, Page, Core, CoreBody(Refund, Cost));
        Assert.Null(live.EndedFinancial(Room, live.Started));
        // IdentityAt is public and is set 31 seconds back to make the identity stale.
        var oldIdentity = Ended(); oldIdentity.IdentityAt = DateTime.UtcNow.AddSeconds(-31);
        Assert.Null(oldIdentity.EndedFinancial(Room, oldIdentity.Started));
        var oldSnapshot = Ended(); AgeSnapshot(oldSnapshot);
        Assert.Null(oldSnapshot.EndedFinancial(Room, oldSnapshot.Started));
        var partial = new ScreenMetrics();
        Observe(partial, Page, Base, BaseBody(4)); Observe(partial, Page, Core, CoreBody(Cost));
        Assert.Null(partial.EndedFinancial(Room, partial.Started));
    }

    [Fact]
    public void CurrentMetricsOverlaysTheSnapshotOnlyWhileItIsFresh()
    {
        var m = Ended();
        // The newer body has refund only, so Metrics loses ad_cost_cents while CurrentMetrics
        // still supplies 500 from the snapshot until it ages.
        Observe(m, Page, Core, CoreBody(Refund));
        Assert.False(m.Metrics.ContainsKey("ad_cost_cents"));
        Assert.Equal(500L, m.CurrentMetrics()["ad_cost_cents"]);
        AgeSnapshot(m);
        Assert.False(m.CurrentMetrics().ContainsKey("ad_cost_cents"));
    }
}
