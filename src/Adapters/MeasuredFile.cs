/*
 * Keeps the measurements in one UTF-8 file at a fixed path. Load reads it once at start, setting
 * aside records of other game versions to be written back unchanged, and Save rewrites the whole
 * file from a snapshot through a temporary file. A file that is too large, unreadable or fails to
 * read is renamed with a .bad suffix and measuring starts from an empty store; if even that rename
 * fails, saving is switched off for the session. Save can run on a background thread, so it passes
 * failures to the game's thread through an interlocked field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ExactNumbers.Core;

namespace ExactNumbers.Adapters;

/// <summary>
/// Reads and writes the measurements file, so the measurements are kept from one session to the next.
/// </summary>
internal sealed class MeasuredFile
{
    private readonly string _path;
    private readonly string _version;
    private readonly Action<string> _log;
    private bool _hasReportedSaveFailure;
    // Set when the file could not be set aside, so no write can replace what is there; measuring then
    // runs from scratch for this session only, rather than losing what was measured to overwriting.
    private bool _isSaveDisabled;
    // Written by the background write, read and cleared by the game's thread (Interlocked, it crosses
    // threads and the message goes to the log by the game's thread).
    private string? _failure;
    // Measurements kept only because their game version is not the running one, rewritten unchanged.
    private IReadOnlyList<OtherVersion> _others = Array.Empty<OtherVersion>();

    public MeasuredFile(string path, string version, Action<string> log)
    {
        _path = path;
        _version = version;
        _log = log;
    }

    public MeasureStore Load()
    {
        try
        {
            // A missing file is an ordinary first run: nothing is set aside and saving stays on.
            if (!File.Exists(_path))
                return Fresh("no measurements file yet");
            var fileInfo = new FileInfo(_path);
            // Checked before reading, so an oversized file is never read whole; a 9,000,000-byte
            // file, for example, is set aside unread.
            if (fileInfo.Length > MaxFileBytes)
                return SetAside("it is larger than " + MaxFileBytes + " bytes");
            // A null result from MeasureFile.Read is handled like a damaged file and set aside.
            MeasureLoad? loaded = MeasureFile.Read(File.ReadAllText(_path, Encoding.UTF8), _version);
            if (loaded == null)
                return SetAside("it is not a measurements file this version can read");
            // Other versions are kept only when the file was read; after a set-aside the list
            // stays empty.
            _others = loaded.Others;
            _log($"measurements loaded for game version {_version}: {loaded.Store.Count} records, " +
                 $"{loaded.Skipped} unreadable records skipped, {loaded.Others.Count} other game versions kept");
            return loaded.Store;
        }
        catch (Exception ex)
        {
            return SetAside("reading it failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes what the snapshot copied: a reported failure is retried at the next save, and the store is
    /// only told what got written once the file exists.
    /// </summary>
    public void Save(MeasureSnapshot snapshot, MeasureStore store)
    {
        // A disabled save returns without touching the file or calling store.Saved; SetAside
        // already logged why.
        if (_isSaveDisabled)
            return;
        // Written to a temporary file first, so the file is only replaced when complete.
        string temporary = _path + ".tmp";
        try
        {
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(temporary, MeasureFile.Write(snapshot, _version, _others), new UTF8Encoding(false));
            // Overwrite is allowed, so the finished temporary file replaces the old one in a
            // single move.
            File.Move(temporary, _path, true);
            store.Saved(snapshot);
        }
        catch (Exception ex)
        {
            // Remembered for the game's thread to report; saving runs off it.
            System.Threading.Interlocked.Exchange(ref _failure, ex.Message);
        }
    }

    /// <summary>Reports the last failed save once, from the game's thread.</summary>
    public void ReportFailure()
    {
        // Exchange takes and clears the failure in one step, so one set by a background write at
        // the same moment is either taken now or left for the next call.
        string? failure = System.Threading.Interlocked.Exchange(ref _failure, null);
        // After the first report, later failures are still cleared but never logged.
        if (failure == null || _hasReportedSaveFailure)
            return;
        _hasReportedSaveFailure = true;
        _log("could not save the measurements (reported once): " + failure);
    }

    /// <summary>
    /// Sets the unreadable file aside and starts fresh: measuring resumes and the next save writes a clean
    /// file, while the old one stays beside it for inspection.
    /// </summary>
    private MeasureStore SetAside(string reason)
    {
        try
        {
            // Overwrite is allowed, so an older .bad file from an earlier session is replaced.
            File.Move(_path, _path + ".bad", true);
            return Fresh($"measurements file set aside as {Path.GetFileName(_path)}.bad because {reason}; " +
                         "starting fresh");
        }
        catch (Exception ex)
        {
            // Overwriting it would lose what it holds, so nothing is written this session at all instead.
            _isSaveDisabled = true;
            return Fresh($"measurements file unreadable because {reason}, and could not be set aside " +
                         $"({ex.Message}); measuring from scratch without saving this session");
        }
    }

    private MeasureStore Fresh(string reason)
    {
        _log(reason);
        return new MeasureStore(0);
    }

    /// <summary>
    /// Bounds what is read whole into memory at start.
    /// </summary>
    private const long MaxFileBytes = MeasureFile.MaxBytes;
}
