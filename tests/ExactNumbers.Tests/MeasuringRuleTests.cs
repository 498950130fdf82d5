/*
 * Tests for the measuring rules. They cover how one stat change is judged, how a use gathers
 * changes into per-site samples, and how the measurer hands finished uses to the store. They also
 * cover how the store keeps, caps and restores records, and how a cost ratio is computed. Calls
 * builds the inputs: each cost call starts the stat at 50, and an applied amount other than the
 * requested value makes the change look clamped. Tracker tests drive a use in the order Start,
 * Tick per call, End.
 */
namespace ExactNumbers.Tests;

/// <summary>Cost calls and uses as the hooks hand them on.</summary>
internal static class Calls
{
    /// <summary>
    /// Each change runs from 50 to 50 plus applied, or 50 plus value when applied is NaN. For
    /// example, Cost(10, applied: 5) gives StatChange(10, 50, 55), which reads as clamped.
    /// hasChange: false gives a call with no change at all.
    /// </summary>
    public static CostCall Cost(float value, int at = 0, int config = 500, int func = 301, int actionId = 11,
        bool isAction = true, bool isFurniture = true, bool isDependency = false, Stat? stat = Stat.Satiety,
        bool hasChange = true, float applied = float.NaN, string args = "Cost", string source = "SkillCost") =>
        new("Satiety", stat, value, 1, args, isAction, isDependency, source, isFurniture, config,
            hasChange ? new StatChange(value, 50, 50 + (float.IsNaN(applied) ? value : applied)) : null,
            100, actionId, func, at);

    /// <summary>
    /// A reward is neither an action nor furniture and has config 0, so it only counts through
    /// JudgeReward or an open reward window.
    /// </summary>
    public static CostCall Reward(float value) => Cost(value, isAction: false, isFurniture: false, config: 0,
        args: CostCall.RewardArgsType, source: CostCall.RewardSource);

    /// <summary>
    /// press is what a later use must match to continue a held one, as the press tests show.
    /// </summary>
    public static UseStart Use(int actionId = 11, int func = 301, bool endless = false, long press = 0) =>
        new(actionId, 1, func, endless, 0, press);
}

public sealed class TickRuleTests
{
    [Fact]
    public void Judge_SortsCallsInItsOrder()
    {
        // The order of checks shows through here. A call with no stat that is also not an action
        // still reports NotChipStat, so the stat check comes first.
        Assert.Equal(TickVerdict.NotChipStat, TickRule.Judge(Calls.Cost(-5, stat: null, isAction: false)));
        Assert.Equal(TickVerdict.NotAction, TickRule.Judge(Calls.Cost(-5, isAction: false, isFurniture: false)));
        Assert.Equal(TickVerdict.NotFurniture, TickRule.Judge(Calls.Cost(-5, config: 0)));
        // A dependency with no change reports Dependency rather than NoChange, so dependencies are
        // judged before the change is looked at.
        Assert.Equal(TickVerdict.Dependency, TickRule.Judge(Calls.Cost(-5, isDependency: true, hasChange: false)));
        Assert.Equal(TickVerdict.NoChange, TickRule.Judge(Calls.Cost(-5, hasChange: false)));
        Assert.Equal(TickVerdict.Zero, TickRule.Judge(Calls.Cost(0)));
        // Asking for 10 and applying 5 is Clamped, while applying 9.9995 is still Kept, so a tiny
        // shortfall is tolerated.
        Assert.Equal(TickVerdict.Clamped, TickRule.Judge(Calls.Cost(10, applied: 5)));
        Assert.Equal(TickVerdict.Kept, TickRule.Judge(Calls.Cost(10, applied: 9.9995f)));
    }

    [Fact]
    public void JudgeReward_SkipsTheActionAndFurnitureChecks()
    {
        Assert.Equal(TickVerdict.Reward, TickRule.JudgeReward(Calls.Reward(8)));
        // A reward of 8 that only moved the stat from 95 to 100 applied 5, so it is Clamped.
        Assert.Equal(TickVerdict.Clamped, TickRule.JudgeReward(Calls.Reward(8) with { Change = new StatChange(8, 95, 100) }));
    }
}

public sealed class UseTrackerTests
{
    /// <summary>
    /// Runs one unbroken use: Start, a Tick per call, then End(false).
    /// </summary>
    private static UseOutcome Run(UseStart use, params CostCall[] calls)
    {
        var tracker = new UseTracker();
        tracker.Start(use);
        foreach (var call in calls) tracker.Tick(call);
        return tracker.End(false);
    }

    [Fact]
    public void AUse_SumsItsCallsPerSiteAndStat_WithTheUsesFunctionWhenTheCallHasNone()
    {
        // The -5 and the func-0 -7 both land at 500/301, because a call without a function takes
        // the use's 301. Together they sum to -12 with reach 43, the end of the last change, 50 -
        // 7. The config-600 call keeps its own sample: -1, reaching 49.
        var outcome = Run(Calls.Use(), Calls.Cost(-5), Calls.Cost(-7, func: 0), Calls.Cost(-1, config: 600));
        Assert.Equal([new UseSample(new MeasureKey(new MeasureSite(500, 301), Stat.Satiety), false, -12, 43, false, false),
            new UseSample(new MeasureKey(new MeasureSite(600, 301), Stat.Satiety), false, -1, 49, false, false)], outcome.Samples);
    }

    [Fact]
    public void AStat_IsDroppedWhenClampedOrMixed_ButAnEndlessUseKeepsWhatCameBeforeAClamp()
    {
        // The second call asked for -5 but applied -2, so the whole stat is dropped.
        Assert.Equal(["500/301 Satiety hit a limit"], Run(Calls.Use(), Calls.Cost(-5), Calls.Cost(-5, applied: -2)).Dropped);
        Assert.Equal(["500/301 Satiety went both up and down"], Run(Calls.Use(), Calls.Cost(-5), Calls.Cost(3)).Dropped);
        // In an endless use, the three -2 changes at 0, 3600 and 7200 seconds give a rate of -2.
        // The clamp at 9000 and the -9 after it are left out.
        var endless = Run(Calls.Use(endless: true), Calls.Cost(-2, at: 0), Calls.Cost(-2, at: 3600), Calls.Cost(-2, at: 7200),
            Calls.Cost(-2, at: 9000, applied: -1), Calls.Cost(-9, at: 9999));
        Assert.Equal(-2, Assert.Single(endless.Samples).Amount);
        Assert.True(endless.Samples[0].IsRate);
    }

    [Fact]
    public void ARate_NeedsTwoChangesAnHourApart()
    {
        Assert.Equal(["500/301 Satiety too few changes for a rate"], Run(Calls.Use(endless: true), Calls.Cost(-2)).Dropped);
        // 3599 seconds apart is one second short of an hour.
        Assert.Equal(["500/301 Satiety ran under an in-game hour"],
            Run(Calls.Use(endless: true), Calls.Cost(-2, at: 0), Calls.Cost(-2, at: 3599)).Dropped);
    }

    [Fact]
    public void ABrokenUse_IsDiscarded_UnlessItIsEndless()
    {
        var tracker = new UseTracker();
        tracker.Start(Calls.Use());
        tracker.Tick(Calls.Cost(-5));
        // Breaking off an ordinary use discards all of it and names each dropped stat.
        var broken = tracker.End(true);
        Assert.True(broken.IsDiscarded);
        Assert.Equal(["500/301 Satiety broken off"], broken.Dropped);

        tracker.Start(Calls.Use(endless: true));
        tracker.Tick(Calls.Cost(-2, at: 0));
        tracker.Tick(Calls.Cost(-2, at: 3600));
        // An endless use keeps its rate even when broken off.
        var endless = tracker.End(true);
        Assert.False(endless.IsDiscarded);
        Assert.Single(endless.Samples);
    }

    [Fact]
    public void APressThatGoesOn_IsHeldAndContinued_ElseAnotherUseStartsAfresh_AndAnUnendedUseIsHandedBack()
    {
        var tracker = new UseTracker();
        tracker.Start(Calls.Use(press: 42));
        tracker.Tick(Calls.Cost(-3));
        // A use whose press goes on is held, not finished, so the next Tick finds no use.
        Assert.True(tracker.End(false, pressGoesOn: true).IsHeld);
        Assert.Equal(TickVerdict.NoUse, tracker.Tick(Calls.Cost(-3)));
        // A new use with the same press 42 continues the held one and returns null. Its -3 adds to
        // the held -3 for -6.
        Assert.Null(tracker.Start(Calls.Use(actionId: 12, press: 42)));
        tracker.Tick(Calls.Cost(-3));
        Assert.Equal(-6, Assert.Single(tracker.End(false).Samples).Amount);

        tracker.Start(Calls.Use(press: 42));
        tracker.Tick(Calls.Cost(-3));
        tracker.End(false, pressGoesOn: true);
        // A different press starts afresh, and the held use's stat is not among the new use's
        // drops.
        Assert.Null(tracker.Start(Calls.Use(press: 43)));
        Assert.Empty(tracker.End(false).Dropped);
        tracker.Start(Calls.Use());
        // Starting over an unended use hands back that use's start.
        Assert.Equal(Calls.Use(), tracker.Start(Calls.Use(12)));
    }

    [Fact]
    public void ARewardCall_CountsAtTheWindowsSite_OnlyForItsActionAndNotInARate()
    {
        var site = new MeasureSite(700, 70);
        var tracker = new UseTracker();
        tracker.Start(Calls.Use());
        // Without a reward window, a reward call fails the action check.
        Assert.Equal(TickVerdict.NotAction, tracker.Tick(Calls.Reward(8)));
        tracker.OpenReward(99, site);
        // A window for action 99 does not match the running action 11.
        Assert.Equal(TickVerdict.NoUse, tracker.Tick(Calls.Reward(8)));
        tracker.OpenReward(11, site);
        Assert.Equal(TickVerdict.Reward, tracker.Tick(Calls.Reward(8)));
        tracker.CloseReward();
        // The reward's sample is keyed by the window's site 700/70, not by the use's 500/301.
        Assert.Equal(new MeasureKey(site, Stat.Satiety), Assert.Single(tracker.End(false).Samples).Key);

        tracker.Start(Calls.Use(endless: true));
        tracker.OpenReward(11, site);
        // Rewards are not counted in an endless use's rate.
        Assert.Equal(TickVerdict.RewardInRate, tracker.Tick(Calls.Reward(8)));
    }

    [Fact]
    public void Counting_StopsAtMaxKeysAndWithoutAFunction()
    {
        var tracker = new UseTracker();
        tracker.Start(Calls.Use(func: 0));
        // With no function on either the call or the use, nothing can be keyed.
        Assert.Equal(TickVerdict.NoFunc, tracker.Tick(Calls.Cost(-1, func: 0)));
        for (var config = 1; config <= UseTracker.MaxKeys; config++)
            Assert.Equal(TickVerdict.Kept, tracker.Tick(Calls.Cost(-1, config: config)));
        // Past MaxKeys distinct keys a new key is refused, while a key already held (config 1)
        // still counts.
        Assert.Equal(TickVerdict.NoUse, tracker.Tick(Calls.Cost(-1, config: 1000)));
        Assert.Equal(TickVerdict.Kept, tracker.Tick(Calls.Cost(-1, config: 1)));
    }
}

public sealed class MeasurerTests
{
    [Fact]
    public void AHeldUseThatIsNotContinued_IsKept_AndAnEndOfAnotherActionIsIgnored()
    {
        var measurer = new Measurer(new MeasureStore());
        measurer.Play(Calls.Use(press: 42));
        measurer.Cost(Calls.Cost(-3));
        // Ending action 99 while 11 runs does nothing and returns null.
        Assert.Null(measurer.End(99, false, 10));
        Assert.True(measurer.End(11, false, 10, pressGoesOn: true).IsHeld);
        Assert.Empty(measurer.TakeChanged());
        // A use with another press (0 against 42) cannot continue the held use. So the held use is
        // finished and stored, its site is reported as changed, and its low is -3.
        measurer.Play(Calls.Use(actionId: 12, func: 302));
        Assert.Equal([new MeasureSite(500, 301)], measurer.TakeChanged());
        Assert.Equal(-3, measurer.Store.Find(new MeasureKey(new MeasureSite(500, 301), Stat.Satiety)).Low);
    }
}

public sealed class MeasureStoreTests
{
    private static readonly MeasureKey Key = new(new MeasureSite(500, 301), Stat.Satiety);

    private static UseSample Sample(double amount, double reach = 50, bool isRate = false, MeasureKey? key = null) =>
        new(key ?? Key, isRate, amount, reach, false, false);

    [Fact]
    public void Add_GrowsTheRecord_OrReplacesItForTheOtherKind()
    {
        var store = new MeasureStore();
        // Ten samples, -1 to -10 with reaches 1 to 10, give count 10, low -10, high -1 and seq 10.
        // Recent keeps only the latest MaxRecent, here starting at -3, and the differing reaches
        // leave IsFillTo false.
        for (var i = 1; i <= 10; i++) store.Add(Sample(-i, reach: i));
        var record = store.Find(Key);
        Assert.Equal((10, -10.0, -1.0, 10L), (record.Count, record.Low, record.High, record.Seq));
        Assert.Equal(MeasureStore.MaxRecent, record.Recent.Count);
        Assert.Equal(-3, record.Recent[0].Amount);
        Assert.False(record.IsFillTo);

        // A rate sample replaces the use record with a fresh per-hour record of count 1; a NaN
        // amount is not stored at all.
        var rate = store.Add(Sample(-2, isRate: true));
        Assert.Equal((MeasureKind.PerHour, 1, -2.0), (rate.Kind, rate.Count, rate.High));
        Assert.Null(store.Add(Sample(double.NaN)));
    }

    [Fact]
    public void Add_MarksFillTo_WhenDifferentAmountsReachTheSameValue()
    {
        var store = new MeasureStore();
        store.Add(Sample(10, reach: 100));
        // 10 and 30 both ending at 100 mark the record as fill-to.
        Assert.True(store.Add(Sample(30, reach: 100)).IsFillTo);
    }

    [Fact]
    public void Put_EvictsTheOldestRecordPastTheCap()
    {
        var store = new MeasureStore();
        // One site more than MaxRecords evicts the first-added one.
        for (var furniture = 1; furniture <= MeasureStore.MaxRecords + 1; furniture++)
            store.Add(Sample(-1, key: new MeasureKey(new MeasureSite(furniture, 1), Stat.Satiety)));
        Assert.Equal(MeasureStore.MaxRecords, store.Count);
        Assert.Null(store.Find(new MeasureKey(new MeasureSite(1, 1), Stat.Satiety)));
    }

    [Fact]
    public void ASavedSnapshot_LeavesLaterChangesDirty_AndRestoreRefusesAnUnsoundRecord()
    {
        var store = new MeasureStore();
        store.Add(Sample(-1));
        var snapshot = store.Snapshot();
        store.Add(Sample(-2));
        // Saving the older snapshot leaves the -2 sample unsaved, so the store stays dirty.
        store.Saved(snapshot);
        Assert.True(store.IsDirty);
        store.Saved(store.Snapshot());
        Assert.False(store.IsDirty);

        var sound = store.Find(Key) with { Seq = 50 };
        // A record with count 0, or with low above high, is refused. Restoring seq 50 makes the
        // next added sample take 51.
        Assert.False(store.Restore(sound with { Count = 0 }));
        Assert.False(store.Restore(sound with { Low = 1, High = -1 }));
        Assert.True(store.Restore(sound));
        Assert.Equal(51, store.Add(Sample(-3)).Seq);
    }
}

public sealed class CostRatioTests
{
    [Fact]
    public void Of_ClampsAndScales_ZeroWhenNotSingle_NullWhenNotFinite()
    {
        Assert.Equal(0.5f, CostRatio.Of(new RatioStat(100, 50, -100, 100, true), 200));
        Assert.Equal(-0.25f, CostRatio.Of(new RatioStat(-90, 0, -50, 100, true), 200));
        // A false flag gives 0, and a zero divisor gives null instead of a non-finite ratio.
        Assert.Equal(0f, CostRatio.Of(new RatioStat(100, 50, -100, 100, false), 200));
        Assert.Null(CostRatio.Of(new RatioStat(0, 0, 0, 100, true), 0));
        // -18 is -12 × 1.5, the base cost raised by the 0.5 ratio.
        Assert.Equal(-18f, CostRatio.Apply(0.5f, -12));
    }
}
