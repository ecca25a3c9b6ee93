// La pantalla de carga del juego: LoadingScreen.Script pone los textos (__STRINGS__) y las imágenes (__ART__).
(function () {
  if (location.protocol === 'file:') return;
  var S = __STRINGS__, A = __ART__;
  document.addEventListener('DOMContentLoaded', function () {
    var box = document.createElement('div');
    box.id = 'brl-loading';
    box.style.cssText = 'position:fixed;inset:0;z-index:99999;display:flex;flex-direction:column;align-items:center;justify-content:center;'
      + 'background:#0b0f19 url(' + A.group + ') center/cover;color:#f8e7c0;font:18px sans-serif;transition:opacity .5s';
    var title = document.createElement('h1'), pct = document.createElement('p'), tip = document.createElement('p'), img = document.createElement('img');
    title.textContent = S.title;
    pct.textContent = S.pct;
    tip.textContent = S.tipLabel + ': ' + S.tips[Math.floor(Math.random() * S.tips.length)];
    img.src = A.popup;
    [img, title, pct, tip].forEach(function (el) { box.appendChild(el); });
    document.body.appendChild(box);
    window.addEventListener('load', function () {
      setTimeout(function () { box.style.opacity = '0'; setTimeout(function () { box.remove(); }, 600); }, 800);
    });
  });
})();
