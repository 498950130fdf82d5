/*
 * Runs one piece of file work on the thread pool, swallowing its exceptions, and lets the game's
 * thread ask whether it is still running or wait for it with a timeout.
 */
using System;
using System.Threading.Tasks;

namespace ExactNumbers.Adapters;

/// <summary>
/// At most one piece of file work at a time, on a background thread, so a slow write does not stop the
/// game. Nothing on the game's thread waits for it unless the game is quitting, and then only for a
/// limited time.
/// </summary>
internal sealed class FileWorker
{
    /// <summary>
    /// Starts completed, so before any work IsBusy is false and Finish returns true at once.
    /// </summary>
    private Task _running = Task.CompletedTask;

    public bool IsBusy => !_running.IsCompleted;

    public void Start(Action work)
    {
        // Replaces the previous task without waiting for it; ExactSession starts work only when
        // IsBusy is false.
        _running = Task.Run(() =>
        {
            try
            {
                work();
            }
            catch (Exception)
            {
                // What was not written stays unwritten and is written again at the next save.
            }
        });
    }

    /// <summary>Waits for the work in progress, giving up after the timeout; true when nothing is left running.</summary>
    public bool Finish(TimeSpan timeout)
    {
        try
        {
            return _running.Wait(timeout);
        }
        catch (Exception)
        {
            // A write that died mid-way into its own task: nothing is left running either way.
            return true;
        }
    }
}
