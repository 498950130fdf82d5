/*
 * Hooks the web view's message handler with a Harmony prefix. Messages that PageCommand.IsOurs
 * accepts are parsed, queued and kept from the game, and all other messages pass through. A
 * consumer drains the queue with TryTake. Apply must run first: it installs the hook and sets the
 * shared log.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using ExactNumbers.Core;
using HarmonyLib;
using Vuplex.WebView;
using Vuplex.WebView.Internal;

namespace ExactNumbers.Adapters;

internal static class PageMessages
{
    private static readonly ConcurrentQueue<PageCommand> Queue = new();
    /// <summary>
    /// Returned on an empty queue so the out value is never null.
    /// </summary>
    private static readonly PageCommand Nothing = new PageCommand.Unknown("");
    private static Action<string> _log = _ => { };
    /// <summary>
    /// Int flag so Interlocked can flip it; 0 means nothing reported yet.
    /// </summary>
    private static int _hasReportedFailure;

    public static bool Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        try
        {
            // If the method lookup or patch throws, nothing is hooked and Apply returns false.
            harmony.Patch(
                AccessTools.Method(typeof(BaseWebView), nameof(BaseWebView.HandleMessageEmitted)),
                prefix: new HarmonyMethod(typeof(PageMessages), nameof(TakeOurs)));
            log("listening for page script messages");
            return true;
        }
        catch (Exception ex)
        {
            log($"could not hook page script messages, Exact Numbers stays off: {ex.Message}");
            return false;
        }
    }

    public static bool TryTake(out PageCommand command)
    {
        if (Queue.TryDequeue(out var next)) { command = next; return true; }
        command = Nothing;
        return false;
    }

    /// <summary>
    /// Harmony prefix: returning false skips the original HandleMessageEmitted, consuming our
    /// message; true lets the game handle it.
    /// </summary>
    private static bool TakeOurs(string serializedMessage)
    {
        try
        {
            if (!PageCommand.IsOurs(serializedMessage)) return true;
            Queue.Enqueue(PageCommand.Parse(serializedMessage));
            return false;
        }
        catch (Exception ex)
        {
            ReportOnce(ex);
            // On a failed check or parse, the message still reaches the game.
            return true;
        }
    }

    private static void ReportOnce(Exception ex)
    {
        // Exchange returns the old value, so only the first failure across threads logs.
        if (Interlocked.Exchange(ref _hasReportedFailure, 1) == 0)
            _log($"reading a web UI message failed, it was passed on to the game (reported once): {ex}");
    }
}
