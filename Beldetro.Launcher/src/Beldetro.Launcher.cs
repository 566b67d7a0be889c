/*
 * Starts the desktop workbench by reading the per-user record of the active version, launching
 * that version's executable, and falling back to the recorded previous version when the active one
 * is missing. If no executable is found or the launch fails, it shows a repair notice. Shared
 * helpers check business and external links and make download names usable on Windows. They also
 * verify signed update manifests against an embedded public key, commit the active version by
 * atomic file replacement, and check short-lived handoff tickets that a newly started version uses
 * to report itself healthy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Beldetro.Client {
    /// <summary>
    /// Any failure, including no usable executable or a failed process start, ends in the same
    /// repair notice, so the launcher never exits silently.
    /// </summary>
    internal static class Launcher { [STAThread] internal static void Main() { try { string exe = UpdatePaths.CurrentExe(); if (exe == null) throw new FileNotFoundException(); UpdateProtocol.Launch(exe, ""); } catch { MessageBox.Show("工作台启动未完成，请从原安装包修复安装。本机登录和服务器数据会保留。", "云木工作台"); } } }
    internal static class Policy {
        /// <summary>
        /// Version is this build's own version, which IsInstalled and MarkHealthy use to find and
        /// check this copy.
        /// </summary>
        internal const string Version = "0.4.28", Origin = "https://workbench.example";
        /// <summary>
        /// Scheme, host and port must all equal the origin's, and embedded user info is rejected;
        /// with a default port both sides report the same number, so an explicit 443 matches an
        /// https origin without one.
        /// </summary>
        internal static bool IsBusiness(string value, string origin) { Uri u, o; return Uri.TryCreate(value, UriKind.Absolute, out u) && Uri.TryCreate(origin, UriKind.Absolute, out o) && u.Scheme == o.Scheme && u.Host == o.Host && u.Port == o.Port && string.IsNullOrEmpty(u.UserInfo); }
        /// <summary>
        /// The "blob:" prefix is stripped and the remaining URL must itself pass the
        /// business-origin check.
        /// </summary>
        internal static bool IsBlob(string value, string origin) { return value != null && value.StartsWith("blob:", StringComparison.Ordinal) && IsBusiness(value.Substring(5), origin); }
        internal static bool IsExternalWeb(string value) { Uri u; return Uri.TryCreate(value, UriKind.Absolute, out u) && (u.Scheme == "https" || u.Scheme == "http") && string.IsNullOrEmpty(u.UserInfo); }
        internal static string SafeDownloadName(string proposed) {
            // GetFileName drops any directory part, so "..\\a\\b.txt" becomes "b.txt"; each
            // invalid file-name character then becomes an underscore.
            string n = Path.GetFileName(proposed ?? ""); foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            // Windows ignores trailing dots and spaces, so they are trimmed; a name left empty
            // falls back to a default export name.
            string stem = n.Trim().TrimEnd('.', ' '); if (stem.Length == 0) stem = "云木导出文件";
            string upper = stem.Split('.')[0].ToUpperInvariant();
            // Reserved device names get an underscore prefix whatever their extension, so
            // "nul.txt" becomes "_nul.txt" and "COM1.csv" becomes "_COM1.csv".
            if (upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL" || Regex.IsMatch(upper, "^(COM|LPT)[0-9]$")) stem = "_" + stem;
            return stem;
        }
    }
    /// <summary>
    /// Property names are lowercase to match the JSON keys exactly.
    /// </summary>
    internal sealed class DesktopRelease { public int schema { get; set; } public string version { get; set; } public string url { get; set; } public string sha256 { get; set; } public long size { get; set; } }
    internal sealed class UpdateTicket { public string token { get; set; } public int parent { get; set; } public long parentStart { get; set; } public string from { get; set; } public string version { get; set; } public bool restart { get; set; } public long created { get; set; } }
    internal sealed class ActiveClient { public string version { get; set; } public string previous { get; set; } }
    internal static class UpdatePaths {
        /// <summary>
        /// This one serializer is used for every read and write here, and it caps JSON at 65536
        /// characters.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536 };
        internal static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BeldetroWorkspace"); } }
        internal static string Cache { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beldetro", "Workspace", "Updates"); } }
        /// <summary>
        /// Exactly three numeric parts of one to four digits; null counts as empty and fails.
        /// </summary>
        internal static bool VersionValid(string s) { return Regex.IsMatch(s ?? "", "^\\d{1,4}\\.\\d{1,4}\\.\\d{1,4}$"); }
        /// <summary>
        /// Validating before Combine keeps a version string containing separators or dots from
        /// pointing outside Root.
        /// </summary>
        internal static string Exe(string version) { if (!VersionValid(version)) throw new InvalidDataException("版本标识无效"); return Path.Combine(Root, version, "云木工作台.exe"); }
        internal static string ReleaseFolder(string version) { if (!VersionValid(version)) throw new InvalidDataException(); return Path.Combine(Cache, "releases", version); }
        /// <summary>
        /// Tokens must be 32 lowercase hex characters, the form Guid "N" produces; the suffix
        /// selects the ticket file or its health marker.
        /// </summary>
        internal static string TicketFile(string token, string suffix) { if (!Regex.IsMatch(token ?? "", "^[a-f0-9]{32}$")) throw new InvalidDataException(); return Path.Combine(Cache, "handoff-" + token + suffix); }
        internal static bool SamePath(string a, string b) { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Produces 64 lowercase hex characters, the same form the manifest's sha256 field must
        /// use.
        /// </summary>
        internal static string Hash(string path) { using (var fs = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant(); }
        internal static void AtomicWrite(string path, string content) {
            // The temp name is unique per call, and CreateNew fails rather than overwrite an
            // existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(path)); string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // Flush(true) pushes the bytes to disk before the swap, so a crash leaves either
                // the old file or the complete new one.
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { byte[] b = new UTF8Encoding(false).GetBytes(content); fs.Write(b, 0, b.Length); fs.Flush(true); }
                // The finally block removes the temp file only when Replace or Move did not
                // consume it.
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        /// <summary>
        /// Files over 64 KB are rejected before they are read, matching the serializer cap.
        /// </summary>
        internal static string ReadSmall(string path) { if (new FileInfo(path).Length > 65536) throw new InvalidDataException(); return File.ReadAllText(path, Encoding.UTF8); }
        /// <summary>
        /// Any missing, oversized, malformed or invalid record yields null, which CurrentExe treats
        /// as no installation.
        /// </summary>
        internal static ActiveClient Current() { try { var c = Json.Deserialize<ActiveClient>(ReadSmall(Path.Combine(Root, "current.json"))); return c != null && VersionValid(c.version) ? c : null; } catch { return null; } }
        internal static string CurrentExe() { var c = Current(); if (c == null) return null; if (File.Exists(Exe(c.version))) return Exe(c.version); if (VersionValid(c.previous) && File.Exists(Exe(c.previous))) return Exe(c.previous); return null; }
        /// <summary>
        /// The record is written only when the new version's executable exists, so the launcher
        /// never points at a missing file.
        /// </summary>
        internal static void Commit(string version, string previous) { if (!File.Exists(Exe(version))) throw new FileNotFoundException(); AtomicWrite(Path.Combine(Root, "current.json"), Json.Serialize(new ActiveClient { version = version, previous = previous })); }
        internal static void Log(string state, string version) { try { AtomicWrite(Path.Combine(Cache, "status.json"), Json.Serialize(new { state = state, version = version, at = DateTime.UtcNow.ToString("o") })); } catch { } }
        internal static void Failed(string version) { try { AtomicWrite(Path.Combine(Cache, "failed.json"), Json.Serialize(new { version = version })); Log("update_failed_kept_previous", version); } catch { } }
        /// <summary>
        /// Only the version field is read, and any read or parse failure counts as not failed.
        /// </summary>
        internal static bool IsFailed(string version) { try { return Json.Deserialize<DesktopRelease>(ReadSmall(Path.Combine(Cache, "failed.json"))).version == version; } catch { return false; } }
    }
    internal static class UpdateProtocol {
        internal const string ManifestUrl = "https://workbench.example/downloads/desktop-release.json";
        internal static DesktopRelease Verify(byte[] bytes, byte[] signature) {
            // The manifest is size-limited, and the signature must be exactly 384 bytes, before
            // any crypto work.
            if (bytes == null || bytes.Length > 65536 || signature == null || signature.Length != 384) throw new InvalidDataException("更新签名无效");
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(UpdateKey.Xml); if (!rsa.VerifyData(bytes, "SHA256", signature)) throw new InvalidDataException("更新签名无效"); }
            // The signature is checked before parsing; strict UTF-8 decoding throws on invalid
            // bytes, and the URL must equal the fixed pattern built from the signed version.
            var r = UpdatePaths.Json.Deserialize<DesktopRelease>(new UTF8Encoding(false, true).GetString(bytes)); if (r == null || r.schema != 1 || !UpdatePaths.VersionValid(r.version) || r.size < 10000L || r.size > 50000000L || !Regex.IsMatch(r.sha256 ?? "", "^[a-f0-9]{64}$") || r.url != "https://workbench.example/downloads/beldetro-desktop-setup-" + r.version + ".exe") throw new InvalidDataException("更新信息无效"); return r;
        }
        internal static DesktopRelease ReadRelease(string folder) { return Verify(File.ReadAllBytes(Path.Combine(folder, "release.json")), Convert.FromBase64String(UpdatePaths.ReadSmall(Path.Combine(folder, "release.sig")).Trim())); }
        /// <summary>
        /// The size is compared first, so a wrong-length file is rejected without hashing it.
        /// </summary>
        internal static void CheckFile(DesktopRelease r, string path) { if (new FileInfo(path).Length != r.size || UpdatePaths.Hash(path) != r.sha256) throw new InvalidDataException("更新文件校验失败"); }
        /// <summary>
        /// System.Version compares numerically, so "0.4.10" is newer than "0.4.9", although a
        /// string comparison would say otherwise.
        /// </summary>
        internal static bool Newer(string next, string current) { return UpdatePaths.VersionValid(next) && UpdatePaths.VersionValid(current) && new Version(next) > new Version(current); }
        /// <summary>
        /// A ticket is valid only if its creation time, in UTC ticks, is not in the future and is
        /// no more than five minutes old.
        /// </summary>
        internal static UpdateTicket ReadTicket(string token) { var t = UpdatePaths.Json.Deserialize<UpdateTicket>(UpdatePaths.ReadSmall(UpdatePaths.TicketFile(token, ".json"))); if (t == null || t.token != token || !UpdatePaths.VersionValid(t.version) || !UpdatePaths.VersionValid(t.from) || !Newer(t.version, t.from) || t.parent <= 0 || t.created > DateTime.UtcNow.Ticks || DateTime.UtcNow.Ticks - t.created > TimeSpan.FromMinutes(5).Ticks) throw new InvalidDataException("更新交接已失效"); return t; }
        internal static bool IsInstalled() { return UpdatePaths.SamePath(Application.ExecutablePath, UpdatePaths.Exe(Policy.Version)); }
        /// <summary>
        /// Shell execution is off and the working directory is the executable's folder, so relative
        /// paths resolve next to the installed files.
        /// </summary>
        internal static Process Launch(string exe, string args) { var i = new ProcessStartInfo(exe, args ?? "") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) }; return Process.Start(i); }
        /// <summary>
        /// The health marker holds this process's id and is written only when the ticket names this
        /// build and this process runs from its installed location; errors are swallowed.
        /// </summary>
        internal static void MarkHealthy(string token) { if (string.IsNullOrEmpty(token)) return; try { var t = ReadTicket(token); if (t.version != Policy.Version || !IsInstalled()) return; UpdatePaths.AtomicWrite(UpdatePaths.TicketFile(token, ".healthy"), Process.GetCurrentProcess().Id.ToString()); } catch { } }
    }
    /// <summary>
    /// Holds only the public modulus and exponent, enough to verify manifests but not to sign them.
    /// </summary>
    internal static class UpdateKey { internal const string Xml = "<RSAKeyValue><Modulus>00ZeynWV7oKSI5+v9ai1/JODknvcVv5d7UioH/1BGMoV9vCxqUREcTAyTaw4NzToh6RVS8JrlBB+Vk6zqGztFdWz6Nqluk7jkTQpRaSOoHM+slQ7EiyZHCQFewwCfgeWnmfMeDAalTOpULgqDY1mPlCahvWfeGZ7PNroSO9y9tODlB1/ADpFPLu1mqBPHVP0jpnX1Nk4iRQIwqgVdxK571BBact0KGUZspDFqB370ePRM5UN9YIXydKlPi7eU2nqJZXPcFWHd2L+3G45kyw/xXxRh0lRWvoLnp1q6txaYPku7zQmKKIouEZG0ogHAOghXBt8+eN6HK+E3rovKV5Qg+4i9Y/i9aHyjNfz2Xhu6TfWQNOv5ubfks5853QXExnTvx415Bs/boHHLBTqdoUDUaRgf1UIFFxNkqLqQO4w1HFY0qxPyoVry1ac5q5eWYPFCXq0sDHVazkJjUeJnPxOflcM+gRbM4UylbG1JPmGLg+t6i7FCL6LeSLpS1KqCuEF</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; }
}
