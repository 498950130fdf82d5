/*
 * Tracks one in-game use at a time and turns the stat changes seen during it into per-stat
 * samples. Start opens a use, Tick judges each cost call through TickRule and adds the ones that
 * count to a Running meter keyed by site and stat, and End or FinishHeld closes the use into a
 * UseOutcome of samples plus reasons for dropped stats. A press that goes on leaves the use held,
 * and a following Start that continues it keeps the meters, so several presses add into one
 * reading. Reward calls only count while OpenReward has named the action and site they belong to.
 */
using System.Collections.Generic;
using System.Linq;

namespace ExactNumbers.Core;

/// <summary>
/// One amount measured from a finished use, with the reach it got to and
/// whether it ended at the maximum.
/// </summary>
public sealed record UseSample(MeasureKey Key, bool IsRate, double Amount, double Reach, bool EndedAtMax, bool IsFillTo);

/// <summary>An action's start with its function, target and press, kept as
/// plain values.</summary>
public sealed record UseStart(int ActionId, long Target, int FuncId, bool IsIndefinite, int At, long Press = 0)
{
    /// <summary>Whether this start carries on the one before it: the same
    /// press, target and function, with neither of them indefinite.</summary>
    public bool Continues(UseStart before) =>
        Press > 0 && Press == before.Press && Target == before.Target && FuncId == before.FuncId &&
        !IsIndefinite && !before.IsIndefinite;
}

/// <summary>
/// IsDiscarded is set only for a broken use that is not indefinite, and a held outcome always
/// carries empty sample and dropped lists.
/// </summary>
public sealed record UseOutcome(UseStart Use, bool IsBroken, bool IsDiscarded,
    IReadOnlyList<UseSample> Samples, IReadOnlyList<string> Dropped, bool IsHeld = false);

public sealed class UseTracker
{
    public const int SecondsPerHour = 3600;
    public const int MinRateSeconds = 3600;
    /// <summary>
    /// Caps the distinct site and stat pairs in one use; once reached, new pairs are refused with
    /// NoUse while pairs already open keep counting.
    /// </summary>
    public const int MaxKeys = 64;

    private UseStart? _use;
    /// <summary>
    /// While true the use stays in _use but Current reports null, so ticks between presses are not
    /// counted against it.
    /// </summary>
    private bool _isHeld;
    private readonly Dictionary<MeasureKey, Running> _running = [];

    /// <summary>
    /// The open reward window; Start and CloseReward both clear it.
    /// </summary>
    private (int ActionId, MeasureSite Site)? _reward;

    public UseStart? Current => _isHeld ? null : _use;

    public UseStart? Held => _isHeld ? _use : null;

    /// <summary>
    /// Returns a use that was still current and never ended, so the caller can deal with it. A held
    /// use that the new one does not continue gets neither returned nor closed, and its meters are
    /// cleared.
    /// </summary>
    public UseStart? Start(UseStart use)
    {
        var before = _use;
        var continues = _isHeld && before is not null && use.Continues(before);
        var held = _isHeld ? null : before;
        _use = use;
        _isHeld = false;
        _reward = null;
        // Returning before the clear keeps the held use's meters, so the new press adds to the
        // same sums.
        if (continues) return null;
        _running.Clear();
        return held;
    }

    public void OpenReward(int actionId, MeasureSite site) => _reward = (actionId, site);
    public void CloseReward() => _reward = null;

    public TickVerdict Tick(CostCall call)
    {
        // A reward call outside an open window falls through to the ordinary rules below.
        if (call.IsReward && _reward is { } open)
            return TickReward(call, open.ActionId, open.Site);
        var verdict = TickRule.Judge(call);
        if (verdict is not (TickVerdict.Kept or TickVerdict.Clamped)) return verdict;
        var use = Current;
        if (use is null) return TickVerdict.NoUse;
        // The call's own function wins when set; with FuncId 0 and a use on 301 the key uses 301.
        var func = call.FuncId > 0 ? call.FuncId : use.FuncId;
        if (func <= 0 || call.Stat is not { } stat) return TickVerdict.NoFunc;
        return Count(new MeasureKey(new MeasureSite(call.ConfigId, func), stat), call, verdict, use);
    }

    public UseOutcome? End(bool isBroken, bool pressGoesOn = false)
    {
        var use = Current;
        if (use is null) return null;
        // A press that goes on is held rather than closed.
        if (pressGoesOn && !isBroken && !use.IsIndefinite && use.Press > 0)
        {
            _isHeld = true;
            return new UseOutcome(use, false, false, [], [], IsHeld: true);
        }
        return Close(use, isBroken);
    }

    /// <summary>
    /// A held use is always closed as not broken.
    /// </summary>
    public UseOutcome? FinishHeld() => Held is { } use ? Close(use, false) : null;

    private TickVerdict TickReward(CostCall call, int actionId, MeasureSite site)
    {
        var verdict = TickRule.JudgeReward(call);
        if (verdict is not (TickVerdict.Clamped or TickVerdict.Reward)) return verdict;
        var use = Current;
        // The reward must belong to the action the window was opened for.
        if (use is null || use.ActionId != actionId) return TickVerdict.NoUse;
        // Rewards are not counted for an indefinite use, whose meters measure a rate.
        if (use.IsIndefinite) return TickVerdict.RewardInRate;
        if (!site.IsKnown || call.Stat is not { } stat) return TickVerdict.NoFunc;
        return Count(new MeasureKey(site, stat), call, verdict, use);
    }

    private TickVerdict Count(MeasureKey key, CostCall call, TickVerdict verdict, UseStart use)
    {
        if (!_running.TryGetValue(key, out var running))
        {
            if (_running.Count >= MaxKeys) return TickVerdict.NoUse;
            running = new Running();
            _running[key] = running;
        }
        running.Add(call, verdict == TickVerdict.Clamped, use.IsIndefinite);
        return verdict;
    }

    private UseOutcome Close(UseStart use, bool isBroken)
    {
        // Copied before the clear below, which would otherwise empty what is being reported.
        var ran = _running.ToList();
        _use = null;
        _isHeld = false;
        _running.Clear();
        // Broken off: a partial meter answers nothing.
        if (isBroken && !use.IsIndefinite)
            return new UseOutcome(use, true, true, [],
                [.. ran.Select(pair => Describe(pair.Key) + " broken off")]);
        var samples = new List<UseSample>();
        var dropped = new List<string>();
        foreach (var (key, running) in ran)
        {
            if (running.Problem(use.IsIndefinite) is { } problem)
                dropped.Add(Describe(key) + " " + problem);
            else
                samples.Add(running.Sample(key, use.IsIndefinite));
        }
        return new UseOutcome(use, isBroken, false, samples, dropped);
    }

    private static string Describe(MeasureKey key) => key.Site + " " + key.Stat;

    /// One stat's changes within one use.
    private sealed class Running
    {
        private double _sum;
        private double _sumAfterFirst;
        private int _ticks;
        /// <summary>
        /// -1 means no counted tick yet; Problem checks this before any rate is built.
        /// </summary>
        private int _firstAt = -1;
        private int _lastAt = -1;
        private bool _hasGain;
        private bool _hasCost;
        private bool _isClamped;
        private bool _isStopped;
        private bool _isFillTo;
        private double _lastReach;
        private bool _lastAtMax;

        public void Add(CostCall call, bool isClamped, bool isIndefinite)
        {
            // Noted even after the meter stops, so a fill-to call still marks the sample.
            _isFillTo |= call.IsFillTo;
            if (_isStopped) return;
            // A clamped reading on an indefinite use only stops the meter and keeps what was
            // counted; on any other use it drops the whole stat.
            if (isClamped)
            {
                if (isIndefinite) _isStopped = true;
                else _isClamped = true;
                return;
            }
            // The first tick's value is left out of the rate sum, since the time span only starts
            // at that tick.
            if (_ticks > 0)
                _sumAfterFirst += call.Value;
            else
                _firstAt = call.GameSeconds;
            _sum += call.Value;
            _ticks++;
            _lastAt = call.GameSeconds;
            _hasGain |= call.Value > 0;
            _hasCost |= call.Value < 0;
            // A missing reach is stored as 0, and only the last tick's reach and at-max flag
            // survive.
            _lastReach = call.Reach ?? 0;
            _lastAtMax = call.IsAtMax;
        }

        /// Why this stat is dropped, or null when it makes a sample.
        public string? Problem(bool isIndefinite)
        {
            if (_isClamped) return "hit a limit";
            // Mixed signs make the sum a net of gains and costs, so it is dropped.
            if (_hasGain && _hasCost) return "went both up and down";
            if (_ticks == 0) return "no change counted";
            if (!isIndefinite) return null;
            // A rate needs two ticks to span any time at all.
            if (_ticks < 2 || _firstAt < 0 || _lastAt < 0) return "too few changes for a rate";
            return _lastAt - _firstAt >= MinRateSeconds ? null : "ran under an in-game hour";
        }

        public UseSample Sample(MeasureKey key, bool isIndefinite)
        {
            // Ticks of -2 at 0, 3600 and 7200 seconds give -4 after the first over 2 hours, so -2
            // per hour.
            var amount = isIndefinite
                ? _sumAfterFirst / ((_lastAt - _firstAt) / (double)SecondsPerHour)
                : _sum;
            return new UseSample(key, isIndefinite, amount, _lastReach, _lastAtMax, _isFillTo);
        }
    }
}
