/*
 * Passes game events through a UseTracker and folds the samples of finished uses into a
 * MeasureStore. Play starts or continues a use, first finishing a held use that the new one does
 * not continue. End acts only on the current use's action id. Both paths go through Ended, which
 * ignores discarded outcomes and stores the rest. Sites whose records changed collect in a set
 * that TakeChanged empties, and each step sends a line to the trace.
 */
namespace ExactNumbers.Core;

/// <summary>Builds measurements from events and keeps them.</summary>
/// <param name="store">Where measurements accumulate.</param>
/// <param name="trace">Receives a line for every event used or ignored and for every measurement kept, so the capture
/// can be audited; without it nothing is traced.</param>
/// <param name="traceCost">Receives every cost call and its verdict; used only while <paramref name="trace"/> is given,
/// which otherwise receives a line per cost call.</param>
public sealed class Measurer(MeasureStore store, Action<string> trace = null, Action<CostCall, TickVerdict> traceCost = null)
{
    readonly MeasureStore _store = store;
    /// <summary>
    /// The no-op default lets every call site trace without checking for null.
    /// </summary>
    readonly Action<string> _trace = trace ?? (_ => { });

    // Cost calls are traced only while tracing is on; an explicit cost tracer replaces the default line.
    readonly Action<CostCall, TickVerdict> _traceCost = trace is null
        ? null
        : traceCost ?? ((call, verdict) => trace(TraceText.Cost(call, verdict)));
    readonly UseTracker _tracker = new();
    /// <summary>
    /// This is a set, so a site that changes many times is reported once per TakeChanged.
    /// </summary>
    readonly HashSet<MeasureSite> _changed = [];

    /// <summary>Everything measured so far.</summary>
    public MeasureStore Store => _store;

    /// <summary>Passes a cost call to the tracker and traces its verdict.</summary>
    public TickVerdict Cost(CostCall call)
    {
        TickVerdict verdict = _tracker.Tick(call);
        _traceCost?.Invoke(call, verdict);
        return verdict;
    }

    /// <summary>Observes a use before its outcome is known.</summary>
    public void Play(UseStart use)
    {
        // A held use that the new one does not continue is finished first, and its outcome is kept
        // at the new use's time. Without this, Start would replace the held use and its samples
        // would be lost.
        UseStart held = _tracker.Held;
        if (held is not null && !use.Continues(held))
        {
            UseOutcome separate = _tracker.FinishHeld();
            if (separate is not null)
            {
                Ended(separate, use.At);
            }
        }

        // Held is read again after the possible finish. It is non-null only when a held use
        // remains, meaning the new use continues it, and that picks which trace line is written.
        bool continues = _tracker.Held is not null;
        UseStart discarded = _tracker.Start(use);
        if (discarded is not null)
        {
            _trace(TraceText.Discarded(discarded));
        }

        _trace(continues ? TraceText.Continued(use) : TraceText.Start(use));
    }

    /// <summary>Opens a reward span for a use on a site.</summary>
    public void OpenReward(int actionId, MeasureSite site)
    {
        _tracker.OpenReward(actionId, site);
        _trace(TraceText.RewardOpened(actionId, site));
    }

    /// <summary>Closes the reward span.</summary>
    public void CloseReward()
    {
        _tracker.CloseReward();
        _trace(TraceText.RewardClosed);
    }

    /// <summary>Ends a use and keeps what it measured.</summary>
    /// <param name="actionId">The id the game ended; used only when it is the use being measured.</param>
    /// <param name="isBroken">Whether the game ended it broken.</param>
    /// <param name="at">The game time the use ended.</param>
    /// <param name="pressGoesOn">Whether the use goes on right after this end.</param>
    public UseOutcome End(int actionId, bool isBroken, int at, bool pressGoesOn = false)
    {
        // An end with no use in progress is traced and returns null, and nothing is stored.
        UseStart current = _tracker.Current;
        if (current is null)
        {
            _trace(TraceText.EndWithoutUse(actionId));
            return null;
        }

        // An end for a different action id is ignored, so it cannot close the use being measured.
        if (current.ActionId != actionId)
        {
            _trace(TraceText.EndIgnored(actionId, current.ActionId));
            return null;
        }

        // The tracker may return no outcome, and then nothing is stored.
        UseOutcome outcome = _tracker.End(isBroken, pressGoesOn);
        if (outcome is not null)
        {
            Ended(outcome, at);
        }

        return outcome;
    }

    /// <summary>Takes the furniture whose measurement changed since it was last taken.</summary>
    public IReadOnlyList<MeasureSite> TakeChanged()
    {
        // Returns an empty collection without copying anything.
        if (_changed.Count is 0)
        {
            return [];
        }

        // The sites are copied before the set is cleared, so the returned list is unaffected by
        // later changes.
        List<MeasureSite> sites = [.. _changed];
        _changed.Clear();
        return sites;
    }

    void Ended(UseOutcome outcome, int at)
    {
        _trace(TraceText.End(outcome, at));

        // A withdrawn use is not a verdict on what was measured, so it contributes nothing.
        if (outcome.IsDiscarded)
        {
            return;
        }

        Keep(outcome.Samples);
    }

    /// <summary>Keeps samples and remembers which sites they touched.</summary>
    /// <param name="samples">The samples to fold in.</param>
    void Keep(IEnumerable<UseSample> samples)
    {
        foreach (UseSample sample in samples)
        {
            // Add returns a record only when it kept something. Only then is the site marked
            // changed and the measurement traced.
            if (_store.Add(sample) is { } record)
            {
                _changed.Add(sample.Key.Site);
                _trace(TraceText.Measured(record));
            }
        }
    }
}
