/* Stand-in platform pages (replaces the live-selling console and the analytics screens' front end).

   Page <-> script contract: everything the client's page scripts (live-capture.js,
   live-comments.js, live-assist.js) read or press on these pages; they rely on nothing else.
   - #liveRoom (console and screens): data-state = live | idle | needs_login | unrecognized
     ("unrecognized" until the first data load, "needs_login" when an API answers 401);
     data-room-id = the room's 5-40 digit id or ""; data-started-at = "yyyy-MM-dd HH:mm:ss" in
     UTC+8 or ""; on the screens also data-live-status = 2 (live) or 4 (ended).
   - .metric elements, each with a .metric-label (成交金额, 成交订单数, 在线人数 / 实时在线人数 /
     当前在线人数, 退款金额, 千川消耗, 成交件数, 新增粉丝 / 新增粉丝数, UV价值, 成交转化率 /
     观看-成交率(人数), 人均观看时长) and a .metric-value: money "¥1,234.56", counts "1,234",
     rates "3.46%", durations "1分23秒"; "—" when unknown.
   - window.__todayLiveRooms (console): {fetched_at: ms since epoch, rows: [{room_id,
     started_minute "yyyy-MM-dd HH:mm" UTC+8, live: bool, orders: int}]}, the last reply of
     /compass_api/author/live/live_detail/today_live_room.
   - #commentList (console, anchor screen) > li.comment with data-comment-id (stable within a
     room), data-room-id, data-type (comment|question|host|follow|order|add_cart|system) and
     children .nick and .text.
   - #productList (console) > li.product[data-product-id] with .title and button.explain (讲解);
     pressing it POSTs /api/anchor/explain and #explaining shows the product being explained.
   - #metricConfig (talent screen): says whether 千川消耗 and 退款金额 are on the screen. */
const $ = s => document.querySelector(s);
const esc = s => String(s ?? '').replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c]));
const yuan = c => c == null ? '—' : '¥' + (c / 100).toLocaleString('en-US', { minimumFractionDigits: 2, maximumFractionDigits: 2 });
const num = n => n == null ? '—' : Number(n).toLocaleString('en-US');
const pct = bp => bp == null ? '—' : (bp / 100).toFixed(2) + '%';
const dur = s => s == null ? '—' : (s >= 60 ? Math.floor(s / 60) + '分' : '') + (s % 60) + '秒';
const bj = ts => ts ? new Date((ts + 28800) * 1000).toISOString().slice(0, 19).replace('T', ' ') : '';
const TYPES = { question: '提问', order: '下单', host: '主播', follow: '关注', add_cart: '加购', system: '系统' };

function setRoom(state, room, started, status) {
  const e = $('#liveRoom');
  e.dataset.state = state; e.dataset.roomId = room || ''; e.dataset.startedAt = started || '';
  if (status) e.dataset.liveStatus = status;
  e.className = 'state-' + state;
  e.innerHTML = state === 'needs_login'
    ? '登录已过期，<a href="/mpa/account/login?next=' + encodeURIComponent(location.pathname + location.search) + '">请重新登录</a>'
    : { live: '● 直播中', idle: status == 4 ? '本场已结束' : '未开播', unrecognized: '正在读取直播状态…' }[state] +
      (room ? ' · 房间 ' + room : '') + (started ? ' · 开播 ' + started : '');
}
async function get(url) {
  const r = await fetch(url, { cache: 'no-store', credentials: 'same-origin' });
  if (r.status === 401) { setRoom('needs_login'); throw new Error('login'); }
  return r.json();
}
function showMetrics(list) {
  $('#metrics').innerHTML = list.map(([label, value]) =>
    `<div class="metric"><span class="metric-label">${esc(label)}</span><b class="metric-value">${esc(value)}</b></div>`).join('');
}
function showComments(room, list) {
  const ul = $('#commentList');
  if (ul.dataset.room !== (room || '')) { ul.innerHTML = ''; ul.dataset.room = room || ''; }
  for (const c of list) {
    if (!c.id || ul.querySelector(`li[data-comment-id="${CSS.escape(String(c.id))}"]`)) continue;
    const li = document.createElement('li');
    li.className = 'comment'; li.dataset.commentId = c.id; li.dataset.roomId = room; li.dataset.type = c.type || 'comment';
    li.innerHTML = `<span class="time">${esc(String(c.time || '').slice(11))}</span>${TYPES[c.type] ? '<i>' + TYPES[c.type] + '</i>' : ''}` +
      `<span class="nick">${esc(c.nickname)}</span>：<span class="text">${esc(c.content)}</span>`;
    ul.append(li);
    li.scrollIntoView({ block: 'nearest' });
  }
  while (ul.children.length > 200) ul.firstElementChild.remove();
}

async function consoleTick() {
  await get('/api/anchor/livepc/playinfo'); // the desktop client reads this reply
  const d = (await get('/api/anchor/livepc/room_data')).data;
  const today = await get('/compass_api/author/live/live_detail/today_live_room');
  window.__todayLiveRooms = { fetched_at: Date.now(), rows: (today.data && today.data.rows) || [] };
  $('#account').textContent = d.account || '';
  setRoom(d.state, d.room_id, d.started_at);
  const m = d.metrics || {};
  showMetrics([['成交金额', yuan(m.cumulative_sales_cents)], ['成交订单数', num(m.transaction_count)], ['在线人数', num(m.online_viewers)],
    ['成交件数', num(m.item_count)], ['新增粉丝', num(m.new_followers)], ['UV价值', yuan(m.uv_value_cents)],
    ['成交转化率', pct(m.conversion_rate_basis_points)], ['人均观看时长', dur(m.avg_watch_seconds)]]);
  showComments(d.room_id, d.comments || []);
  const products = JSON.stringify(d.products || []);
  if ($('#productList').dataset.json !== products) {
    $('#productList').dataset.json = products;
    $('#productList').innerHTML = (d.products || []).map(p => `<li class="product" data-product-id="${esc(p.id)}"><span class="title">${esc(p.title)}</span>` +
      ` <span class="price">${yuan(p.price_cents)}</span> <button class="explain">讲解</button></li>`).join('');
  }
  showExplaining(d.explaining);
  $('#todayRooms').innerHTML = window.__todayLiveRooms.rows.map(r =>
    `<tr><td>${esc(r.room_id)}</td><td>${esc(r.started_minute)}</td><td>${r.live ? '直播中' : '已结束'}</td><td>${num(r.orders)}</td></tr>`).join('');
}
function showExplaining(e) {
  $('#explaining').textContent = e ? '正在讲解：' + e.title + '（' + e.at.slice(11) + ' 开始）' : '当前没有讲解中的商品';
  document.querySelectorAll('li.product').forEach(li => li.classList.toggle('explaining', !!e && li.dataset.productId === e.product_id));
}
async function explain(ev) {
  const button = ev.target.closest('button.explain');
  if (!button) return;
  const r = await fetch('/api/anchor/explain', { method: 'POST', headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify({ product_id: button.closest('li').dataset.productId }) });
  const body = await r.json();
  if (body.code === 0) showExplaining(body.data); else $('#explaining').textContent = body.msg;
}

async function screenTick(kind, room) {
  const base = kind === 'talent' ? '/compass_api/author/live/live_screen/' : '/compass_api/author/live/basic_live_screen/';
  const info = await get(base + 'live_base_info?room_id=' + room);
  const core = await get(base + (kind === 'talent' ? 'core_data' : 'anchor/core_data') + '?room_id=' + room);
  if (info.st !== 0 || core.st !== 0) { setRoom('unrecognized', room, ''); $('#title').textContent = info.msg || core.msg; return; }
  const i = info.data, c = core.data;
  setRoom(i.live_status === 4 ? 'idle' : 'live', room, bj(i.live_start_ts), i.live_status);
  $('#title').textContent = (i.title || '直播间 ' + room) + (i.live_status === 4 ? ' · ' + bj(i.live_end_ts) + ' 下播' : '');
  if (kind === 'talent') {
    const unit = v => !v ? '—' : v.unit === 'price' ? yuan(v.value) : v.unit === 'ratio' ? pct(Math.round(v.value * 10000)) : v.unit === 'time' ? dur(v.value) : num(v.value);
    showMetrics([['成交金额', unit(c.pay_amt)], ...(c.core_data || []).map(e => [e.index_display, unit(e.value)])]);
    const shown = new Set((c.core_data || []).map(e => e.index_name));
    const missing = [['stat_cost', '千川消耗'], ['real_refund_amt', '退款金额']].filter(([k]) => !shown.has(k)).map(x => x[1]);
    $('#metricConfig').textContent = missing.length ? '大屏未返回' + missing.join('、') + '，请在指标设置中勾选' : '千川消耗、退款金额已在大屏显示';
  } else {
    showMetrics([['当前在线人数', num(c.online_user_cnt && c.online_user_cnt.value)], ['新增粉丝', num(c.incr_fans_cnt && c.incr_fans_cnt.value)]]);
    const list = await get(base + 'comment_list?room_id=' + room);
    showComments(room, (list.data && list.data.comments) || []);
  }
}

function every(ms, tick) {
  const run = () => tick().catch(() => {}).finally(() => setTimeout(run, ms));
  run();
}
document.head.insertAdjacentHTML('beforeend', `<style>
body{margin:0;font:14px/1.6 "WenQuanYi Zen Hei",sans-serif;background:#f3f4f8;color:#1d2129}
header{display:flex;justify-content:space-between;align-items:center;background:#fe2c55;color:#fff;padding:10px 18px}
header a{color:#fff}#liveRoom{margin:12px 18px;padding:8px 12px;border-radius:6px;background:#fff}
.state-live{color:#d0021b;font-weight:bold}.grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(150px,1fr));gap:10px;margin:0 18px}
.metric{background:#fff;border-radius:6px;padding:10px}.metric-label{display:block;color:#86909c;font-size:12px}.metric-value{font-size:20px}
.cols{display:grid;grid-template-columns:1fr 1fr;gap:14px;margin:14px 18px}.box{background:#fff;border-radius:6px;padding:10px 14px}
ul{list-style:none;margin:0;padding:0}#commentList{max-height:300px;overflow:auto}.comment{padding:3px 0;border-bottom:1px solid #f0f0f0}
.comment .time{color:#aaa;margin-right:6px}.comment i{font-style:normal;background:#ffe8ec;color:#fe2c55;border-radius:3px;padding:0 4px;margin-right:4px}
.nick{color:#3370ff}.product{padding:6px 0;border-bottom:1px solid #f0f0f0}.product.explaining{background:#fff6e5}
.explain{float:right;background:#fe2c55;color:#fff;border:0;border-radius:4px;padding:2px 12px;cursor:pointer}
table{width:100%;border-collapse:collapse}td,th{text-align:left;padding:3px 6px;border-bottom:1px solid #f0f0f0}
</style>`);
