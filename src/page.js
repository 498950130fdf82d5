// Exact Numbers' page script, sent into the game's web UI by WebPage.Install.
// It forwards the game's messages to the plug-in, keeps the chip labels the plug-in answers with,
// and shows them: a chip whose text is the game's vague "v" shows the exact "s", with "t" as its
// title. A preview is a ".preview" element holding ".chip" elements, its raw text in data-preview;
// the select menu's previews lie in ".select-menu", a recipe's inside [data-recipe-key].
(function () {
  if (window.__slexactnumbers) return;
  var PREFIX = 'slmod|exactnumbers|';
  var labels = {};      // key -> chips [{k, v, s, t}]
  var asked = {};       // keys asked for with need, not answered yet
  var pending = {};     // seq of each forwarded game message not answered yet
  var menuKeys = [];
  var recipes = {};     // recipe key -> label key
  var seq = 0;

  function post(text) {
    if (window.vuplex) window.vuplex.postMessage(PREFIX + text);
  }

  function keyOf(preview) {
    var menu = preview.closest('.select-menu');
    if (menu) {
      var index = Array.prototype.indexOf.call(menu.querySelectorAll('.preview'), preview);
      if (menuKeys[index]) return menuKeys[index];
    }
    var recipe = preview.closest('[data-recipe-key]');
    if (recipe && recipes[recipe.getAttribute('data-recipe-key')]) return recipes[recipe.getAttribute('data-recipe-key')];
    return preview.getAttribute('data-preview');
  }

  function show(preview, chips) {
    var elements = Array.prototype.slice.call(preview.querySelectorAll('.chip'));
    elements.forEach(function (element) {
      if (!element.hasAttribute('data-vanilla')) element.setAttribute('data-vanilla', element.textContent);
    });
    chips.forEach(function (chip) {
      var at = elements.findIndex(function (element) { return element.getAttribute('data-vanilla') === chip.v; });
      if (at < 0) return;
      var element = elements.splice(at, 1)[0];
      var text = chip.s === null ? chip.v : chip.s;
      if (element.textContent !== text) element.textContent = text;
      if (chip.t !== null && element.title !== chip.t) element.title = chip.t;
    });
  }

  function render() {
    document.querySelectorAll('.preview').forEach(function (preview) {
      var key = keyOf(preview);
      if (!key) return;
      if (labels[key]) show(preview, labels[key]);
      else if (!asked[key]) {
        asked[key] = true;
        post('need|' + key);
      }
    });
  }

  function setLabels(map) {
    Object.keys(map).forEach(function (key) {
      labels[key] = map[key] || [];
      delete asked[key];
    });
    render();
  }

  function takeGame(answer) {
    if (!pending[answer.seq]) return;
    Object.keys(pending).forEach(function (s) { if (+s <= answer.seq) delete pending[s]; });
    if (answer.menu) menuKeys = answer.menu.keys;
    Object.keys(answer.recipes).forEach(function (key) { recipes[key] = answer.recipes[key]; });
    setLabels(answer.labels);
  }

  function start() {
    window.vuplex.addEventListener('message', function (event) {
      seq += 1;
      pending[seq] = true;
      post('game|' + seq + '|' + event.data);
    });
    new MutationObserver(render).observe(document.body, { childList: true, subtree: true });
    post('ready');
    render();
  }

  window.__slexactnumbers = { setLabels: setLabels, takeGame: takeGame };
  if (window.vuplex) start();
  else window.addEventListener('vuplexready', start);
})();
