/*
 * Merges observed stat samples into one running record per key, and keeps modifier ratios that can
 * be compared and described. Add either starts a record or grows it, widening its low and high
 * range, capping its count, keeping the last eight readings and giving it a fresh sequence number.
 * Every write goes through Put, which counts the change and evicts the lowest-sequence record once
 * the store exceeds its cap. The store is dirty while its change count differs from the count last
 * marked saved. Snapshot captures that count, so Saved(snapshot) leaves later changes dirty.
 */
namespace ExactNumbers.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

#region Records

public sealed record MeasureRecord(
    MeasureKey Key,
    MeasureKind Kind,
    int Count,
    double Low,
    double High,
    bool IsFillTo,
    bool HasEndedAtMax,
    IReadOnlyList<MeasuredAmount> Recent,
    long Seq)
{
    /// <summary>
    /// Uses the tolerant comparison, so small jitter between low and high does not count as
    /// varying.
    /// </summary>
    public bool Varies => !MeasureMath.Same(Low, High);
}

public sealed record MeasureSnapshot(long Seq, IReadOnlyList<MeasureRecord> Records, long Changes);

#endregion

#region Math

public static class MeasureMath
{
    public static bool Same(double a, double b)
    {
        // The tolerance is the larger of 0.05 or 1% of the bigger magnitude: 100 and 100.9 match
        // (tolerance 1.009), while 1 and 1.06 differ (tolerance 0.05).
        return Math.Abs(a - b) <= Math.Max(0.05, 0.01 * Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public static bool SameReach(double a, double b)
    {
        // Reach uses a fixed 0.01 tolerance, not a relative one.
        return Math.Abs(a - b) <= 0.01;
    }
}

#endregion

#region Store

public sealed class MeasureStore
{
    public const int MaxRecords = 2000;
    public const int MaxRecent = 8;
    public const int MaxCount = 1000000;

    private readonly Dictionary<MeasureKey, MeasureRecord> _records = new();
    /// <summary>
    /// Rises on every new or grown record; it orders records and picks which one is evicted.
    /// </summary>
    private long _seq;
    private long _changes;
    /// <summary>
    /// Read and written with Volatile; the store is dirty while the change count differs from this
    /// value.
    /// </summary>
    private long _savedChanges;

    public MeasureStore(long seq = 0)
    {
        _seq = Math.Max(0, seq);
    }

    public int Count => _records.Count;
    public long Seq => _seq;
    public bool IsDirty => _changes != Volatile.Read(ref _savedChanges);

    /// <summary>
    /// Oldest first, by sequence number.
    /// </summary>
    public IEnumerable<MeasureRecord> Records => _records.Values.OrderBy(record => record.Seq);

    public MeasureRecord? Find(MeasureKey key)
    {
        return _records.TryGetValue(key, out var record) ? record : null;
    }

    public void Saved()
    {
        Volatile.Write(ref _savedChanges, _changes);
    }

    public MeasureSnapshot Snapshot()
    {
        // The change count travels with the copied records, so marking this snapshot saved covers
        // only what it holds.
        return new MeasureSnapshot(_seq, _records.Values.ToArray(), _changes);
    }

    public void Saved(MeasureSnapshot snapshot)
    {
        // If Add ran after the snapshot, the change count is now higher and the store stays dirty.
        Volatile.Write(ref _savedChanges, snapshot.Changes);
    }

    public MeasureRecord? Add(UseSample sample)
    {
        // Non-finite samples are dropped, leaving the store unchanged.
        if (!double.IsFinite(sample.Amount) || !double.IsFinite(sample.Reach))
        {
            return null;
        }

        var kind = sample.IsRate ? MeasureKind.PerHour : MeasureKind.PerUse;
        var seen = new MeasuredAmount(sample.Amount, sample.Reach);
        var old = Find(sample.Key);
        // A sample of the other kind replaces the old record entirely, resetting its count, range
        // and readings.
        var record = old != null && old.Kind == kind ? Grow(old, sample, seen) :
            new MeasureRecord(
                sample.Key,
                kind,
                1,
                sample.Amount,
                sample.Amount,
                sample.IsFillTo,
                sample.EndedAtMax,
                new[] { seen },
                ++_seq);
        Put(record);
        return record;
    }

    public bool Restore(MeasureRecord record)
    {
        if (!IsSound(record))
        {
            return false;
        }

        // Calling Saved here also clears any unsaved changes made before the restore.
        Put(record with { Recent = record.Recent.TakeLast(MaxRecent).ToList() });
        // Later samples then get higher sequence numbers than any restored record.
        _seq = Math.Max(_seq, record.Seq);
        Saved();
        return true;
    }

    private MeasureRecord Grow(MeasureRecord old, UseSample sample, MeasuredAmount seen)
    {
        var recent = old.Recent.Append(seen).TakeLast(MaxRecent).ToList();
        var record = old with
        {
            Count = Math.Min(MaxCount, old.Count + 1),
            Low = Math.Min(old.Low, sample.Amount),
            High = Math.Max(old.High, sample.Amount),
            HasEndedAtMax = old.HasEndedAtMax || sample.EndedAtMax,
            Recent = recent,
            Seq = ++_seq,
        };
        // Fill-to is sticky once set, and it is judged on the grown record so the new range and
        // reading count.
        return record with { IsFillTo = old.IsFillTo || sample.IsFillTo || IsFillTo(record) };
    }

    /// <summary>
    /// For example, amounts 10 and 30 that both reach 100 mark fill-to, but only if low and high
    /// differ.
    /// </summary>
    private static bool IsFillTo(MeasureRecord record)
    {
        if (!record.Varies)
        {
            return false;
        }

        if (record.HasEndedAtMax)
        {
            return true;
        }

        var recent = record.Recent;
        for (var index = 0; index < recent.Count; index++)
        {
            for (var next = index + 1; next < recent.Count; next++)
            {
                if (!MeasureMath.Same(recent[index].Amount, recent[next].Amount) &&
                    MeasureMath.SameReach(recent[index].Reach, recent[next].Reach))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsSound(MeasureRecord record)
    {
        // A restored record needs at least one reading and a positive sequence number.
        return record.Key.Site.IsKnown &&
            Enum.IsDefined(record.Kind) &&
            Enum.IsDefined(record.Key.Stat) &&
            record.Count > 0 &&
            record.Count <= MaxCount &&
            double.IsFinite(record.Low) &&
            double.IsFinite(record.High) &&
            record.Low <= record.High &&
            record.Seq > 0 &&
            record.Recent.Count > 0 &&
            record.Recent.All(seen => double.IsFinite(seen.Amount) && double.IsFinite(seen.Reach));
    }

    private void Put(MeasureRecord record)
    {
        _records[record.Key] = record;
        _changes++;
        // Replacing an existing key does not grow the store, so eviction only follows a new key.
        if (_records.Count <= MaxRecords)
        {
            return;
        }

        // The record just written is excluded, so it can never evict itself.
        var oldest = _records.Values.Where(other => other.Key != record.Key).MinBy(other => other.Seq);
        if (oldest != null)
        {
            _records.Remove(oldest.Key);
        }
    }
}

#endregion

#region Modifiers

public readonly record struct RatioKey(Stat Stat, bool IsGain);

public sealed class Modifiers
{
    /// <summary>
    /// A shared empty instance.
    /// </summary>
    public static readonly Modifiers None = new(new Dictionary<RatioKey, float>());

    private readonly Dictionary<RatioKey, float> _ratios;

    public Modifiers(IReadOnlyDictionary<RatioKey, float> ratios)
    {
        // The ratios are copied, so later edits to the caller's dictionary have no effect here.
        _ratios = new Dictionary<RatioKey, float>(ratios);
    }

    public float? RatioFor(Stat stat, bool isGain)
    {
        return _ratios.TryGetValue(new RatioKey(stat, isGain), out var ratio) ? ratio : null;
    }

    public bool SameAs(Modifiers other)
    {
        return ReferenceEquals(this, other) || Holds(other._ratios);
    }

    public bool Holds(Dictionary<RatioKey, float> ratios)
    {
        if (_ratios.Count != ratios.Count)
        {
            return false;
        }

        foreach (var pair in _ratios)
        {
            // Float Equals is exact, so any tiny ratio change counts as different.
            if (!ratios.TryGetValue(pair.Key, out var ratio) || !ratio.Equals(pair.Value))
            {
                return false;
            }
        }

        return true;
    }

    public string Describe()
    {
        if (_ratios.Count == 0)
        {
            return "none read";
        }

        // Sorted by stat, with cost before gain, and formatted invariantly to at most four
        // decimals, such as "X gain 1.5".
        return string.Join(", ", _ratios
            .OrderBy(pair => pair.Key.Stat)
            .ThenBy(pair => pair.Key.IsGain)
            .Select(pair => $"{pair.Key.Stat} {(pair.Key.IsGain ? "gain" : "cost")} {pair.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)}"));
    }
}

#endregion
