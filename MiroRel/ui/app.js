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
  $('#play').disabled = false;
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
      $('#offline-title').textContent = t(r.error === 'network' ? 'ui.offline' : 'ui.update_title');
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
  startUpdate();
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
document.querySelectorAll('.logout').forEach(function (b) { b.onclick = function () { call('logout').then(function () { account = null; $('#play').disabled = true; show('login'); }); }; });

// ======================================================================== el juego ====

function mb(n) { return (n / 1048576).toFixed(1) + ' MB'; }

window.onHostEvent = function (e) {
  if (e.event === 'toast') return toast(e.message);
  if (e.event !== 'progress') return;
  var bar = $('#game-progress');
  bar.hidden = e.Phase === 'done';
  bar.value = e.Total ? e.Done / e.Total : 0;
  var text = t('ui.phase_' + e.Phase, { version: e.Version || '' });
  if (e.FileCount) text += ' · ' + t('ui.file_of', { n: e.FileIndex, count: e.FileCount });
  if (e.Total && e.Phase !== 'done') text += ' · ' + mb(e.Done) + ' / ' + mb(e.Total);
  if (e.Steps === 2) text += ' · ' + t('ui.step_of', { n: e.Step, count: 2 });
  $('#game-status').textContent = text;
};

// El resultado de actualizar, reparar o cambiar de calidad.
function outcome(o) {
  if (o.ok === false) return failed(o);
  $('#game-progress').hidden = true;
  var text = o.Kind === 'Failed' ? o.Message : t('ui.kind_' + o.Kind, { version: o.NewVersion || '', build: (o.Build || '').slice(0, 8), game: o.GameVersion || '' });
  if (o.Kind === 'Failed' && o.HasInstalledBuild && !o.LauncherTooOld) text += ' ' + t('ui.plays_cached');
  if (o.Checked) text += ' ' + t('ui.repaired', { checked: o.Checked, repaired: o.Repaired });
  if (o.SkippedVersion) text += ' ' + t('ui.update_skipped', { version: o.SkippedVersion });
  if (o.TierUnavailable) text += ' ' + t('native.quality_unavailable', { tier: o.TierUnavailable });
  if (o.TierFallback) text += ' ' + t('ui.fallback', { tier: o.TierFallback.Tier, reason: o.TierFallback.Reason });
  $('#game-status').textContent = text;
  if (o.Kind === 'Failed') toast(o.Message);
  tiers();
}

function tiers() {
  call('tiers').then(function (list) {
    var sel = $('#tier');
    sel.innerHTML = '';
    list.forEach(function (x) {
      var state = !x.available ? t('ui.tier_off') : x.installed ? t('ui.tier_installed', { size: x.size }) : t('ui.tier_missing', { size: x.missing || x.size });
      var o = new Option(x.name + ' (' + state + ')', x.id);
      o.disabled = !x.available && !x.installed;
      sel.add(o);
      if (x.chosen) sel.value = x.id;
    });
  });
}

function busy(p) {
  document.querySelectorAll('.gamebar button:not(#music-toggle):not(#play)').forEach(function (b) { b.dataset.was = b.disabled; b.disabled = true; });
  return p.then(function (r) {
    document.querySelectorAll('.gamebar button:not(#music-toggle):not(#play)').forEach(function (b) { b.disabled = b.dataset.was === 'true'; });
    return r;
  });
}

$('#update').onclick = function () { busy(call('update')).then(outcome); };
$('#repair').onclick = function () { busy(call('repair')).then(outcome); };
$('#tier').onchange = function () { busy(call('tier', { tier: $('#tier').value })).then(outcome); };
$('#check').onclick = function () {
  call('check').then(function (c) {
    if (!c.Ok) return toast(c.Message);
    var text = c.GameUpdate ? t('ui.check_game', { files: c.DownloadFiles, size: mb(c.DownloadBytes) }) : t('ui.check_none');
    if (c.LauncherUpdate) text += ' ' + t('ui.check_launcher', { version: c.LauncherVersion });
    if (c.LauncherTooOld) text += ' ' + t('native.update_required');
    $('#game-status').textContent = text;
  });
};
$('#clear').onclick = function () {
  call('clear_cache').then(function (r) { if (!failed(r)) { $('#game-status').textContent = t('ui.cleared', { size: r.freed }); tiers(); } });
};

var audio = $('#audio');
function track(id) { audio.src = 'music/' + id + '.wav'; }
$('#track').onchange = function () { track($('#track').value); audio.play(); call('music', { track: $('#track').value }); };
$('#music-toggle').onclick = function () { if (audio.paused) audio.play(); else audio.pause(); };
$('#play').onclick = function () {
  var playing = !audio.paused;
  busy(call('play', {
    track: playing ? $('#track').value : null,
    position_ms: Math.round(audio.currentTime * 1000), length_ms: Math.round((audio.duration || 0) * 1000)
  })).then(failed);
};

// La actualización al arrancar, una vez que la página está lista.
function startUpdate() {
  var u = info.update;
  if (info.update_failed) toast(t('ui.update_failed', { version: info.update_failed }));
  if (info.fallback) toast(t('ui.fallback', { tier: info.fallback.Tier, reason: info.fallback.Reason }));
  if (info.settings.music_last) $('#track').value = info.settings.music_last;
  track($('#track').value);
  if (u) return outcome(u);
  busy(call('update')).then(outcome);
}

show('start');
call('init').then(function (r) { apply(r); if (window.onStart) window.onStart(); });
