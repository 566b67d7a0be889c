/*
 * Tests for small rules of the desktop client and for BoundedScripts. DesktopAccess is checked
 * against parsed user dictionaries, WindowPresentation against work-area rectangles, and
 * DesktopUpdater.IdleEnough against idle time and state flags. BoundedScripts allows one pending
 * script read per page object. Its tests count factory calls to prove that refused reads never
 * start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Beldetro.Client;
using Xunit;

namespace Beldetro.Tests;

public class DesktopAccessTests
{
    /// <summary>The users are JSON written with ' for ".</summary>
    static Dictionary<string, object> User(string json) { return Sandbox.Parse(json.Replace('\'', '"')); }

    /// <summary>
    /// Rows show a precedence: id 0 or active false refuse first, then departments decide.
    /// effective_modules overrides roles and module_permissions, so read refuses even a boss with
    /// scope all. Role, member_type and manager_scope apply last, with is_owner overriding a
    /// production scope.
    /// </summary>
    [Theory]
    [InlineData("{'id':0,'role':'member','member_type':'live'}", false)]
    [InlineData("{'id':7,'active':false,'role':'member','member_type':'live'}", false)]
    [InlineData("{'id':7,'role':'member','member_type':'live'}", true)]
    [InlineData("{'id':7,'account_departments':['production'],'role':'member','member_type':'live'}", false)]
    [InlineData("{'id':7,'account_departments':['production','ecommerce'],'role':'member','member_type':'live'}", true)]
    [InlineData("{'id':7,'effective_modules':{'live':'write'}}", true), InlineData("{'id':7,'effective_modules':{'live':'manage'}}", true)]
    [InlineData("{'id':7,'effective_modules':{'live':'read'},'role':'boss','manager_scope':'all'}", false)]
    [InlineData("{'id':7,'effective_modules':{'live':'read'},'module_permissions':{'live':'write'}}", false)]
    [InlineData("{'id':7,'module_permissions':{'live':'write'}}", true)]
    [InlineData("{'id':7,'role':'member','member_type':'production'}", false), InlineData("{'id':7,'role':'boss','manager_scope':''}", true)]
    [InlineData("{'id':7,'role':'boss','manager_scope':'live'}", true)]
    [InlineData("{'id':7,'role':'boss','manager_scope':'production'}", false)]
    [InlineData("{'id':7,'role':'boss','manager_scope':'production','is_owner':true}", true)]
    public void LiveFollowsActiveDepartmentsModulesThenRoles(string user, bool expected)
    {
        Assert.Equal(expected, DesktopAccess.Live(User(user)));
    }

    [Fact]
    public void LiveRefusesNoUser() { Assert.False(DesktopAccess.Live(null)); }

    [Theory]
    [InlineData("{'account_departments':['production'],'must_change_production_password':true}", "/production-accounts.html")]
    [InlineData("{'account_departments':['production'],'must_change_production_password':'1'}", "/production-accounts.html")]
    [InlineData("{'account_departments':['production'],'must_change_production_password':false}", "/production.html")]
    [InlineData("{'account_departments':['ecommerce']}", "/modern.html"), InlineData("{'account_departments':['finance']}", null)]
    [InlineData("{'account_departments':['ecommerce','production']}", null), InlineData("{'account_departments':[]}", null), InlineData("{}", null)]
    public void LandingAppliesOnlyToASingleDepartment(string user, string expected)
    {
        Assert.Equal(expected, DesktopAccess.Landing(User(user)));
    }
}

public class WindowPresentationTests
{
    [Theory]
    [InlineData(0, 0, 1920, 1080, 96, 54, 1728, 972), InlineData(100, 50, 1280, 800, 150, 70, 1180, 760), InlineData(0, 0, 1000, 600, 0, 0, 1000, 600)]
    public void InitialBoundsTakes90PercentWithFloorsAndCenters(int x, int y, int w, int h, int ex, int ey, int ew, int eh)
    {
        Assert.Equal(new Rectangle(ex, ey, ew, eh), WindowPresentation.InitialBounds(new Rectangle(x, y, w, h)));
    }

    [Theory]
    [InlineData(1920, 1080, 1000, 640), InlineData(800, 600, 800, 600)]
    public void MinimumBoundsNeverExceedTheWorkArea(int w, int h, int ew, int eh)
    {
        Assert.Equal(new Size(ew, eh), WindowPresentation.MinimumBounds(new Rectangle(0, 0, w, h)));
    }

    [Theory]
    [InlineData(FormWindowState.Normal, FormWindowState.Maximized, FormWindowState.Normal)]
    [InlineData(FormWindowState.Minimized, FormWindowState.Normal, FormWindowState.Normal)]
    [InlineData(FormWindowState.Minimized, FormWindowState.Maximized, FormWindowState.Maximized)]
    [InlineData(FormWindowState.Minimized, FormWindowState.Minimized, FormWindowState.Maximized)]
    public void RestoredStateReturnsTheRememberedNormalElseMaximized(FormWindowState current, FormWindowState remembered, FormWindowState expected)
    {
        Assert.Equal(expected, WindowPresentation.RestoredState(current, remembered));
    }
}

public class DesktopUpdaterIdleTests
{
    [Theory]
    [InlineData(300000u, true, false, true, true), InlineData(299999u, true, false, true, false), InlineData(900000u, false, false, true, false)]
    [InlineData(900000u, true, true, true, false), InlineData(900000u, true, false, false, false)]
    public void IdleEnoughNeedsFiveIdleMinutesASafePageNoLiveAndAnEnabledWindow(uint idle, bool pageSafe, bool liveBusy, bool enabled, bool expected)
    {
        Assert.Equal(expected, DesktopUpdater.IdleEnough(idle, pageSafe, liveBusy, enabled));
    }
}

public class BoundedScriptsTests
{
    readonly BoundedScripts scripts = new BoundedScripts();
    readonly object page = new object(), other = new object();
    int started;
    /// <summary>
    /// The factory counts its calls, so started shows whether Read launched a script or refused it
    /// first.
    /// </summary>
    Func<Task<string>> Start(Task<string> task) { return () => { started++; return task; }; }

    [Fact]
    public async Task ReturnsTheScriptResultAndFreesThePage()
    {
        Assert.Equal("\"a\"", await scripts.Read(page, Start(Task.FromResult("\"a\"")), 1000));
        Assert.Equal("\"b\"", await scripts.Read(page, Start(Task.FromResult("\"b\"")), 1000));
    }

    [Fact]
    public async Task RefusesASecondReadWhileOneIsPendingWithoutStartingIt()
    {
        var hung = new TaskCompletionSource<string>();
        // A second read on the same page fails with TimeoutException without invoking its factory,
        // while another page object reads normally.
        var first = scripts.Read(page, Start(hung.Task), 60000);
        var second = scripts.Read(page, Start(Task.FromResult("x")), 1000);
        Assert.IsType<TimeoutException>(await Sandbox.Fails(second));
        Assert.Equal(1, started);
        Assert.Equal("y", await scripts.Read(other, Start(Task.FromResult("y")), 1000));
        hung.SetResult("done");
        Assert.Equal("done", await first);
    }

    [Fact]
    public async Task ATimedOutScriptKeepsThePageBlockedUntilItFinishes()
    {
        var hung = new TaskCompletionSource<string>();
        // After the 30 ms timeout, the hung script still holds the page. The next read fails
        // without starting, and only when the hung task ends, here by faulting, is the page freed.
        Assert.Equal("页面读取超时", (await Sandbox.Fails(scripts.Read(page, Start(hung.Task), 30))).Message);
        Assert.Equal("页面仍未响应", (await Sandbox.Fails(scripts.Read(page, Start(Task.FromResult("x")), 1000))).Message);
        Assert.Equal(1, started);
        hung.SetException(new InvalidOperationException("renderer gone"));
        Assert.Equal("z", await scripts.Read(page, Start(Task.FromResult("z")), 1000));
    }

    [Fact]
    public async Task ForgetAllowsANewReadAtOnce()
    {
        var hung = new TaskCompletionSource<string>();
        _ = scripts.Read(page, Start(hung.Task), 60000);
        // Forget releases the page while its script is still pending, so the next read starts at
        // once.
        scripts.Forget(page);
        Assert.Equal("n", await scripts.Read(page, Start(Task.FromResult("n")), 1000));
    }
}
