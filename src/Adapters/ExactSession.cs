/*
 * Connects the page, the character's modifiers, the game's language and the saved measurements,
 * all on the game's thread. Update runs every frame: it first keeps the page's script installed,
 * then, under the measuring hooks' lock, refreshes the hero id, forwards relabels for remeasured
 * records, may start a background save, checks modifiers and language on their own timers, and
 * answers queued page commands. Changed labels reach the page only after it has reported Ready;
 * NoScript clears that and reinstalls the script. Quit waits briefly for a running save, then
 * writes whatever is still unwritten.
 */
using System;
using System.Text.Json;
using System.Diagnostics;
using System.Linq;
using ExactNumbers.Core;
using UnityEngine;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;

namespace ExactNumbers.Adapters;

/// <summary>
/// Drives the page once per frame: keeps its script installed, answers its commands, follows the
/// character's modifiers and the game's language, and saves the measurements in the background.
/// </summary>
internal sealed class ExactSession
{
    private const float ModifierCheckSeconds = 1f;
    private const float LanguageCheckSeconds = 1f;
    private const float SaveSeconds = 10f;
    private const float HeroCheckSeconds = 0.25f;
    /// <summary>
    /// Bounds how long quitting may hold up the game for a background write.
    /// </summary>
    private static readonly TimeSpan QuitWait = TimeSpan.FromSeconds(5);

    private readonly WebPage _page;
    private readonly GameModifiers _modifiers;
    private readonly Measuring? _measuring;
    private readonly LabelBook _book;
    private readonly Func<bool> _isChinese;
    private readonly Action<string> _log;
    // Saving runs in the background, one write at a time; only quitting waits for it, and only briefly.
    private readonly FileWorker _files = new();
    /// <summary>
    /// Set by the page's Ready command and cleared by NoScript; while false, changed labels worked
    /// out here are not sent.
    /// </summary>
    private bool _isPageReady;
    /// <summary>
    /// Keeps a failing menu read from being logged on every question.
    /// </summary>
    private bool _hasReportedMenuFailure;
    // Each reader is only asked as often as its values could change; all of them are measured in seconds,
    // so Time.timeScale cannot change when they are due.
    private readonly Cadence _modifierCheck = new(ModifierCheckSeconds);
    private readonly Cadence _languageCheck = new(LanguageCheckSeconds);
    private readonly Cadence _save = new(SaveSeconds);
    private readonly Cadence _heroCheck = new(HeroCheckSeconds);
    // Whether the character's modifiers are read and applied to the page's numbers.
    private bool _isApplyingModifiers = true;

    public ExactSession(WebPage page, GameModifiers modifiers, Measuring? measuring, Func<bool> isChinese,
        Action<string> log)
    {
        _page = page;
        _modifiers = modifiers;
        _measuring = measuring;
        // Without measuring, the label book gets a null store.
        _book = new LabelBook(measuring?.Measurer.Store);
        _isChinese = isChinese;
        _log = log;
    }

    /// <summary>
    /// Whether the character's modifiers are read; when off, the page gets the base numbers.
    /// </summary>
    public void UseModifiers(bool isApplying)
    {
        _isApplyingModifiers = isApplying;
    }

    public void Update()
    {
        float now = Time.unscaledTime;
        _page.KeepInstalled(now);
        // The measuring hooks run on the game's thread too, so they and the session state lock together.
        lock (MeasureHooks.Gate)
        {
            if (_measuring != null)
                TrackMeasuring(_measuring, now);
            // Modifier and language checks and page commands run even without measuring, since the
            // label book serves the page either way.
            CheckModifiers(now);
            CheckLanguage(now);
            TakePageCommands();
        }
    }

    public void Quit()
    {
        // Without measuring there is nothing to save, so quitting does nothing.
        if (_measuring == null)
            return;
        // Waits a few seconds for a background write still running; if it does not finish, nothing more
        // is written.
        if (!_files.Finish(QuitWait))
            return;
        // Only the copy is taken under the lock, so the hooks cannot change the store mid-copy;
        // the write itself runs after the lock is released.
        MeasureSnapshot? snapshot;
        lock (MeasureHooks.Gate)
            snapshot = SnapshotIfChanged(_measuring);
        // Whatever is still unwritten is written here, on the game's thread.
        if (snapshot != null)
            _measuring.File.Save(snapshot, _measuring.Measurer.Store);
        // The trace is flushed and failures reported even when nothing was dirty; ReportFailure
        // comes last so a failure of this final save still reaches the log.
        _measuring.FlushTrace();
        _measuring.File.ReportFailure();
    }

    /// <summary>
    /// The hero's id, the labels of remeasured records, and the background saving of the measurements.
    /// </summary>
    private void TrackMeasuring(Measuring measuring, float now)
    {
        if (_heroCheck.IsDue(now))
        {
            // Every 0.25 s the hooks get the leading role's id, or -1 while there is no battle
            // world or agent manager.
            _heroCheck.Ran(now);
            MeasureHooks.SetHero(HeroId());
        }

        // Changed records are taken every frame whether or not the page is ready; a non-null
        // result is sent only once it is.
        string? remeasured = _book.Remeasured(measuring.Measurer.TakeChanged());
        if (remeasured != null && _isPageReady)
            _page.Labels(remeasured);

        // While the previous write is still running, Ran is not recorded, so the save is tried
        // again on a later frame.
        if (!_save.IsDue(now) || _files.IsBusy)
            return;
        _save.Ran(now);
        // Asked again after a failure, so a failure from the last background write reaches the log.
        measuring.File.ReportFailure();
        // The rewriting itself runs in the background; only taking a consistent copy to write stays on the
        // game's thread.
        MeasureSnapshot? snapshot = SnapshotIfChanged(measuring);
        var store = measuring.Measurer.Store;
        // The trace is flushed every save period, even when the snapshot is null because nothing
        // changed.
        _files.Start(() =>
        {
            if (snapshot != null)
                measuring.File.Save(snapshot, store);
            measuring.FlushTrace();
        });
    }

    /// <summary>Copies the store for writing only when something new is unwritten (null otherwise).</summary>
    private static MeasureSnapshot? SnapshotIfChanged(Measuring measuring)
    {
        // IsDirty is checked first so an unchanged store is not copied every ten seconds.
        return measuring.Measurer.Store.IsDirty ? measuring.Measurer.Store.Snapshot() : null;
    }

    private static long HeroId()
    {
        return GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.LeadingRoleId ?? -1;
    }

    private void CheckModifiers(float now)
    {
        if (!_modifierCheck.IsDue(now))
            return;
        _modifierCheck.Ran(now);
        // With modifiers off this is Modifiers.None on every check, so switching off shows base
        // numbers at the next check; the current set is passed in so Read can return it unchanged.
        Modifiers current = _isApplyingModifiers ? _modifiers.Read(_book.Current) : Modifiers.None;
        // Nothing is logged or sent while the modifiers stay the same.
        if (current.SameAs(_book.Current))
            return;
        _log("modifiers now: " + current.Describe());
        // A null result means there are no labels to resend.
        string? relabel = _book.Update(current);
        if (relabel != null && _isPageReady)
            _page.Labels(relabel);
    }

    /// <summary>
    /// Follows the game's language: when it changed, the label book gives the labels again in the new
    /// one, and the page gets them once its script is ready.
    /// </summary>
    private void CheckLanguage(float now)
    {
        if (!_languageCheck.IsDue(now))
            return;
        _languageCheck.Ran(now);
        string? swap = _book.UpdateLanguage(_isChinese());
        if (swap != null && _isPageReady)
            _page.Labels(swap);
    }

    private void TakePageCommands()
    {
        while (PageMessages.TryTake(out PageCommand? received))
        {
            switch (received)
            {
                case PageCommand.Ready:
                    _log("page script ready");
                    _isPageReady = true;
                    // Ready also tells the label book that the page was reloaded.
                    _book.PageReloaded();
                    break;
                case PageCommand.NoScript:
                    // Labels are held back until the reinstalled script reports Ready again.
                    _isPageReady = false;
                    _page.Install();
                    break;
                case PageCommand.Need need:
                    // Need and Game are answered directly, without checking _isPageReady.
                    _page.Labels(_book.Answer(need.Key));
                    break;
                case PageCommand.Game game:
                    _page.Game(AnswerGame(game));
                    break;
                case PageCommand.Unknown unknown:
                    _log("page said: " + unknown.Text);
                    break;
                default:
                    // An unlisted command throws out of Update, ending this loop; ExactTicker
                    // reports it once.
                    throw new InvalidOperationException("unhandled page command " + received);
            }
        }
    }

    /// <summary>
    /// Answers the page's question about the game: without measuring from the label book alone, otherwise
    /// from the menu's state and the recipes, with both traced.
    /// </summary>
    private string AnswerGame(PageCommand.Game game)
    {
        GameFacts facts = GameMessage.Read(game.Message);
        // Without measuring there are no recipes or menu readings, so the label book answers from
        // the facts alone.
        if (_measuring == null)
            return _book.AnswerGame(game.Seq, facts);
        // The menu is read from the game only when the page's message names one.
        MenuState? menu = facts.Menu == null ? null : ReadMenu();
        GameAnswer answer = PageSites.Answer(facts, menu, _measuring.Recipes);
        if (facts.Menu != null)
            _measuring.Trace(TraceText.Menu(facts.Menu.PageId, menu, answer.Reads));
        if (facts.Products.Count > 0)
            _measuring.Trace(TraceText.Recipes(facts.Products.Count, answer.Recipes));
        // game.Seq goes back with the answer in both branches.
        return _book.AnswerGame(game.Seq, answer);
    }

    /// <summary>
    /// The object menus' state read from the game's own objects, or null when they cannot be read this
    /// time; the menu then still comes out, just without the chips' values. A failure is reported once.
    /// </summary>
    private MenuState? ReadMenu()
    {
        try
        {
            return MenuReader.Read();
        }
        catch (Exception ex)
        {
            if (!_hasReportedMenuFailure)
                _log("could not read the object menu's state, its chips keep the game's estimates (reported once): " + ex);
            _hasReportedMenuFailure = true;
            return null;
        }
    }

}
