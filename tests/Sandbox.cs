using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace System.Runtime.CompilerServices { [AttributeUsage(AttributeTargets.Method)] sealed class ModuleInitializerAttribute : Attribute { } }

namespace Beldetro.Tests
{
    /// <summary>
    /// Before any test runs, points LocalApplicationData and the key store of Mono's ProtectedData
    /// at a temp folder, so no test touches the real user's folders (Mono reads XDG_DATA_HOME and
    /// XDG_CONFIG_HOME on every GetFolderPath call, it caches neither).
    /// </summary>
    static class Sandbox
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "beldetro-tests-" + Guid.NewGuid().ToString("N"));
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            // Mono makes the per-user key on first use; doing that once here keeps tests running in
            // parallel from each making (and overwriting) their own.
            System.Security.Cryptography.ProtectedData.Protect(new byte[1], null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            AppDomain.CurrentDomain.DomainUnload += delegate { try { Directory.Delete(Root, true); } catch { } };
        }
        internal static string NewFolder() { string d = Path.Combine(Root, "t", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        internal static Dictionary<string, object> Parse(string json) { return Json.Deserialize<Dictionary<string, object>>(json); }
        internal static T Get<T>(object o, string name) { return (T)Field(o, name).GetValue(o); }
        internal static void Set(object o, string name, object value) { Field(o, name).SetValue(o, value); }
        static FieldInfo Field(object o, string name) { return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public); }
        /// <summary>The exception an awaited task ends with.</summary>
        internal static async Task<Exception> Fails(Task t) { try { await t; } catch (Exception e) { return e; } throw new Xunit.Sdk.XunitException("no exception"); }
    }

    /// <summary>An HTTP peer on 127.0.0.1 with a free port; Reply computes each answer from the request.</summary>
    sealed class Peer : IDisposable
    {
        internal sealed class Request { internal string Path, Authorization; internal Dictionary<string, object> Body; }
        readonly HttpListener listener = new HttpListener();
        internal readonly string Origin;
        internal readonly List<Request> Requests = new List<Request>();
        internal Func<Request, Tuple<int, string>> Reply = r => Tuple.Create(200, "{}");
        internal Peer()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Origin = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Origin + "/"); listener.Start();
            Task.Run(Serve);
        }
        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c; try { c = await listener.GetContextAsync(); } catch { return; }
                string text; using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                var req = new Request { Path = c.Request.Url.AbsolutePath, Authorization = c.Request.Headers["Authorization"], Body = Sandbox.Parse(text) };
                Tuple<int, string> answer; lock (Requests) { Requests.Add(req); answer = Reply(req); }
                byte[] b = Encoding.UTF8.GetBytes(answer.Item2); c.Response.StatusCode = answer.Item1; c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
            }
        }
        public void Dispose() { listener.Close(); }
    }
}
