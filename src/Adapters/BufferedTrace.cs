/*
 * Records trace lines and cost verdicts with the UTC time of the call, holding them in a
 * TraceBuffer under a lock. Flush takes everything buffered at once, formats the entries outside
 * the lock, and hands the batch to ExactLog in one write.
 */
using System;
using System.Collections.Generic;
using ExactNumbers.Core;

namespace ExactNumbers.Adapters;

/// Buffers trace records and writes them to the log in batches.
internal sealed class BufferedTrace(ExactLog log)
{
    private readonly ExactLog _log = log;
    private readonly TraceBuffer _buffer = new();
    private readonly object _gate = new();

    public void Write(string message)
    {
        var entry = TraceEntry.Line(DateTime.UtcNow, message);
        lock (_gate) _buffer.Add(entry);
    }

    public void WriteCost(CostCall call, TickVerdict verdict)
    {
        var entry = TraceEntry.Cost(DateTime.UtcNow, call, verdict);
        lock (_gate) _buffer.Add(entry);
    }

    public void Flush()
    {
        IReadOnlyList<TraceEntry> taken;
        // Only the take is locked; formatting and file writes happen after, so callers adding
        // entries wait only for the swap.
        lock (_gate) taken = _buffer.Take();
        // An empty buffer writes nothing to the log.
        if (taken.Count == 0) return;
        var lines = new string[taken.Count];
        for (int index = 0; index < lines.Length; index++) lines[index] = Line(taken[index]);
        _log.WriteStamped(lines);
    }

    /// A line that cannot be built is replaced rather than left to abort the records
    /// around it.
    private static string Line(TraceEntry entry)
    {
        try
        {
            // Entries without a time are written as their bare message; timed ones are stamped in
            // local time.
            return entry.At is { } at ? ExactLog.Stamp(at.ToLocalTime(), entry.Message) : entry.Message;
        }
        catch (Exception ex)
        {
            return "trace: a line could not be built: " + ex.Message;
        }
    }
}
