/*
 * Package Bank's page in the game's web UI: the HUD button, the bank panel, and the Bank and Pack
 * up entries for the build shop's rows and the click menu. The plug-in drives it through
 * window.__slpkgbank and gives it its words as window.__slpkgbankWords; every pressing goes back
 * to the game through the web UI's bridge, window.postToGame, as "slmod|packagebank|<what>".
 */
(function () {
  'use strict';

  var PREFIX = 'slmod|packagebank|';
  var view = null;
  var filter = null;
  var isOpen = false;

  function say(key) {
    var words = window.__slpkgbankWords || {};
    var text = words[key] == null ? key : String(words[key]);
    for (var i = 1; i < arguments.length; i++) text = text.split('{' + (i - 1) + '}').join(String(arguments[i]));
    return text;
  }

  function post(what) {
    if (typeof window.postToGame === 'function') window.postToGame(PREFIX + what);
  }

  function el(tag, cls, text) {
    var node = document.createElement(tag);
    if (cls) node.className = cls;
    if (text != null) node.textContent = text;
    return node;
  }

  // A button that posts its message, or a disabled one that says why not.
  function button(label, what, why, whyText) {
    var node = el('button', 'pb-btn', label);
    if (why) {
      node.disabled = true;
      node.title = whyText || say(why);
      node.appendChild(el('span', 'pb-why', whyText || say(why)));
    } else {
      node.onclick = function () { post(what); };
    }
    return node;
  }

  var style = el('style');
  style.textContent =
    '#pb-hud{position:fixed;right:16px;bottom:16px;z-index:9000;display:none}' +
    '#pb-panel{position:fixed;left:50%;top:50%;transform:translate(-50%,-50%);width:640px;max-height:80vh;overflow:auto;' +
    'z-index:9001;display:none;background:#23201c;color:#eee;font:14px sans-serif;border:1px solid #776;padding:12px}' +
    '#pb-entries{position:fixed;left:16px;bottom:16px;z-index:9000;display:none;background:#23201c;color:#eee;padding:8px;font:14px sans-serif}' +
    '.pb-btn{margin:2px 4px;padding:3px 10px}.pb-why{display:block;font-size:11px;color:#d99}' +
    '.pb-row{display:flex;align-items:center;gap:8px;padding:3px 0;border-bottom:1px solid #443}.pb-row img{width:24px;height:24px}' +
    '.pb-name{flex:1}.pb-tag{font-size:11px;color:#cc9}.pb-shelf{display:inline-block;margin:4px;padding:4px 8px;border:1px solid #665;cursor:pointer}' +
    '.pb-shelf.pb-on{background:#554}.pb-full{color:#e88}.pb-note{color:#cc9;margin:4px 0}.pb-head{display:flex;justify-content:space-between}';
  document.head.appendChild(style);

  var hud = el('div');
  hud.id = 'pb-hud';
  var hudButton = el('button', 'pb-btn');
  hudButton.onclick = function () { post('toggle'); };
  hud.appendChild(hudButton);
  var panel = el('div');
  panel.id = 'pb-panel';
  var entries = el('div');
  entries.id = 'pb-entries';
  document.body.appendChild(hud);
  document.body.appendChild(panel);
  document.body.appendChild(entries);

  function sizeOf(item) {
    return filter === null || item.size === filter;
  }

  function row(item, action) {
    var line = el('div', 'pb-row');
    if (item.icon) {
      var icon = el('img');
      icon.src = item.icon;
      line.appendChild(icon);
    }
    line.appendChild(el('span', 'pb-name', item.name));
    if (item.looted) line.appendChild(el('span', 'pb-tag', say('noRefund')));
    line.appendChild(action);
    return line;
  }

  function section(list, title, empty, hint, draw) {
    panel.appendChild(el('h3', null, title));
    var shown = list.filter(sizeOf);
    if (list.length === 0) {
      panel.appendChild(el('div', null, say(empty)));
      panel.appendChild(el('div', 'pb-note', say(hint)));
    } else if (shown.length === 0) {
      panel.appendChild(el('div', null, say('emptyShelf', say(filter))));
    }
    shown.forEach(function (item) { panel.appendChild(draw(item)); });
  }

  function draw() {
    panel.textContent = '';
    if (!view) return;
    hudButton.textContent = say('title');
    var head = el('div', 'pb-head');
    head.appendChild(el('h2', null, say('title')));
    var close = el('button', 'pb-btn', '\u00d7');
    close.onclick = function () { post('close'); };
    head.appendChild(close);
    panel.appendChild(head);
    panel.appendChild(el('div', null, say('tip')));
    panel.appendChild(el('div', null, say('counts', view.home.length, view.bank.length)));
    panel.appendChild(el('div', null, view.spots === 1 ? say('spotFree') : say('spotsFree', view.spots)));

    var shelves = el('div');
    view.sizes.forEach(function (size) {
      var full = size.cap !== null && size.used >= size.cap;
      var shelf = el('span', 'pb-shelf' + (filter === size.key ? ' pb-on' : ''),
        say(size.key) + ': ' + (size.cap === null ? size.used + ' (' + say('noLimit') + ')' : size.used + ' / ' + size.cap));
      if (full) shelf.appendChild(el('span', 'pb-full', ' ' + say('shelfFull')));
      shelf.onclick = function () { filter = filter === size.key ? null : size.key; draw(); };
      shelves.appendChild(shelf);
    });
    panel.appendChild(shelves);
    if (filter !== null) {
      var showing = el('div', 'pb-note', say('showing', say(filter)) + ' ');
      var all = el('button', 'pb-btn', say('showAll'));
      all.onclick = function () { filter = null; draw(); };
      showing.appendChild(all);
      panel.appendChild(showing);
    }

    section(view.home, filter === null ? say('inYard') : say('inYard') + ' \u00b7 ' + say(filter), 'emptyHome', 'emptyHomeHint',
      function (item) { return row(item, button(say('bank'), 'store|' + item.id, item.why)); });
    section(view.bank, filter === null ? say('inBank', view.bank.length) : say('inBankTitle'), 'emptyBank', 'emptyBankHint',
      function (item) { return row(item, button(say('takeOut'), 'takeout|' + item.slot, view.takeWhy)); });
    if (view.takeWhy === 'noSpot' && view.bank.length > 0) panel.appendChild(el('div', 'pb-note', say('noSpotNote')));
    panel.appendChild(el('div', 'pb-note', say('escClose')));
  }

  // The Bank entries of the build shop's rows and the click menu's Bank and Pack up entries.
  function drawEntries(shop) {
    entries.textContent = '';
    if (shop && shop.shop) {
      shop.shop.forEach(function (item) {
        entries.appendChild(button(say('bank') + ' ' + (item.index + 1), 'bank|' + item.index, item.why));
      });
    }
    if (shop && shop.menu) entries.appendChild(button(say('bank'), 'menubank', shop.menu.why));
    if (shop && shop.pack) {
      var pack = shop.pack;
      entries.appendChild(button(say('packUp'), 'menupack', pack.why, pack.why === 'blocked' ? pack.reason : null));
      if (pack.intoBank) entries.appendChild(el('div', 'pb-note', say('packToBank')));
      if (pack.story) entries.appendChild(el('div', 'pb-note', say('storyWarn')));
    }
    entries.style.display = entries.childNodes.length > 0 ? 'block' : 'none';
  }

  window.__slpkgbank = {
    live: function (isLive) {
      hudButton.textContent = say('title');
      hud.style.display = isLive ? 'block' : 'none';
    },
    open: function (data) {
      view = data;
      isOpen = true;
      draw();
      panel.style.display = 'block';
    },
    setData: function (data) {
      view = data;
      if (isOpen) draw();
    },
    close: function () {
      isOpen = false;
      panel.style.display = 'none';
    },
    shop: drawEntries
  };

  post('ready');
})();
