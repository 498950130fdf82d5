/*
 * Gathers trace entries between two saves in a list capped at MaxLines. Add keeps each entry until
 * the list is full and after that only counts it. Take hands back the gathered list itself, adding
 * one line that names the dropped count, then starts a fresh list and resets the count, so a full
 * trace can hold MaxLines plus one lines.
 */
using System.Collections.Generic;
using System.Linq;

namespace ExactNumbers.Core;

/// <summary>One trace line, with the moment it happened.</summary>
public readonly record struct TraceEntry(DateTime? At, string? Text, CostCall? Call, TickVerdict Verdict)
{
    /// <summary>
    /// Text lines carry no call and always the Kept verdict.
    /// </summary>
    public static TraceEntry Line(DateTime at, string text) => new(at, text, null, TickVerdict.Kept);

    /// <summary>
    /// With no text, Message builds the line from the call and verdict.
    /// </summary>
    public static TraceEntry Cost(DateTime at, CostCall call, TickVerdict verdict) => new(at, null, call, verdict);

    /// <summary>The line as written to the trace: its text, or else the
    /// words of its cost call.</summary>
    public string Message => Text ?? (Call is null ? "" : TraceText.Cost(Call, Verdict));
}

/// <summary>
/// The trace lines gathered between two saves, up to a cap. What did not
/// fit is counted and written back as one line when the trace is taken.
/// </summary>
public sealed class TraceBuffer
{
    /// <summary>The most lines one save writes. Everything past it is
    /// counted and named in one line, not written.</summary>
    public const int MaxLines = 20000;

    private List<TraceEntry> _entries = [];
    private int _dropped;

    /// <summary>Keeps the entry, or counts it as dropped once the buffer
    /// holds MaxLines.</summary>
    public void Add(TraceEntry entry)
    {
        // With 20000 entries held, the 20001st and later only raise the count.
        if (_entries.Count >= MaxLines)
        {
            _dropped++;
            return;
        }

        _entries.Add(entry);
    }

    /// <summary>A line with no call and no verdict.</summary>
    public void Add(string line) => Add(new TraceEntry(null, line, null, TickVerdict.Kept));

    /// <summary>Everything since the last save, emptying the buffer. The new
    /// list is sized from the lines just taken.</summary>
    public IReadOnlyList<TraceEntry> Take()
    {
        // Nothing is replaced here, so an idle save leaves the buffer as it was.
        if (_entries.Count == 0 && _dropped == 0)
        {
            return [];
        }

        // The held list is returned as is; the field is pointed at a new list below, so later Adds
        // never reach the returned one.
        var lines = _entries;
        if (_dropped > 0)
        {
            lines.Add(new TraceEntry(null, TraceText.Dropped(_dropped), null, TickVerdict.Kept));
        }

        // For example, taking 20000 entries plus the dropped line gives 20001, so the new list
        // starts with room for 20000.
        _entries = new List<TraceEntry>(Math.Min(lines.Count, MaxLines));
        _dropped = 0;

        return lines;
    }
}
