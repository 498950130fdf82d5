// Runs src/page.js in the web UI stand-in (stubs/webui) with jsdom, playing the web view's part.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { JSDOM } = require('jsdom');

const root = path.join(__dirname, '..', '..');
const script = fs.readFileSync(path.join(root, 'src', 'page.js'), 'utf8');
const PREFIX = 'slmod|exactnumbers|';

function load() {
  const dom = new JSDOM(fs.readFileSync(path.join(root, 'stubs', 'webui', 'index.html'), 'utf8'), { runScripts: 'outside-only' });
  const page = { window: dom.window, posted: [], listeners: [] };
  dom.window.vuplex = {
    postMessage: (text) => page.posted.push(text.slice(PREFIX.length)),
    addEventListener: (type, listener) => { if (type === 'message') page.listeners.push(listener); },
  };
  page.say = (data) => page.listeners.forEach((listener) => listener({ data }));
  page.chips = (selector) => Array.from(dom.window.document.querySelectorAll(selector + ' .chip'))
    .map((chip) => [chip.textContent, chip.title]);
  dom.window.eval(script);
  return page;
}

const estimate = "~ = the game's listed estimate, not the exact amount";

test('installs once, says ready and forwards the game messages in order', () => {
  const page = load();
  page.window.eval(script);
  assert.deepStrictEqual(page.posted.filter((text) => text === 'ready'), ['ready']);
  page.say('8\u001eSelectMenu\u001eWebUI_SelectMenu_MenuMsg\u001e{}');
  page.say('8\u001eToolTable\u001eMsg\u001e{}');
  assert.deepStrictEqual(page.posted.filter((text) => text.startsWith('game|')),
    ['game|1|8\u001eSelectMenu\u001eWebUI_SelectMenu_MenuMsg\u001e{}', 'game|2|8\u001eToolTable\u001eMsg\u001e{}']);
});

test('shows the answered chips by menu, recipe and own keys, and asks for the rest', () => {
  const page = load();
  page.say('menu');
  page.window.__slexactnumbers.takeGame({
    seq: 1,
    menu: { page: 'SelectMenu', keys: ['@510/51/Satiety:-12;MaxStamina:+5', ''] },
    recipes: { recipe_7: '@520/72/Morale:+3' },
    labels: {
      '@510/51/Satiety:-12;MaxStamina:+5': [{ k: 'cost', v: '−−', s: '~−12', t: estimate }, { k: 'cap', v: '+5', s: null, t: null }],
      'Stamina:+5': [{ k: 'gain', v: '+', s: '~+7.5', t: estimate + '; listed +5 before your modifiers' }],
      '@520/72/Morale:+3': [{ k: 'gain', v: '+', s: '+3.5', t: 'measured over 1 use, total per use' }],
    },
  });
  assert.deepStrictEqual(page.chips('.select-menu'), [['~−12', estimate], ['+5', ''], ['~+7.5', estimate + '; listed +5 before your modifiers']]);
  assert.deepStrictEqual(page.chips('[data-recipe-key="recipe_7"]'), [['+3.5', 'measured over 1 use, total per use']]);
  assert.ok(page.posted.includes('need|Stamina:+40'));

  page.window.__slexactnumbers.setLabels({ '@520/72/Morale:+3': [{ k: 'gain', v: '+', s: '+4', t: 'measured over 2 uses, total per use' }] });
  assert.deepStrictEqual(page.chips('[data-recipe-key="recipe_7"]'), [['+4', 'measured over 2 uses, total per use']]);
});

test('drops an answer to a message it did not forward or that a later answer passed', () => {
  const page = load();
  page.say('first');
  page.say('second');
  const answer = (seq, shown) => ({ seq, menu: null, recipes: {}, labels: { 'Stamina:+40': [{ k: 'gain', v: '+++', s: shown, t: null }] } });
  page.window.__slexactnumbers.takeGame(answer(2, '~+40'));
  page.window.__slexactnumbers.takeGame(answer(1, '~+1'));
  page.window.__slexactnumbers.takeGame(answer(3, '~+3'));
  assert.deepStrictEqual(page.chips('[data-recipe-key="recipe_8"]'), [['~+40', '']]);
});
