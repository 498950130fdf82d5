/*
 * Forwards each frame and the game's quit to the static session, catching every exception so it
 * never escapes into Unity. Session and Log are set from outside; until Session is set, both calls
 * do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExactNumbers.Adapters;

/// <summary>Drives the session once per frame and lets it finish when the game quits.</summary>
public sealed class ExactTicker : MonoBehaviour
{
    internal static ExactSession? Session;
    internal static Action<string> Log = _ => { };
    private static readonly HashSet<string> ReportedFailures = new();
    private const int MaxReportedFailures = 20;

    /// <summary>
    /// Injected IL2CPP components need this pointer constructor so the runtime can wrap the native
    /// object.
    /// </summary>
    public ExactTicker(IntPtr pointer) : base(pointer)
    {
    }

    private void Update()
    {
        try
        {
            Session?.Update();
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    private void OnApplicationQuit()
    {
        try
        {
            Session?.Quit();
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    // Update runs every frame, so reporting each distinct failure once keeps a
    // recurring one from flooding the log while still showing it happened.
    private static void ReportFailure(Exception ex)
    {
        // The key is type name plus message, so the same exception with a different message counts
        // as new; after 20 keys nothing is added or logged again.
        if (ReportedFailures.Count >= MaxReportedFailures
            || !ReportedFailures.Add(ex.GetType().FullName + ": " + ex.Message))
            return;
        Log("update failed (each distinct failure reported once): " + ex);
        if (ReportedFailures.Count == MaxReportedFailures)
            Log($"{MaxReportedFailures} distinct update failures reported; further ones are not logged");
    }
}
