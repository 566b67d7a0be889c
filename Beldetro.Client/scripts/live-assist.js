// Runs on the foreground live console (top frame only); installs window.BeldetroLiveAssist once:
// an overlay panel showing the context the client gives it (state, room, metrics) and a start
// button that presses the products' 讲解 buttons (#productList button.explain) in turn every few
// seconds until stopped. updateContext returns isRunning().
(() => {
  if (window !== window.top || window.BeldetroLiveAssist) return;
  const STATES = { live: '直播中', idle: '未开播 / 已结束', needs_login: '请先登录直播后台', unrecognized: '尚未确认直播状态', history: '历史场次', paused: '客户端采集已暂停' };
  let panel = null, timer = null, next = 0, seconds = 10, context = null, message = '设置好间隔后点击“开始讲解”。';
  const money = c => c == null ? '—' : '¥' + (c / 100).toFixed(2);
  const count = n => n == null ? '—' : String(n);
  const buttons = () => Array.from(document.querySelectorAll('#productList button.explain')).filter(b => !b.disabled);
  const render = () => {
    if (!panel) return;
    const m = (context && context.metrics) || {};
    panel.querySelector('.ctx').innerHTML = context
      ? `<div>状态：${STATES[context.state] || '—'}</div><div>房间：${context.room_id || '—'}</div>` +
        `<div>成交 ${money(m.cumulative_sales_cents)} · 订单 ${count(m.transaction_count)} · 在线 ${count(m.online_viewers)}</div>`
      : '<div>等待客户端读取页面…</div>';
    panel.querySelector('.every').textContent = '每 ' + seconds + ' 秒讲解下一个商品';
    panel.querySelector('[data-act=toggle]').textContent = timer ? '停止讲解' : '开始讲解';
    panel.querySelector('.msg').textContent = message;
  };
  const halt = reason => {
    if (timer) { clearInterval(timer); timer = null; }
    message = reason;
    render();
  };
  const step = () => {
    const list = buttons();
    if (!list.length) { halt('未找到可讲解的商品，已停止。'); return; }
    const button = list[next % list.length];
    next = (next + 1) % list.length;
    button.click();
    const title = button.closest('li') && button.closest('li').querySelector('.title');
    message = '已讲解：' + (title ? title.textContent : '第 ' + (next || list.length) + ' 个商品');
    render();
  };
  const start = () => {
    if (timer) return;
    if (context && context.state !== 'live') { message = '当前不是直播中，不能开始讲解。'; render(); return; }
    if (!buttons().length) { message = '未找到可讲解的商品。'; render(); return; }
    next = 0;
    timer = setInterval(step, seconds * 1000);
    step();
  };
  const build = () => {
    panel = document.createElement('div');
    panel.id = 'beldetro-live-assist';
    panel.innerHTML = `<style>#beldetro-live-assist{position:fixed;right:16px;bottom:16px;width:280px;z-index:2147483647;background:#fff;
border:1px solid #d0d7e2;border-radius:8px;box-shadow:0 6px 24px rgba(0,0,0,.18);font:13px/1.6 sans-serif;color:#1d2129}
#beldetro-live-assist .head{display:flex;justify-content:space-between;align-items:center;background:#3370ff;color:#fff;padding:6px 10px;border-radius:8px 8px 0 0}
#beldetro-live-assist .body{padding:8px 10px}#beldetro-live-assist button{cursor:pointer;margin:2px}#beldetro-live-assist .msg{color:#86909c;margin-top:4px}</style>
<div class="head"><b>直播助手</b><button data-act="hide" title="收起">×</button></div>
<div class="body"><div class="ctx"></div><div><button data-act="shorter">−</button><span class="every"></span><button data-act="longer">+</button></div>
<button data-act="toggle"></button><div class="msg"></div></div>`;
    panel.addEventListener('click', e => {
      const act = e.target.dataset && e.target.dataset.act;
      if (act === 'hide') api.hide();
      else if (act === 'toggle') timer ? halt('已手动停止讲解。') : start();
      else if (act === 'shorter' || act === 'longer') {
        seconds = Math.min(120, Math.max(5, seconds + (act === 'longer' ? 5 : -5)));
        if (timer) { clearInterval(timer); timer = setInterval(step, seconds * 1000); }
        render();
      }
    });
    document.body.appendChild(panel);
  };
  const api = window.BeldetroLiveAssist = {
    show() { if (!panel || !panel.isConnected) build(); panel.style.display = ''; render(); return true; },
    hide() { if (panel) panel.style.display = 'none'; return false; },
    stop(reason) { halt(reason == null ? '已停止讲解。' : String(reason)); return false; },
    isRunning() { return timer !== null; },
    updateContext(ctx) {
      context = ctx && typeof ctx === 'object' ? ctx : null;
      if (timer && context && ['idle', 'history', 'needs_login', 'paused'].includes(context.state))
        halt('直播状态为“' + STATES[context.state] + '”，已停止讲解。');
      render();
      return timer !== null;
    }
  };
})();
