'use strict';
// La página del launcher. Sólo habla con la ventana: {id, cmd, ...} de ida, {id, result} o {event} de vuelta.
var webview = window.chrome.webview;
var seq = 0, waiting = {}, texts = {}, info = {};

function call(cmd, args) {
  return new Promise(function (resolve) {
    var id = ++seq;
    waiting[id] = resolve;
    webview.postMessage(Object.assign({ id: id, cmd: cmd }, args || {}));
  });
}

webview.addEventListener('message', function (e) {
  var m = e.data;
  if (m.id && waiting[m.id]) { waiting[m.id](m.result); delete waiting[m.id]; }
  else if (m.event && window.onHostEvent) window.onHostEvent(m);
});

function t(key, args) {
  var s = texts[key] || key;
  for (var k in args || {}) s = s.split('{' + k + '}').join(args[k]);
  return s;
}

function $(sel) { return document.querySelector(sel); }

function show(name) {
  document.querySelectorAll('section[data-screen]').forEach(function (s) { s.classList.toggle('on', s.dataset.screen === name); });
}

function toast(text, kind) {
  var el = $('#toast');
  el.textContent = text;
  el.className = kind || '';
  el.hidden = !text;
  clearTimeout(toast.timer);
  if (text) toast.timer = setTimeout(function () { el.hidden = true; }, 6000);
}

// Un resultado del núcleo: ok, o error y message, que se muestra.
function failed(r) {
  if (r && r.ok) return false;
  toast(r && r.message ? r.message : t('native.generic'));
  return true;
}

function apply(r) {
  info = r;
  texts = r.texts;
  document.documentElement.lang = r.language;
  $('#version').textContent = 'v' + r.version;
  document.querySelectorAll('[data-t]').forEach(function (el) { el.textContent = t(el.dataset.t); });
  document.querySelectorAll('[data-ph]').forEach(function (el) { el.placeholder = t(el.dataset.ph); });
  var list = $('#lang-list');
  list.innerHTML = '';
  r.languages.forEach(function (l) {
    var li = document.createElement('li');
    li.textContent = l.name;
    li.className = l.tag === r.language ? 'on' : '';
    li.onclick = function () { list.hidden = true; call('language', { lang: l.tag }).then(apply); };
    list.appendChild(li);
    if (l.tag === r.language) $('#lang-button').textContent = l.flag.toUpperCase() + ' · ' + l.name;
  });
  if (window.onTexts) window.onTexts();
}

$('#lang-button').onclick = function () { $('#lang-list').hidden = !$('#lang-list').hidden; };
document.querySelectorAll('[data-cmd]').forEach(function (b) { b.onclick = function () { call(b.dataset.cmd); }; });
document.addEventListener('click', function (e) {
  var a = e.target.closest('a[href^="http"]');
  if (a) { e.preventDefault(); call('open', { url: a.href }); }
});

// ======================================================================= la cuenta ====

var account = null;

function val(id) { return $(id).value; }

// Lo que devuelve una orden que abre la cuenta: la cuenta, o el paso del nombre.
function entered(r) {
  if (failed(r)) return;
  account = r.account;
  if (account && account.name_chosen === false) {
    $('#setup-password-row').hidden = account.has_password !== false;
    $('#name-hint').textContent = '';
    show('name');
    return;
  }
  showHome(r);
}

function showHome(r) {
  $('#account-name').textContent = account.name;
  $('#account-email').textContent = account.email;
  var ban = $('#ban');
  ban.hidden = !r.banned;
  if (r.banned) ban.textContent = t('ui.banned', { until: r.banned.until || '—', reason: r.banned.reason || '—' });
  var body = $('#characters tbody');
  body.innerHTML = '';
  (r.characters || []).forEach(function (c) {
    var tr = document.createElement('tr');
    [c.name, c.class_title || c.class_name, t('ui.level_of', { level: c.level, max: c.max_level }), '#' + c.costume_id].forEach(function (v) {
      var td = document.createElement('td'); td.textContent = v; tr.appendChild(td);
    });
    body.appendChild(tr);
  });
  show('home');
  call('channels').then(function (c) {
    $('#channels').textContent = !c.ok ? c.message : !c.enabled ? t('ui.channels_off')
      : t('ui.channels') + ' ' + c.channels.map(function (ch) { return (ch.id === c.current ? '▶ ' : '') + ch.name; }).join(' · ');
  });
  call('options').then(function (o) {
    $('#options').hidden = !o.ok && o.unsupported;
    if (!o.ok) { if (!o.unsupported) failed(o); return; }
    shownOptions = o.options;
    document.querySelectorAll('[data-opt]').forEach(function (el) {
      var v = o.options[el.dataset.opt];
      if (el.type === 'checkbox') el.checked = v === 1; else if (v !== undefined) el.value = v;
    });
    document.querySelectorAll('#keys input').forEach(function (el, i) { el.value = o.options.keys.split(',')[i]; });
  });
}

var shownOptions = {};

function readOptions() {
  var o = {};
  document.querySelectorAll('[data-opt]').forEach(function (el) {
    var v = el.type === 'checkbox' ? (el.checked ? 1 : 0) : el.value;
    if (el.tagName !== 'SELECT' || el.dataset.opt === 'camera_zoom') v = Number(v);
    if (String(v) !== String(shownOptions[el.dataset.opt])) o[el.dataset.opt] = v;
  });
  var keys = Array.prototype.map.call(document.querySelectorAll('#keys input'), function (el) { return el.value.trim(); }).join(',');
  if (keys !== shownOptions.keys) o.keys = keys;
  return o;
}

function restore() {
  show('start');
  call('restore').then(function (r) {
    if (r.ok) return entered(r);
    if (r.error === 'network' || r.error === 'update_required') {
      $('#offline-text').textContent = r.message + (r.email_hint ? ' (' + r.email_hint + ')' : '');
      return show('offline');
    }
    if (r.error !== 'no_session') toast(r.message);
    show('login');
  });
}

window.onStart = function () {
  var zoom = document.querySelector('[data-opt=camera_zoom]');
  for (var z = 60; z <= 150; z += 10) zoom.add(new Option(z + '%', z));
  ['skill1', 'skill2', 'skill3', 'skill4', 'slot1', 'slot2', 'slot3', 'slot4', 'slot5'].forEach(function (a) {
    var l = document.createElement('label'), s = document.createElement('span'), i = document.createElement('input');
    s.dataset.t = 'opt.' + a; s.textContent = t('opt.' + a); i.size = 6;
    l.appendChild(s); l.appendChild(i); $('#keys').appendChild(l);
  });
  $('#google').hidden = !info.google;
  restore();
};

$('#retry').onclick = restore;
$('#offline-login').onclick = function () { show('login'); };
$('#login').onclick = function () {
  call('login', { email: val('#login-email'), password: val('#login-password') }).then(function (r) {
    if (r.ok && r.needs_code) {
      $('#code-text').textContent = t('ui.code_sent', { email: r.email, minutes: Math.round(r.expires_in / 60) });
      return show('code');
    }
    if (!r.ok && r.attempts_left !== undefined) r.message += ' ' + t('ui.attempts_left', { n: r.attempts_left });
    if (!r.ok && r.retry_after !== undefined) r.message += ' ' + t('ui.retry_after', { s: r.retry_after });
    if (!r.ok && r.error === 'banned') r.message += ' ' + t('ui.banned', { until: r.until || '—', reason: r.reason || '—' });
    entered(r);
  });
};
$('#google').onclick = function () {
  $('#google-cancel').hidden = false;
  call('google').then(function (r) { $('#google-cancel').hidden = true; entered(r); });
};
$('#google-cancel').onclick = function () { call('google_cancel'); };
$('#verify').onclick = function () {
  call('verify', { code: val('#code') }).then(function (r) {
    if (!r.ok && r.expired) r.message += ' ' + t('ui.code_expired');
    else if (!r.ok && r.attempts_left !== undefined) r.message += ' ' + t('ui.attempts_left', { n: r.attempts_left });
    entered(r);
  });
};
$('#resend').onclick = function () {
  call('resend').then(function (r) { if (!failed(r)) toast(t('ui.code_sent', { email: r.email, minutes: Math.round(r.expires_in / 60) }), 'info'); });
};
$('#change-email').onclick = function () { call('change_email').then(function () { show('login'); }); };
$('#forgot').onclick = function (e) { e.preventDefault(); $('#reset-email').value = val('#login-email'); show('reset'); };
$('#reset-start').onclick = function () {
  call('reset_start', { email: val('#reset-email') }).then(function (r) { if (!failed(r)) toast(t('ui.code_sent', { email: r.email, minutes: 10 }), 'info'); });
};
$('#reset-finish').onclick = function () { call('reset_finish', { code: val('#reset-code'), password: val('#reset-password') }).then(entered); };
$('#reset-back').onclick = function () { show('login'); };
$('#name').oninput = function () {
  clearTimeout(this.timer);
  this.timer = setTimeout(function () {
    call('name_check', { name: val('#name') }).then(function (r) {
      if (failed(r)) return;
      $('#name-hint').textContent = r.available ? t('ui.name_free') : t(r.reason === 'invalid' ? 'native.invalid_name' : 'ui.name_taken');
    });
  }, 300);
};
$('#setup').onclick = function () { call('setup', { name: val('#name'), password: val('#setup-password') }).then(entered); };
$('#options-save').onclick = function () {
  call('options_set', { options: readOptions() }).then(function (r) {
    if (!r.ok && r.option) r.message += ' (' + t('opt.' + r.option) + ')';
    if (failed(r)) return;
    shownOptions = r.options;
    toast(t('ui.saved'), 'info');
  });
};
document.querySelectorAll('.logout').forEach(function (b) { b.onclick = function () { call('logout').then(function () { account = null; show('login'); }); }; });

show('start');
call('init').then(function (r) { apply(r); if (window.onStart) window.onStart(); });
