/*
 * Races each page's script task against a timer and keeps one task per page in a shared
 * dictionary, so a page with a read still running is refused. A timed-out task stays recorded
 * until it finishes, and its faults are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Beldetro.Client
{
    internal sealed class BoundedScripts
    {
        private readonly Dictionary<object, Task<string>> pending = new Dictionary<object, Task<string>>();

        internal async Task<string> Read(object page, Func<Task<string>> start, int milliseconds)
        {
            // Refuses before start runs, so no second script begins on that page.
            if (pending.TryGetValue(page, out Task<string> existing) && !existing.IsCompleted) {
                throw new TimeoutException("页面仍未响应");
            }
            Task<string> current = start();
            pending[page] = current;
            try {
                if (ReferenceEquals(await Task.WhenAny(current, Task.Delay(milliseconds)), current)) {
                    return await current;
                }
                // Awaits the abandoned task only to swallow its result or fault.
                Observe(current);
                throw new TimeoutException("页面读取超时");
            } finally {
                // A timed-out task is still running here, so it stays recorded and blocks the page
                // until done.
                if (current.IsCompleted && pending.TryGetValue(page, out Task<string> recorded) && ReferenceEquals(current, recorded)) {
                    pending.Remove(page);
                }
            }
        }

        static async void Observe(Task<string> task)
        {
            try { await task; } catch { }
        }

        /// <summary>
        /// Drops the record even while running, allowing a new read at once.
        /// </summary>
        internal void Forget(object page) { pending.Remove(page); }
    }
}
