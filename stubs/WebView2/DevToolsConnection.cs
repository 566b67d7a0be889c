/*
 * Stand-in for the WebView2 runtime's browser channel: a small DevTools protocol client over one
 * browser-level websocket. Commands carry an id (and a sessionId for a page attached with
 * flatten:true); replies complete the waiting task, events go to the handler registered for
 * their session ("" for the browser itself). Messages are read on a background thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
    /// <summary>Error reply of a DevTools command.</summary>
    internal sealed class DevToolsException : Exception {
        internal DevToolsException(string message) : base(message) { }
    }

    internal sealed class DevToolsConnection {
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> waiting = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly ConcurrentDictionary<string, Action<string, Dictionary<string, object>>> listeners = new ConcurrentDictionary<string, Action<string, Dictionary<string, object>>>();
        int lastId;
        int closed;
        /// <summary>Raised once, on the reading thread, when the socket ends.</summary>
        internal event Action Closed;
        internal bool IsClosed => closed != 0;

        internal static async Task<DevToolsConnection> OpenAsync(string url) {
            var connection = new DevToolsConnection();
            connection.socket.Options.KeepAliveInterval = TimeSpan.Zero;
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                await connection.socket.ConnectAsync(new Uri(url), timeout.Token).ConfigureAwait(false);
            var reader = new Thread(connection.Read) { IsBackground = true, Name = "DevTools" };
            reader.Start();
            return connection;
        }

        /// <summary>Handler for the events of one session; the first argument is the method.</summary>
        internal void Listen(string sessionId, Action<string, Dictionary<string, object>> handler) { listeners[sessionId ?? ""] = handler; }
        internal void Forget(string sessionId) { listeners.TryRemove(sessionId ?? "", out _); }

        internal async Task<Dictionary<string, object>> SendAsync(string method, object parameters = null, string sessionId = null) {
            if (IsClosed) throw new InvalidOperationException("The browser process has exited.");
            int id = Interlocked.Increment(ref lastId);
            var reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            waiting[id] = reply;
            var message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new Dictionary<string, object>() } };
            if (sessionId != null) message["sessionId"] = sessionId;
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Write(message));
            await sending.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { waiting.TryRemove(id, out _); throw new InvalidOperationException("The browser process has exited.", ex); }
            finally { sending.Release(); }
            return await reply.Task.ConfigureAwait(false);
        }

        /// <summary>Sends without waiting for the reply; failures are dropped.</summary>
        internal void Post(string method, object parameters = null, string sessionId = null) {
            SendAsync(method, parameters, sessionId).ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        internal void Close() {
            try { socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000); } catch { }
        }

        void Read() {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try {
                while (socket.State == WebSocketState.Open) {
                    var part = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    Dispatch(Json.Read(text) as Dictionary<string, object>);
                }
            } catch { }
            Interlocked.Exchange(ref closed, 1);
            foreach (var pair in waiting) pair.Value.TrySetException(new InvalidOperationException("The browser process has exited."));
            waiting.Clear();
            try { Closed?.Invoke(); } catch { }
        }

        void Dispatch(Dictionary<string, object> message) {
            if (message == null) return;
            if (message.TryGetValue("id", out object raw)) {
                if (!waiting.TryRemove(Convert.ToInt32(raw, CultureInfo.InvariantCulture), out var reply)) return;
                if (message.TryGetValue("error", out object error)) reply.TrySetException(new DevToolsException(Json.Text(error as Dictionary<string, object>, "message")));
                else reply.TrySetResult(message.TryGetValue("result", out object result) ? result as Dictionary<string, object> ?? new Dictionary<string, object>() : new Dictionary<string, object>());
                return;
            }
            string method = Json.Text(message, "method");
            var parameters = message.TryGetValue("params", out object p) ? p as Dictionary<string, object> : null;
            if (listeners.TryGetValue(Json.Text(message, "sessionId"), out var listener)) {
                try { listener(method, parameters ?? new Dictionary<string, object>()); } catch { }
            }
        }
    }

    /// <summary>JSON helpers over JavaScriptSerializer.</summary>
    internal static class Json {
        internal static object Read(string text) {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 }.DeserializeObject(text);
        }

        internal static string Text(Dictionary<string, object> data, string key) {
            return data != null && data.TryGetValue(key, out object value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        internal static Dictionary<string, object> Object(Dictionary<string, object> data, string key) {
            return data != null && data.TryGetValue(key, out object value) ? value as Dictionary<string, object> : null;
        }

        internal static double Number(Dictionary<string, object> data, string key) {
            return data != null && data.TryGetValue(key, out object value) && value != null ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 0;
        }

        internal static bool Flag(Dictionary<string, object> data, string key) {
            return data != null && data.TryGetValue(key, out object value) && value is bool flag && flag;
        }

        /// <summary>Builds command parameters from name, value pairs.</summary>
        internal static Dictionary<string, object> Args(params object[] pairs) {
            var data = new Dictionary<string, object>();
            for (int i = 0; i + 1 < pairs.Length; i += 2) data[(string)pairs[i]] = pairs[i + 1];
            return data;
        }

        /// <summary>JSON text of a value; also the text ExecuteScriptAsync hands back.</summary>
        internal static string Write(object value) {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 }.Serialize(value);
        }
    }
}
