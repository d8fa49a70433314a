// The exam paper's behaviour: answers, flags, scrolling, scratch pen, Vietnamese typing.
(function () {
  function post(q, extra) { extra.q = q; window.__post(extra); }
  function box(q) { return document.getElementById('q' + q); }

  window.__choice = function (el, q) {
    if (el.type === 'radio') return post(q, { v: +el.value });
    var ids = [];
    box(q).querySelectorAll('input[name="o' + q + '"]:checked').forEach(function (i) { ids.push(i.value); });
    post(q, { v: ids.join(',') });
  };
  window.__yesNo = function (q) {
    var map = {};
    box(q).querySelectorAll('.yn input:checked').forEach(function (i) { map[i.dataset.s] = i.value; });
    post(q, { v: map });
  };
  window.__move = function (btn, dir, q) {
    var li = btn.parentNode, list = li.parentNode;
    if (dir < 0 && li.previousElementSibling) list.insertBefore(li, li.previousElementSibling);
    else if (dir > 0 && li.nextElementSibling) list.insertBefore(li.nextElementSibling, li);
    var ids = [];
    list.querySelectorAll('li').forEach(function (i) { ids.push(i.dataset.o); });
    post(q, { v: ids.join(',') });
  };
  var timers = {};
  window.__text = function (el, q) {
    clearTimeout(timers[q]);
    timers[q] = setTimeout(function () { post(q, { v: el.value }); }, 300);
  };
  window.__flag = function (btn, q) { post(q, { f: btn.classList.toggle('on') }); };
  window.__scrollToQ = function (q) {
    var el = box(q);
    if (!el) return;
    el.scrollIntoView({ block: 'start' });
    document.querySelectorAll('.q.cur').forEach(function (c) { c.classList.remove('cur'); });
    el.classList.add('cur');
  };

  // Scratch pen: a canvas over the whole page; Esc or the bar's ✕ closes it, ⌫ wipes it.
  var canvas, ctx, bar, drawing = false;
  window.__setDraw = function (on) {
    if (!canvas) {
      canvas = document.createElement('canvas'); canvas.id = '__draw';
      bar = document.createElement('div'); bar.id = '__drawbar';
      bar.innerHTML = '<button type="button">&#9003;</button><button type="button">&#10005;</button>';
      bar.children[0].onclick = function () { ctx.clearRect(0, 0, canvas.width, canvas.height); };
      bar.children[1].onclick = function () { window.__setDraw(false); };
      document.body.appendChild(canvas); document.body.appendChild(bar);
      canvas.width = document.documentElement.scrollWidth; canvas.height = document.documentElement.scrollHeight;
      ctx = canvas.getContext('2d'); ctx.strokeStyle = '#dc2626'; ctx.lineWidth = 2; ctx.lineCap = 'round';
      canvas.onpointerdown = function (e) { drawing = true; ctx.beginPath(); ctx.moveTo(e.pageX, e.pageY); };
      canvas.onpointermove = function (e) { if (drawing) { ctx.lineTo(e.pageX, e.pageY); ctx.stroke(); } };
      canvas.onpointerup = canvas.onpointerleave = function () { drawing = false; };
    }
    canvas.style.display = bar.style.display = on ? 'block' : 'none';
  };
  document.addEventListener('keydown', function (e) { if (e.key === 'Escape' && canvas) window.__setDraw(false); });

  // Vietnamese typing in text answers: mode 0 off, 1 TELEX, 2 VNI. A key that shapes the word
  // before the caret replaces that word; pressing the same key again undoes it and types the key.
  var ROWS = ['aáàảãạ', 'ăắằẳẵặ', 'âấầẩẫậ', 'eéèẻẽẹ', 'êếềểễệ', 'iíìỉĩị', 'oóòỏõọ', 'ôốồổỗộ', 'ơớờởỡợ', 'uúùủũụ', 'ưứừửữự', 'yýỳỷỹỵ'];
  var TONE = { telex: { s: 1, f: 2, r: 3, x: 4, j: 5, z: 0 }, vni: { 1: 1, 2: 2, 3: 3, 4: 4, 5: 5, 0: 0 } };
  // Shape keys: which plain letters they turn into which.
  var SHAPE = {
    telex: { a: { a: 'â' }, e: { e: 'ê' }, o: { o: 'ô' }, w: { a: 'ă', o: 'ơ', u: 'ư' }, d: { d: 'đ' } },
    vni: { 6: { a: 'â', e: 'ê', o: 'ô' }, 7: { o: 'ơ', u: 'ư' }, 8: { a: 'ă' }, 9: { d: 'đ' } }
  };
  var mode = 0;
  function split(ch) {
    var lo = ch.toLowerCase();
    for (var r = 0; r < ROWS.length; r++) { var t = ROWS[r].indexOf(lo); if (t >= 0) return { b: ROWS[r][0], t: t, up: ch !== lo }; }
    return null;
  }
  function join(b, t, up) {
    var row = ROWS.filter(function (r) { return r[0] === b; })[0], c = row ? row[t] : b;
    return up ? c.toUpperCase() : c;
  }
  function plain(b) { return { 'ă': 'a', 'â': 'a', 'ê': 'e', 'ô': 'o', 'ơ': 'o', 'ư': 'u' }[b] || b; }
  // Index of the vowel that carries the tone in word w, or -1.
  function toneAt(w) {
    var v = [];
    for (var i = 0; i < w.length; i++) if (split(w[i])) v.push(i);
    if (!v.length) return -1;
    var lw = w.toLowerCase();
    if ((lw[0] === 'q' && lw[1] === 'u') || (lw[0] === 'g' && lw[1] === 'i' && v.length > 1)) v.shift();
    if (!v.length) return -1;
    for (var k = v.length - 1; k >= 0; k--) if ('ăâêôơư'.indexOf(split(w[v[k]]).b) >= 0) return v[k];
    if (v.length === 1) return v[0];
    var last = v[v.length - 1];
    return last < w.length - 1 || /oa|oe|uy/.test(lw.substr(v[v.length - 2], 2)) ? last : v[v.length - 2];
  }
  function applyKey(w, key) {
    var set = mode === 1 ? 'telex' : 'vni', k = key.toLowerCase();
    if (k in TONE[set]) {
      var at = toneAt(w);
      if (at < 0) return null;
      var s = split(w[at]), t = TONE[set][k];
      if (s.t === t) return t ? w.slice(0, at) + join(s.b, 0, s.up) + w.slice(at + 1) + key : null;
      return w.slice(0, at) + join(s.b, t, s.up) + w.slice(at + 1);
    }
    var map = SHAPE[set][k];
    if (!map) return null;
    for (var i = w.length - 1; i >= 0; i--) {
      var lo = w[i].toLowerCase();
      if (lo === 'đ' && map.d) return w.slice(0, i) + (w[i] === 'Đ' ? 'D' : 'd') + w.slice(i + 1) + key;
      if (map[lo] === 'đ') return w.slice(0, i) + (w[i] === 'D' ? 'Đ' : 'đ') + w.slice(i + 1);
      var sp = split(w[i]);
      if (!sp) continue;
      var base = plain(sp.b);
      if (map[base] === sp.b) return w.slice(0, i) + join(base, sp.t, sp.up) + w.slice(i + 1) + key;
      if (map[base]) {
        var out = w.slice(0, i) + join(map[base], sp.t, sp.up) + w.slice(i + 1);
        // "uo" + w/7 gives "ươ" together.
        if (map[base] === 'ơ' && i > 0 && plain((split(w[i - 1]) || {}).b) === 'u')
          out = out.slice(0, i - 1) + join('ư', split(w[i - 1]).t, split(w[i - 1]).up) + out.slice(i);
        return out;
      }
    }
    return null;
  }
  document.addEventListener('keydown', function (e) {
    var el = e.target;
    if (!mode || e.ctrlKey || e.altKey || e.metaKey || e.key.length !== 1 || !el.classList || !el.classList.contains('txt')) return;
    var end = el.selectionStart, start = end;
    if (end !== el.selectionEnd) return;
    while (start > 0 && /[a-zA-Z\u00C0-\u024F\u1E00-\u1EFF]/.test(el.value[start - 1])) start--;
    var word = el.value.slice(start, end), out = word && applyKey(word, e.key);
    if (!out) return;
    e.preventDefault();
    el.value = el.value.slice(0, start) + out + el.value.slice(end);
    el.selectionStart = el.selectionEnd = start + out.length;
    el.dispatchEvent(new Event('input'));
  });
  window.VietnameseIME = { setMode: function (n) { mode = n === 1 || n === 2 ? n : 0; } };
})();
