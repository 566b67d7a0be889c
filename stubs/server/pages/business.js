// Stand-in business pages (replaces the workbench web app's front end): shared helpers and style.
const $ = s => document.querySelector(s);
const esc = s => String(s ?? '').replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c]));
const DEPARTMENTS = { ecommerce: '电商直播', production: '生产' };
async function currentUser() {
  const r = await fetch('/api/auth/status', { cache: 'no-store' });
  return (await r.json()).user;
}
function topbar(user) {
  const bar = document.createElement('div');
  bar.className = 'topbar';
  bar.innerHTML = '<b>云木工作台</b><span>' + (user
    ? esc(user.name) + '（' + (user.account_departments || []).map(d => DEPARTMENTS[d] || d).join('、') + '） <button id="logout">退出登录</button>'
    : '<a href="/departments.html">登录</a>') + '</span>';
  const out = bar.querySelector('#logout');
  if (out) out.onclick = async () => { await fetch('/api/auth/logout', { method: 'POST' }); location.href = '/departments.html'; };
  return bar;
}
document.head.insertAdjacentHTML('beforeend', `<style>
body{margin:0;font:14px/1.6 "WenQuanYi Zen Hei",sans-serif;color:#223;background:#f4f6f9}
.app{display:flex;min-height:100vh}.sidebar{width:170px;background:#1f2d3d;color:#fff;padding:16px;display:flex;flex-direction:column;gap:8px}
.sidebar a{color:#cfe0f5}main{flex:1;padding:20px 28px}.topbar{display:flex;justify-content:space-between;align-items:center;background:#fff;padding:10px 16px;border-radius:6px;margin-bottom:12px}
.page-heading{margin:6px 0 14px;font-size:22px}section,form{background:#fff;border-radius:6px;padding:16px;margin-bottom:14px}
label{display:block;margin:8px 0}input{margin-left:8px;padding:4px 6px}button{padding:5px 14px;cursor:pointer}.error{color:#c0392b}
pre{background:#f0f2f5;padding:10px;white-space:pre-wrap;word-break:break-all;max-height:320px;overflow:auto}.links li{margin:6px 0}
</style>`);
