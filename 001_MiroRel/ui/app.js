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

show('start');
call('init').then(function (r) { apply(r); if (window.onStart) window.onStart(); });
