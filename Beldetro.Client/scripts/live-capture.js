// Runs on each platform page every capture tick and returns one reading of it, synchronously:
// {origin, path, state, metrics, room_id, started_at} plus order_snapshot on the live console,
// metric_config on the talent screen and historical:true on a screen of an ended room.
// It reads the page as described by the page <-> script contract (#liveRoom, .metric,
// window.__todayLiveRooms, #metricConfig); anything it cannot read is null or "".
(() => {
  const KEYS = ['cumulative_sales_cents', 'transaction_count', 'online_viewers', 'refund_cents', 'ad_cost_cents',
    'item_count', 'new_followers', 'uv_value_cents', 'conversion_rate_basis_points', 'avg_watch_seconds'];
  const LABELS = {
    '成交金额': ['cumulative_sales_cents', 'money'], '成交订单数': ['transaction_count', 'count'],
    '在线人数': ['online_viewers', 'count'], '实时在线人数': ['online_viewers', 'count'], '当前在线人数': ['online_viewers', 'count'],
    '退款金额': ['refund_cents', 'money'], '千川消耗': ['ad_cost_cents', 'money'], '成交件数': ['item_count', 'count'],
    '新增粉丝': ['new_followers', 'count'], '新增粉丝数': ['new_followers', 'count'], 'UV价值': ['uv_value_cents', 'money'],
    '成交转化率': ['conversion_rate_basis_points', 'rate'], '观看-成交率(人数)': ['conversion_rate_basis_points', 'rate'],
    '人均观看时长': ['avg_watch_seconds', 'time']
  };
  const whole = (a, b, scale) => a + (b || '').padEnd(String(scale).length - 1, '0');
  const parse = (kind, raw) => {
    const t = String(raw || '').replace(/[\s,，]/g, '');
    let m, v = null;
    if (kind === 'money' && (m = /^[¥￥]?(\d+)(?:\.(\d{1,2}))?$/.exec(t))) v = Number(whole(m[1], m[2], 100));
    else if (kind === 'count' && /^\d+$/.test(t)) v = Number(t);
    else if (kind === 'rate' && (m = /^(\d+)(?:\.(\d{1,2}))?%$/.exec(t))) v = Number(whole(m[1], m[2], 100));
    else if (kind === 'time' && t && (m = /^(?:(\d+)(?:小时|时))?(?:(\d+)分)?(?:(\d+)秒)?$/.exec(t))) v = (+m[1] || 0) * 3600 + (+m[2] || 0) * 60 + (+m[3] || 0);
    return Number.isSafeInteger(v) && v >= 0 ? v : null;
  };
  const path = location.pathname.replace(/\/+$/, '');
  const metrics = {}, seen = {};
  KEYS.forEach(k => { metrics[k] = null; });
  document.querySelectorAll('.metric').forEach(el => {
    const def = LABELS[((el.querySelector('.metric-label') || {}).textContent || '').trim()];
    if (!def) return;
    // The same figure shown twice under different labels is not trusted.
    metrics[def[0]] = seen[def[0]] ? null : parse(def[1], (el.querySelector('.metric-value') || {}).textContent);
    seen[def[0]] = true;
  });
  const box = document.getElementById('liveRoom');
  const data = box ? box.dataset : {};
  let state = ['live', 'idle', 'needs_login', 'unrecognized'].includes(data.state) ? data.state : 'unrecognized';
  const room = /^\d{5,40}$/.test(data.roomId || '') ? data.roomId : '';
  const started = /^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$/.test(data.startedAt || '') ? data.startedAt : '';
  const result = { origin: location.origin, path, state, metrics, room_id: room, started_at: started };
  if (data.liveStatus === '4' && room) { result.historical = true; result.state = 'idle'; }
  if (path === '/dashboard/live/control' && state !== 'needs_login') {
    const today = window.__todayLiveRooms, now = Date.now();
    if (today && Array.isArray(today.rows) && Math.abs(now - today.fetched_at) < 30000) {
      result.order_snapshot = {
        at: new Date(today.fetched_at).toISOString(),
        rows: today.rows.filter(r => r && /^\d{5,40}$/.test(String(r.room_id)) && /^20\d{2}-\d{2}-\d{2} \d{2}:\d{2}$/.test(r.started_minute) &&
          typeof r.live === 'boolean' && Number.isSafeInteger(r.orders) && r.orders >= 0).slice(0, 50)
          .map(r => ({ room_id: String(r.room_id), started_minute: r.started_minute, live: r.live, orders: r.orders }))
      };
    }
  }
  if (path === '/screen/live/talent') {
    const config = document.getElementById('metricConfig');
    result.metric_config = { message: ((config && config.textContent) || '').trim().slice(0, 200) };
  }
  return JSON.stringify(result).length <= 65536 ? result : null;
})();
