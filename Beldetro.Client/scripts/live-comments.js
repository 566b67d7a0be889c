// Runs on the live console and the anchor screen (top frame only); installs
// window.BeldetroLiveComments once. Comments are read from #commentList (see the page <-> script
// contract) as they appear, buffered, and offered by snapshot(roomId) until ack(ids) confirms them.
(() => {
  if (window !== window.top || window.BeldetroLiveComments) return;
  const TYPES = ['comment', 'question', 'host', 'follow', 'order', 'add_cart', 'system'];
  const ROOM = /^\d{5,40}$/, ID = /^[A-Za-z0-9_-]{16,80}$/;
  const path = location.pathname.replace(/\/+$/, '');
  const storeKey = 'beldetro-live-comments:' + path;
  let store = null;
  try { store = JSON.parse(sessionStorage.getItem(storeKey) || 'null'); } catch (e) { }
  if (!store || !ID.test(store.source_id || '') || !Array.isArray(store.acked)) {
    const bytes = crypto.getRandomValues(new Uint8Array(12));
    store = { source_id: 'src-' + Array.from(bytes, b => b.toString(16).padStart(2, '0')).join(''), acked: [] };
  }
  const acked = new Set(store.acked), buffer = new Map();
  let active = false, overflow = false;
  const save = () => {
    store.acked = Array.from(acked).slice(-3000);
    try { sessionStorage.setItem(storeKey, JSON.stringify(store)); } catch (e) { }
  };
  // Two 32-bit FNV-1a passes give a stable 16-hex-digit id for room + the page's comment id.
  const hash = text => [0x811c9dc5, 0x01000193 ^ 0x5bd1e995].map(seed => {
    let h = seed >>> 0;
    for (let i = 0; i < text.length; i++) { h ^= text.charCodeAt(i); h = Math.imul(h, 0x01000193) >>> 0; }
    h = Math.imul(h ^ (h >>> 16), 0x85ebca6b); h = Math.imul(h ^ (h >>> 13), 0xc2b2ae35); h = (h ^ (h >>> 16)) >>> 0;
    return h.toString(16).padStart(8, '0');
  }).join('');
  const beijingNow = () => new Date(Date.now() + 8 * 3600000).toISOString().slice(0, 23) + '+08:00';
  const domRoom = () => { const b = document.getElementById('liveRoom'); const r = b ? b.dataset.roomId || '' : ''; return ROOM.test(r) ? r : ''; };
  const scan = () => {
    const list = document.getElementById('commentList');
    if (!list) return false;
    list.querySelectorAll('li.comment[data-comment-id]').forEach(li => {
      const room = li.dataset.roomId || '';
      if (!ROOM.test(room)) return;
      const id = 'cmt-' + hash(room + '|' + li.dataset.commentId);
      if (acked.has(id) || buffer.has(id)) return;
      const nickname = ((li.querySelector('.nick') || {}).textContent || '').trim().slice(0, 80);
      const content = ((li.querySelector('.text') || {}).textContent || '').trim().slice(0, 500);
      if (!nickname || !content) return;
      if (buffer.size >= 2000) { buffer.delete(buffer.keys().next().value); overflow = true; }
      buffer.set(id, { room, at: Date.now(), event: { event_id: id, captured_at: beijingNow(), nickname, content,
        event_type: TYPES.includes(li.dataset.type) ? li.dataset.type : 'comment' } });
    });
    return true;
  };
  new MutationObserver(scan).observe(document.documentElement, { childList: true, subtree: true });
  window.BeldetroLiveComments = {
    snapshot(roomId) {
      const domReady = scan(), shown = domRoom();
      const weekAgo = Date.now() - 7 * 86400000;
      for (const [id, item] of buffer) if (item.at < weekAgo) buffer.delete(id);
      let room = ROOM.test(roomId || '') ? roomId : shown;
      const items = Array.from(buffer.values());
      // Comments kept for an earlier room are offered once nothing is waiting for this one.
      if (!items.some(i => i.room === room) && items.length) room = items[0].room;
      const result = { ready: domReady && !!room && room === shown, dom_ready: domReady, active, overflow, room_id: room,
        source_path: path, source_id: store.source_id, events: items.filter(i => i.room === room).slice(0, 50).map(i => i.event) };
      while (result.events.length && JSON.stringify(result).length > 65000) result.events.pop();
      return result;
    },
    ack(ids) {
      (Array.isArray(ids) ? ids : []).forEach(id => { buffer.delete(String(id)); acked.add(String(id)); });
      if (buffer.size < 2000) overflow = false;
      save();
      return buffer.size;
    },
    select(on) { active = on === true; return active; },
    canReload() { return buffer.size === 0; }
  };
  scan();
})();
