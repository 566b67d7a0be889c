/*
 * Pins down the desktop client's URL, download-name and self-update rules with xUnit cases that
 * call Policy, UpdatePaths and UpdateProtocol directly. The Policy tests are pure, table-driven
 * checks. The update tests share the on-disk folders UpdatePaths.Root and UpdatePaths.Cache. The
 * UpdateRuleTests constructor deletes both before every test, so each test starts with no
 * installs, no current.json and no tickets. The helpers Install, Record and Ticket then write
 * exactly the files a case needs, while Sandbox.NewFolder supplies throwaway folders for tests
 * that need no shared state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Beldetro.Client;
using Xunit;

namespace Beldetro.Tests;

/// <summary>
/// Checks which URLs count as the business site, which blob and external links pass, and how a
/// proposed download name is cut down.
/// </summary>
public class PolicyTests
{
    /// <summary>
    /// The business origin every Policy check is measured against. The port-443 row passes because
    /// 443 is the default https port, so scheme, host and effective port all still match.
    /// </summary>
    const string O = "https://workbench.example";

    /// <summary>
    /// Each failing row differs from O in one part: port 8443, scheme http, a longer host that only
    /// begins with the business host, user info before the host, or a relative path with no origin
    /// at all.
    /// </summary>
    [Theory]
    [InlineData(O + "/departments.html?x=1", true), InlineData(O + ":443/a", true), InlineData(O + ":8443/a", false)]
    [InlineData("http://workbench.example/a", false), InlineData("https://workbench.example.evil.test/a", false)]
    [InlineData("https://user:pw@workbench.example/a", false), InlineData("/departments.html", false)]
    public void IsBusinessNeedsSameSchemeHostPortAndNoUserInfo(string url, bool ok) { Assert.Equal(ok, Policy.IsBusiness(url, O)); }

    /// <summary>
    /// A blob URL passes only when it starts with blob: and the rest is itself a business URL. A
    /// bare business URL and null both fail.
    /// </summary>
    [Theory]
    [InlineData("blob:" + O + "/6a1f", true), InlineData("blob:https://other.example/6a1f", false), InlineData(O + "/6a1f", false), InlineData(null, false)]
    public void IsBlobNeedsPrefixAndABusinessRemainder(string url, bool ok) { Assert.Equal(ok, Policy.IsBlob(url, O)); }

    /// <summary>
    /// Unlike IsBusiness, any host and plain http are allowed here. User info still fails, as do
    /// the file and javascript schemes.
    /// </summary>
    [Theory]
    [InlineData("https://help.example/a", true), InlineData("http://help.example/a", true), InlineData("https://u@help.example/a", false)]
    [InlineData("file:///etc/passwd", false), InlineData("javascript:alert(1)", false)]
    public void IsExternalWebAcceptsOnlyPlainHttpAndHttps(string url, bool ok) { Assert.Equal(ok, Policy.IsExternalWeb(url)); }

    /// <summary>
    /// Folder parts are dropped, so ../a/b.txt keeps b.txt. Spaces and trailing dots are trimmed,
    /// and a name left empty becomes the fixed fallback name. A reserved device stem such as nul,
    /// con or COM1 gets a leading underscore whatever its extensions (nul.tar.gz too), while COM10
    /// is not a device name and stays as is.
    /// </summary>
    [Theory]
    [InlineData("../a/b.txt", "b.txt"), InlineData("  report.csv..", "report.csv"), InlineData("..", "云木导出文件"), InlineData(null, "云木导出文件")]
    [InlineData("nul.txt", "_nul.txt"), InlineData("COM1.csv", "_COM1.csv"), InlineData("con", "_con"), InlineData("COM10.csv", "COM10.csv")]
    [InlineData("a .", "a"), InlineData("nul.tar.gz", "_nul.tar.gz")]
    public void SafeDownloadNameDropsFoldersTrimsAndGuardsDeviceNames(string proposed, string expected) { Assert.Equal(expected, Policy.SafeDownloadName(proposed)); }
}

/// <summary>UpdatePaths and UpdateProtocol work in the sandboxed LocalApplicationData, so they share one class.</summary>
public class UpdateRuleTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so this runs before every test and removes both shared
    /// folders with their contents.
    /// </summary>
    public UpdateRuleTests() { foreach (var d in new[] { UpdatePaths.Root, UpdatePaths.Cache }) if (Directory.Exists(d)) Directory.Delete(d, true); }
    /// <summary>
    /// Puts a placeholder file where version v's exe is expected. Only its existence matters to
    /// these rules, not its content.
    /// </summary>
    static void Install(string v) { Directory.CreateDirectory(Path.GetDirectoryName(UpdatePaths.Exe(v))); File.WriteAllText(UpdatePaths.Exe(v), "exe"); }
    /// <summary>
    /// Writes current.json verbatim, so a test can store malformed or oversize records that Commit
    /// would not produce.
    /// </summary>
    static void Record(string json) { UpdatePaths.AtomicWrite(Path.Combine(UpdatePaths.Root, "current.json"), json); }

    /// <summary>
    /// Exactly three dot-separated numeric parts of one to four digits each are accepted. 12345 has
    /// five digits and fails, as do two or four parts and null.
    /// </summary>
    [Theory]
    [InlineData("0.4.28", true), InlineData("1234.0.9999", true), InlineData("0.4", false), InlineData("0.4.28.1", false), InlineData("12345.0.1", false)]
    [InlineData(null, false)]
    public void VersionValidNeedsThreeNumericPartsOfUpTo4Digits(string v, bool ok) { Assert.Equal(ok, UpdatePaths.VersionValid(v)); }

    [Fact]
    public void ExeAndTicketFileRefuseNamesThatCouldLeaveTheirFolder()
    {
        // A valid version maps to Root, then the version folder, then the fixed exe name.
        Assert.Equal(Path.Combine(UpdatePaths.Root, "0.4.28", "云木工作台.exe"), UpdatePaths.Exe("0.4.28"));
        // A version carrying a path part is expected to throw InvalidDataException instead of
        // yielding a path outside Root.
        Assert.Throws<InvalidDataException>(() => UpdatePaths.Exe("../0.4.28"));
        Assert.Throws<InvalidDataException>(() => UpdatePaths.ReleaseFolder("0.4/../.."));
        // A token must be 32 lower-case characters, the Guid "N" form. Upper case, 31 characters,
        // a 32-character token that carries ../ and null all fail.
        string token = new string('a', 32);
        Assert.Equal(Path.Combine(UpdatePaths.Cache, "handoff-" + token + ".json"), UpdatePaths.TicketFile(token, ".json"));
        foreach (var bad in new[] { new string('A', 32), new string('a', 31), "../" + new string('a', 29), null })
            Assert.Throws<InvalidDataException>(() => UpdatePaths.TicketFile(bad, ".json"));
    }

    [Fact]
    public void AtomicWriteReplacesContentAndLeavesNoTempFile()
    {
        // The subfolder does not exist yet, so AtomicWrite is expected to create it.
        string path = Path.Combine(Sandbox.NewFolder(), "sub", "state.json");
        UpdatePaths.AtomicWrite(path, "first, longer text");
        // The second text is shorter than the first, so any leftover tail of the old content would
        // show up in the read-back.
        UpdatePaths.AtomicWrite(path, "二");
        Assert.Equal("二", File.ReadAllText(path, Encoding.UTF8));
        // A single file in the folder means neither write left a temporary file behind.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
    }

    [Fact]
    public void ReadSmallRejectsFilesOver64K()
    {
        string path = Path.Combine(Sandbox.NewFolder(), "f.json");
        // 65536 copies of 'a' are 65536 bytes in UTF-8, exactly the limit, and must still be read
        // in full. One more byte is rejected.
        File.WriteAllText(path, new string('a', 65536));
        Assert.Equal(65536, UpdatePaths.ReadSmall(path).Length);
        File.WriteAllText(path, new string('a', 65537));
        Assert.Throws<InvalidDataException>(() => UpdatePaths.ReadSmall(path));
    }

    [Fact]
    public void CurrentIsNullForAMissingMalformedInvalidOrOversizeRecord()
    {
        // The constructor removed current.json, so the missing case is checked first.
        Assert.Null(UpdatePaths.Current());
        // Three rejected records: broken JSON, a version carrying a path, and a well-formed record
        // pushed past 64K by a 70000-character previous field.
        foreach (var bad in new[] { "{not json", "{\"version\":\"../1.0.0\"}", "{\"version\":\"0.4.28\",\"previous\":\"" + new string('x', 70000) + "\"}" })
        { Record(bad); Assert.Null(UpdatePaths.Current()); }
        Record("{\"version\":\"0.4.28\",\"previous\":\"0.4.27\"}");
        Assert.Equal("0.4.27", UpdatePaths.Current().previous);
    }

    [Fact]
    public void CurrentExeFallsBackToPreviousThenToNull()
    {
        // The record names 0.4.28, but neither version is installed yet, so there is nothing to
        // start.
        Record("{\"version\":\"0.4.28\",\"previous\":\"0.4.27\"}");
        Assert.Null(UpdatePaths.CurrentExe());
        // With only the previous version installed, it is the fallback. Once the recorded version
        // exists, it wins.
        Install("0.4.27");
        Assert.Equal(UpdatePaths.Exe("0.4.27"), UpdatePaths.CurrentExe());
        Install("0.4.28");
        Assert.Equal(UpdatePaths.Exe("0.4.28"), UpdatePaths.CurrentExe());
        // The previous version fails validation and 0.4.29 is not installed, so nothing qualifies.
        Record("{\"version\":\"0.4.29\",\"previous\":\"../0.4.27\"}");
        Assert.Null(UpdatePaths.CurrentExe());
    }

    [Fact]
    public void CommitRefusesAMissingExeAndOtherwiseRecordsBothVersions()
    {
        // Commit refuses when the new version's exe is missing and writes no record.
        Assert.Throws<FileNotFoundException>(() => UpdatePaths.Commit("0.4.29", "0.4.28"));
        Assert.False(File.Exists(Path.Combine(UpdatePaths.Root, "current.json")));
        Install("0.4.29");
        UpdatePaths.Commit("0.4.29", "0.4.28");
        Assert.Equal("0.4.29", UpdatePaths.Current().version);
        Assert.Equal("0.4.28", UpdatePaths.Current().previous);
    }

    [Fact]
    public void IsFailedMatchesOnlyTheRecordedVersion()
    {
        // IsFailed matches only the exact version passed to Failed; 0.4.30 is not treated as
        // failed.
        Assert.False(UpdatePaths.IsFailed("0.4.29"));
        UpdatePaths.Failed("0.4.29");
        Assert.True(UpdatePaths.IsFailed("0.4.29"));
        Assert.False(UpdatePaths.IsFailed("0.4.30"));
    }

    [Fact]
    public void VerifyRejectsWrongSizeInputOrSignatureBeforeCrypto()
    {
        // The signature must be exactly 384 bytes, so 383 and 385 fail. A manifest over 65536
        // bytes, or null, fails even with a correctly sized signature.
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(new byte[10], new byte[383]));
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(new byte[10], new byte[385]));
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(new byte[65537], new byte[384]));
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(null, new byte[384]));
    }

    [Fact]
    public void VerifyRejectsAWellFormedManifestWithABadSignature()
    {
        // The manifest is well formed and the signature correctly sized, so only the cryptographic
        // check is left to reject it, with the fixed message asserted.
        byte[] manifest = Encoding.UTF8.GetBytes("{\"schema\":1,\"version\":\"9.9.9\",\"url\":\"https://workbench.example/downloads/beldetro-desktop-setup-9.9.9.exe\",\"sha256\":\"" + new string('a', 64) + "\",\"size\":20000}");
        // A seeded generator gives the same 384 bytes on every run, so the failure is repeatable.
        var signature = new byte[384]; new Random(7).NextBytes(signature); signature[0] = 1;
        Assert.Equal("更新签名无效", Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(manifest, signature)).Message);
    }

    [Fact]
    public void CheckFileComparesSizeThenHash()
    {
        string path = Path.Combine(Sandbox.NewFolder(), "setup.exe");
        // 20000 bytes of a repeating 0 to 255 pattern. Size and hash are taken from the file
        // itself, so the first check passes.
        File.WriteAllBytes(path, Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray());
        var release = new DesktopRelease { size = 20000, sha256 = UpdatePaths.Hash(path) };
        UpdateProtocol.CheckFile(release, path);
        // Changing only the size, then only the hash, shows that either mismatch alone is
        // rejected.
        release.size = 20001;
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.CheckFile(release, path));
        release.size = 20000; release.sha256 = new string('0', 64);
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.CheckFile(release, path));
    }

    [Theory]
    [InlineData("0.4.10", "0.4.9", true), InlineData("0.4.9", "0.4.10", false), InlineData("0.4.28", "0.4.28", false), InlineData("0.5", "0.4.28", false)]
    public void NewerComparesNumerically(string next, string current, bool ok) { Assert.Equal(ok, UpdateProtocol.Newer(next, current)); }

    /// <summary>
    /// One Guid "N" token for the class, the 32-character form TicketFile accepts. Ticket always
    /// writes the file under this token, even when the ticket inside names another.
    /// </summary>
    static readonly string Token = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Field defaults form a valid ticket: matching token, parent 42, an update from 0.4.28 to
    /// 0.4.29, created now. age moves created back that many minutes, and a negative age puts it in
    /// the future.
    /// </summary>
    static void Ticket(string token = null, int parent = 42, string from = "0.4.28", string version = "0.4.29", double age = 0)
    {
        UpdatePaths.AtomicWrite(UpdatePaths.TicketFile(Token, ".json"), UpdatePaths.Json.Serialize(new UpdateTicket { token = token ?? Token, parent = parent, from = from, version = version, created = DateTime.UtcNow.AddMinutes(-age).Ticks }));
    }

    [Fact]
    public void ReadTicketAcceptsAFreshTicketForANewerVersion()
    {
        // Four minutes old is inside the accepted window; the bad cases show that six minutes is
        // outside it.
        Ticket(age: 4);
        Assert.Equal("0.4.29", UpdateProtocol.ReadTicket(Token).version);
    }

    /// <summary>
    /// Each entry breaks one field of an otherwise valid ticket: six minutes old, one minute ahead,
    /// a token unlike the file name's, a version not newer than from, an invalid from, and a zero
    /// parent.
    /// </summary>
    public static readonly TheoryData<Action> BadTickets = new TheoryData<Action>
    {
        () => Ticket(age: 6), () => Ticket(age: -1), () => Ticket(token: Guid.NewGuid().ToString("N")),
        () => Ticket(version: "0.4.28"), () => Ticket(from: "bad"), () => Ticket(parent: 0),
    };

    [Theory, MemberData(nameof(BadTickets))]
    public void ReadTicketRejectsStaleFutureOrInvalidTickets(Action write)
    {
        // The action writes the broken ticket, and ReadTicket must reject it whichever field is
        // bad.
        write();
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.ReadTicket(Token));
    }
}
