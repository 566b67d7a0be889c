// Runs in the business page. Keeps the signed-in user (read in the background from the web app's
// own /api/auth/status) and returns the cached {phase, user}: "ready" with the user, "signed_out",
// "error", or "pending" (no change) before the first answer. Returns null on any other origin.
(() => {
  if (location.origin !== __BUSINESS_ORIGIN__) return null;
  let access = window.BeldetroDesktopAccess;
  if (!access) {
    let state = { phase: 'pending', user: null }, request = 0, finished = 0, busy = false;
    const load = () => {
      const mine = ++request;
      busy = true;
      fetch('/api/auth/status', { credentials: 'same-origin', cache: 'no-store' })
        .then(r => {
          if (r.status === 401 || r.status === 403) return { user: null };
          if (!r.ok) throw new Error('HTTP ' + r.status);
          return r.json();
        })
        .then(body => {
          if (mine !== request) return;
          const user = body && body.user;
          state = user && typeof user === 'object' && !Array.isArray(user) ? { phase: 'ready', user } : { phase: 'signed_out', user: null };
        })
        .catch(() => { if (mine === request) state = { phase: 'error', user: null }; })
        .finally(() => { if (mine === request) { busy = false; finished = Date.now(); } });
    };
    access = window.BeldetroDesktopAccess = {
      reset() { request++; busy = false; finished = Date.now(); state = { phase: 'signed_out', user: null }; },
      refresh() { state = { phase: 'pending', user: null }; load(); }, // asked for after a login: no stale answer meanwhile
      current() { return state; },
      load,
      due() { return !busy && Date.now() - finished > 3000; }
    };
    load();
  } else if (access.due()) access.load(); // keep following server-side sign-outs between calls
  const result = access.current();
  return JSON.stringify(result).length <= 65536 ? result : { phase: 'error', user: null };
})();
