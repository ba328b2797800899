// booth-api.js: the page's side of the GalnoRel booth API, version 1.
//
// A Custom Code page works the booth only through window.booth. Every call returns a Promise.
// On the booth each call is posted to the program as { id, cmd, args }, and the program answers
// { id, ok: true, result } or { id, ok: false, error }; while the live view is on it also posts
// { frame: "data:image/jpeg;base64,..." }. A page error is reported by the host's own listener.
// In Studio's "Try it" (window.__vbPretend) the calls are answered here from
// window.__vbPretendInfo, so nothing is printed, charged or sent, and every call is reported
// back as { boothLog: { time, cmd, args, outcome, detail } }.
(function () {
  'use strict';
  if (window.booth) return; // loaded by the page and by the host: once is enough

  var host = window.chrome && window.chrome.webview;
  var pretend = !!window.__vbPretend;
  var info = window.__vbPretendInfo || {};
  var liveImage = null;
  var pending = {};
  var nextId = 1;
  var maxCopies = 10;

  function report(cmd, args, outcome, detail) {
    if (!host) return;
    host.postMessage({ boothLog: { time: new Date().toLocaleTimeString(), cmd: cmd, args: args === undefined ? null : args, outcome: outcome, detail: detail || '' } });
  }

  // ---- on the booth -------------------------------------------------------------------------

  function send(cmd, args) {
    if (!host) return Promise.reject(new Error('This page is not running on a booth'));
    return new Promise(function (resolve, reject) {
      var id = nextId++;
      pending[id] = { resolve: resolve, reject: reject };
      host.postMessage({ id: id, cmd: cmd, args: args || {} });
    });
  }

  if (host && !pretend) {
    host.addEventListener('message', function (e) {
      var m = e.data;
      if (!m) return;
      if (m.frame !== undefined) { if (liveImage) liveImage.src = m.frame; return; }
      var waiting = pending[m.id];
      if (!waiting) return;
      delete pending[m.id];
      if (m.ok) waiting.resolve(m.result);
      else waiting.reject(new Error(m.error || 'The booth could not do that'));
    });
  }

  // ---- the pretend booth in Studio ----------------------------------------------------------

  var state = { photos: [], values: {}, design: null, filter: 'none', aiLook: null };
  var key;
  for (key in (info.values || {})) state.values[clean(key)] = String(info.values[key]);

  function list(items) { return items.length === 0 ? '(none)' : items.join(', '); }
  function ids(items) { return (items || []).map(function (x) { return x.id; }); }
  function find(items, id) { return (items || []).filter(function (x) { return x.id === id; })[0]; }
  // The way the booth cleans a value's name: lower case, letters, digits and underscores.
  function clean(name) { return String(name == null ? '' : name).trim().toLowerCase().replace(/[^a-z0-9]+/g, '_').replace(/^_+|_+$/g, ''); }
  function isWhole(n) { return typeof n === 'number' && isFinite(n) && Math.floor(n) === n; }

  function svg(width, height, body) {
    return 'data:image/svg+xml;charset=utf-8,' + encodeURIComponent(
      '<svg xmlns="http://www.w3.org/2000/svg" width="' + width + '" height="' + height + '" viewBox="0 0 ' + width + ' ' + height + '">' + body + '</svg>');
  }
  function photo(number) {
    var hue = (number * 67) % 360;
    return svg(600, 400, '<rect width="600" height="400" fill="hsl(' + hue + ',45%,55%)"/>' +
      '<circle cx="300" cy="170" r="70" fill="rgba(255,255,255,.55)"/><rect x="190" y="250" width="220" height="150" rx="60" fill="rgba(255,255,255,.55)"/>' +
      '<text x="20" y="40" font-family="sans-serif" font-size="28" fill="#fff">Photo ' + number + ' (pretend)</text>');
  }
  function filterCss() { var f = find(info.filters, state.filter); return f && f.css ? f.css : 'none'; }
  function styleLive() { if (liveImage) liveImage.style.filter = filterCss(); }

  var pretendCommands = {
    ready: function () {
      return {
        designs: info.designs || [], filters: info.filters || [], aiLooks: info.aiLooks || [], media: info.media || [],
        prices: info.prices || [], screens: info.screens || [], values: state.values, photoCount: info.photoCount || 1,
        screen: info.screen || { width: 1920, height: 1080 }
      };
    },
    chooseDesign: function (a) {
      if (!find(info.designs, a.id)) throw new Error('No strip design "' + a.id + '". Designs: ' + list(ids(info.designs)));
      state.design = a.id;
      return null;
    },
    chooseFilter: function (a) {
      if (!find(info.filters, a.id)) throw new Error('No filter "' + a.id + '". Filters: ' + list(ids(info.filters)));
      state.filter = a.id;
      styleLive();
      return null;
    },
    chooseAiLook: function (a) {
      if (a.id == null || a.id === '') { state.aiLook = null; return null; }
      if (!find(info.aiLooks, a.id)) throw new Error('No AI look "' + a.id + '". AI looks: ' + list(ids(info.aiLooks)));
      state.aiLook = a.id;
      return null;
    },
    liveView: function () {
      if (liveImage) {
        liveImage.src = svg(640, 360, '<rect width="640" height="360" fill="#2d3a4f"/><text x="320" y="190" text-anchor="middle" font-family="sans-serif" font-size="30" fill="#fff">Live camera (pretend)</text>');
        styleLive();
      }
      return null;
    },
    stopLiveView: function () { return null; },
    capture: function () {
      state.photos.push(photo(state.photos.length + 1));
      var count = info.photoCount || 1;
      return { index: state.photos.length - 1, url: state.photos[state.photos.length - 1], remaining: Math.max(0, count - state.photos.length) };
    },
    retake: function (a) {
      if (!isWhole(a.index) || a.index < 0) throw new Error('retake needs the photo\'s index, starting at 0');
      if (a.index >= state.photos.length) throw new Error('There is no photo ' + a.index + ' to retake yet');
      state.photos[a.index] = photo(a.index + 1 + 10 * state.photos.length);
      return { index: a.index, url: state.photos[a.index], remaining: Math.max(0, (info.photoCount || 1) - state.photos.length) };
    },
    photos: function () { return state.photos.slice(); },
    preview: function () {
      var design = find(info.designs, state.design) || (info.designs || [])[0];
      var colors = design && design.colors ? design.colors : ['#ffffff', '#101828'];
      var count = Math.max(1, info.photoCount || 1);
      var body = '<rect width="300" height="' + (40 + count * 200) + '" fill="' + colors[0] + '"/>';
      for (var i = 0; i < count; i++) {
        body += state.photos[i]
          ? '<image href="' + state.photos[i] + '" x="20" y="' + (20 + i * 200) + '" width="260" height="180" preserveAspectRatio="xMidYMid slice"/>'
          : '<rect x="20" y="' + (20 + i * 200) + '" width="260" height="180" fill="' + colors[1] + '" opacity=".25"/>';
      }
      return svg(300, 40 + count * 200, body);
    },
    pay: function (a) {
      var price = find(info.prices, a.priceId);
      if (!price) throw new Error('No price "' + a.priceId + '". Prices: ' + list(ids(info.prices)));
      if (!(price.amount > 0)) throw new Error('The price "' + price.name + '" is $0, so there is nothing to charge.');
      return { approved: true, amount: price.amount };
    },
    text: function (a) {
      var digits = String(a.phone == null ? '' : a.phone).replace(/\D/g, '');
      if (digits.length < 7) throw new Error('That phone number isn\'t complete');
      return null;
    },
    email: function (a) {
      if (!/^[^\s@]+@[^\s@]+\.[^\s@]+$/.test(String(a.address == null ? '' : a.address).trim())) throw new Error('That email address doesn\'t look right');
      return null;
    },
    print: function (a) {
      var copies = isWhole(a.copies) ? a.copies : 1;
      if (copies < 1 || copies > maxCopies) throw new Error('Copies must be 1 to ' + maxCopies);
      return null;
    },
    set: function (a) {
      var name = clean(a.name);
      if (!name) throw new Error('set needs a name');
      state.values[name] = a.value == null ? '' : String(a.value);
      return null;
    },
    get: function (a) { var v = state.values[clean(a.name)]; return v === undefined ? null : v; },
    goTo: function (a) {
      var wanted = String(a.screen == null ? '' : a.screen).toLowerCase();
      var found = (info.screens || []).filter(function (s) { return String(s).toLowerCase() === wanted; })[0];
      if (!found) throw new Error('No screen "' + a.screen + '". Screens: ' + list(info.screens || []));
      return null;
    },
    next: function () { return null; },
    finish: function () { state.photos = []; return null; }
  };

  function pretendCall(cmd, args) {
    return new Promise(function (resolve, reject) {
      try {
        var run = pretendCommands[cmd];
        if (!run) throw new Error('The booth has no command "' + cmd + '"');
        var result = run(args || {});
        report(cmd, args, 'ok', typeof result === 'string' && result.indexOf('data:') === 0 ? '(image)' : result == null ? '' : JSON.stringify(result).slice(0, 120));
        resolve(result);
      } catch (e) {
        report(cmd, args, 'ERROR', e.message);
        reject(e);
      }
    });
  }

  function call(cmd, args) { return pretend ? pretendCall(cmd, args) : send(cmd, args); }

  window.booth = {
    apiVersion: 1,
    ready: function () { return call('ready'); },
    chooseDesign: function (id) { return call('chooseDesign', { id: id }); },
    chooseFilter: function (id) { return call('chooseFilter', { id: id }); },
    chooseAiLook: function (id) { return call('chooseAiLook', { id: id }); },
    liveView: function (img) { liveImage = img || null; return call('liveView'); },
    stopLiveView: function () { liveImage = null; return call('stopLiveView'); },
    capture: function () { return call('capture'); },
    retake: function (index) { return call('retake', { index: index }); },
    photos: function () { return call('photos'); },
    preview: function () { return call('preview'); },
    pay: function (priceId) { return call('pay', { priceId: priceId }); },
    text: function (phone, options) { return call('text', { phone: phone, repost: !!(options && options.repost === true) }); },
    email: function (address) { return call('email', { address: address }); },
    print: function (copies) { return call('print', { copies: copies === undefined ? 1 : copies }); },
    set: function (name, value) { return call('set', { name: name, value: value }); },
    get: function (name) { return call('get', { name: name }); },
    goTo: function (screen) { return call('goTo', { screen: screen }); },
    next: function () { return call('next'); },
    finish: function () { return call('finish'); }
  };
})();
