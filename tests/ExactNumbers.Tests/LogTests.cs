/*
 * Unit tests for LogBudget's size limit and its stop after rotations fail, for TraceBuffer's
 * capped buffering, and for the log, trace and measurements files working together in a temporary
 * folder.
 */
using BepInEx.Logging;
using ExactNumbers.Adapters;

namespace ExactNumbers.Tests;

public sealed class LogBudgetTests
{
    [Fact]
    public void IsFull_PastTheLimit_ButNeverForAnEmptyFile_AndThreeFailedRotationsInARowStopIt()
    {
        // A budget with 0 bytes used and a limit of 10. An empty file always takes a write. After
        // spending 8, 2 more bytes fit exactly, but 3 go over. A successful rotation resets the
        // count of failures, so only three failures in a row stop the budget.
        var budget = new LogBudget(0, maxBytes: 10);
        Assert.False(budget.IsFull(50));
        budget.Spend(8);
        Assert.False(budget.IsFull(2));
        Assert.True(budget.IsFull(3));
        budget.RotationFailed();
        budget.RotationFailed();
        budget.Rotated();
        Assert.False(budget.IsFull(3));
        budget.RotationFailed();
        budget.RotationFailed();
        Assert.False(budget.IsStopped);
        budget.RotationFailed();
        Assert.True(budget.IsStopped);
    }
}

public sealed class TraceBufferTests
{
    [Fact]
    public void Take_GivesTheLinesAndADroppedCount_ThenStartsAfresh()
    {
        var buffer = new TraceBuffer();
        Assert.Empty(buffer.Take());
        // Two lines past MaxLines are dropped and replaced by one count line. The list returned by
        // Take is not changed by later additions.
        for (var i = 0; i < TraceBuffer.MaxLines + 2; i++) buffer.Add("line " + i);
        var taken = buffer.Take();
        Assert.Equal(TraceBuffer.MaxLines + 1, taken.Count);
        Assert.Equal(TraceText.Dropped(2), taken[^1].Message);
        buffer.Add("next");
        Assert.Equal(TraceBuffer.MaxLines + 1, taken.Count);
        Assert.Equal(["next"], buffer.Take().Select(entry => entry.Message));
    }
}

/// <summary>The log file, the trace written to it, and the measurements file, as the plug-in joins them.</summary>
public sealed class LogAndFileTests
{
    private readonly string _folder = Directory.CreateTempSubdirectory("exact-numbers-files-").FullName;

    [Fact]
    public void Log_IsMovedAsidePastItsSize()
    {
        var path = Path.Combine(_folder, "ExactNumbers.log");
        // A 10,000,000-byte file is over the limit, so the first write moves it whole to ".1" and
        // starts a new file with the prefixed line.
        File.WriteAllText(path, new string('x', 10_000_000));
        var log = new ExactLog(new ManualLogSource("test"), path);
        log.Write("could not hook something");
        Assert.Equal(10_000_000, new FileInfo(path + ".1").Length);
        Assert.EndsWith(" could not hook something" + Environment.NewLine, File.ReadAllText(path));
    }

    [Fact]
    public void Trace_WritesEveryCostCallUseAndMeasurementAtItsFlush()
    {
        var path = Path.Combine(_folder, "trace.log");
        var trace = new BufferedTrace(new ExactLog(new ManualLogSource("test"), path));
        // Nothing reaches the file until Flush. The five lines are the use start, the kept cost,
        // the cost that is not from an action, the use end and the resulting measurement.
        var measurer = new Measurer(new MeasureStore(), trace.Write, trace.WriteCost);
        measurer.Play(Calls.Use());
        measurer.Cost(Calls.Cost(-12));
        measurer.Cost(Calls.Cost(-1, isAction: false));
        measurer.End(11, false, 60);
        Assert.False(File.Exists(path));
        trace.Flush();
        var lines = File.ReadAllLines(path);
        Assert.Equal(5, lines.Length);
        Assert.Contains("use start action=11 target=1 func=301", lines[0]);
        Assert.Contains("cost attr=Satiety value=-12 requested=-12 applied=-12 before=50 after=38", lines[1]);
        Assert.EndsWith("-> Kept", lines[1]);
        Assert.EndsWith("-> NotAction", lines[2]);
        Assert.Contains("use end action=11", lines[3]);
        Assert.Contains("measured 500/301 Satiety: per use n=1 lo=-12 hi=-12", lines[4]);
    }

    [Fact]
    public void AnUnreadableMeasurementsFile_IsSetAsideAsBad_AndSavingGoesOn()
    {
        // An unreadable file gives an empty store, is renamed with ".bad" and is reported once.
        // Saving afterwards writes a file that reads back one record and marks the store clean.
        var path = Path.Combine(_folder, "measured.json");
        File.WriteAllText(path, "{not json");
        var said = new List<string>();
        var file = new MeasuredFile(path, "1.0", said.Add);
        var store = file.Load();
        Assert.Equal(0, store.Count);
        Assert.Equal("{not json", File.ReadAllText(path + ".bad"));
        Assert.StartsWith("measurements file set aside as measured.json.bad", Assert.Single(said));
        store.Add(new UseSample(new MeasureKey(new MeasureSite(1, 2), Stat.Morale), false, 3, 3, false, false));
        file.Save(store.Snapshot(), store);
        Assert.Equal(1, MeasureFile.Read(File.ReadAllText(path), "1.0").Store.Count);
        Assert.False(store.IsDirty);
    }
}
