/*
 * Sends each message to the BepInEx console, as an error when HookFailure recognises it, and
 * appends it with a timestamp to a file. File writes go through a LogBudget capped at MaxBytes:
 * when a line would overflow it, the file is closed and moved to the path with .1 appended, and
 * writing restarts in a fresh file. Any write or flush failure closes the writer so the next line
 * reopens it. When the budget reports it has stopped, file writing ends for the session and a
 * single warning goes to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using ExactNumbers.Core;

namespace ExactNumbers.Adapters;

/// Writes to the game console and to a log file that is moved aside when it grows past
/// its size budget.
internal sealed class ExactLog(ManualLogSource bepinex, string path)
{
    /// <summary>
    /// The size budget in bytes, checked before each line is appended.
    /// </summary>
    private const long MaxBytes = LogBudget.DefaultMaxBytes;

    private readonly ManualLogSource _bepinex = bepinex;
    private readonly string _path = path;
    private LogBudget? _budget;
    private StreamWriter? _file;
    private readonly object _gate = new();

    public void Write(string message)
    {
        try
        {
            // Console failures are swallowed so the file line below is still written.
            if (HookFailure.Is(message)) _bepinex.LogError(message);
            else _bepinex.LogInfo(message);
        }
        catch (Exception) { /* the game console is best-effort */ }
        WriteFileOnly(message);
    }

    /// For lines a caller has already reported to the console itself.
    public void WriteFileOnly(string message) => WriteStamped([Stamp(message)]);

    public void WriteStamped(IReadOnlyList<string> lines)
    {
        lock (_gate)
        {
            foreach (var line in lines) AppendToFile(line);
            // One flush per batch, since the writer does not flush on its own.
            FlushFile();
        }
    }

    public static string Stamp(string message) => Stamp(DateTime.Now, message);

    public static string Stamp(DateTime at, string message)
        => $"{at:yyyy-MM-dd HH:mm:ss.fff} {message}";

    private void AppendToFile(string line)
    {
        try
        {
            // Seeded from the file's current length, so a log left from an earlier session counts
            // against the budget.
            _budget ??= new LogBudget(File.Exists(_path) ? new FileInfo(_path).Length : 0, MaxBytes);
            if (_budget.IsStopped) return;
            // Counts UTF-8 bytes plus the newline; "abc" costs 3 plus 2 where the newline is two
            // characters.
            var spend = Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
            // When the budget is full and the move fails, the line is dropped.
            if (_budget.IsFull(spend) && !TryRotate(_budget)) return;
            // Reopened lazily, which also covers the writer closed after a failure or a rotation.
            _file ??= OpenFile();
            _file.WriteLine(line);
            _budget.Spend(spend);
        }
        catch (Exception)
        {
            CloseFile();
        }
    }

    private bool TryRotate(LogBudget budget)
    {
        // The writer is closed first so the file is free to move.
        CloseFile();
        try
        {
            // overwrite replaces whatever the previous rotation left.
            if (File.Exists(_path)) File.Move(_path, _path + ".1", overwrite: true);
        }
        catch (Exception ex)
        {
            budget.RotationFailed();
            // The last thing it ever says. Go through _bepinex, not Write - Write
            // comes back here and would count one more failure.
            if (budget.IsStopped) ReportStopped(ex);
            return false;
        }
        budget.Rotated();
        return true;
    }

    private void ReportStopped(Exception ex)
    {
        try
        {
            _bepinex.LogWarning($"{Path.GetFileName(_path)} is full and could not be moved aside "
                + $"{LogBudget.MaxFailedRotations} times in a row ({ex.Message}); "
                + "nothing more is written to it this session");
        }
        catch (Exception)
        {
            // The game console is best-effort too.
        }
    }

    private StreamWriter OpenFile()
        => new(new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = false };

    /// Pushes each batch to the file instead of waiting for the writer's buffer to fill.
    private void FlushFile()
    {
        try
        {
            _file?.Flush();
        }
        catch (Exception)
        {
            CloseFile();
        }
    }

    private void CloseFile()
    {
        try { _file?.Dispose(); }
        catch (Exception) { /* the handle is already gone */ }
        // Cleared even when Dispose throws, so the next write opens a fresh handle.
        _file = null;
    }
}
