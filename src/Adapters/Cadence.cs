/*
 * Says when a periodic check is due: at first, then again once its seconds have passed since it
 * last ran.
 */
namespace ExactNumbers.Adapters;

internal sealed class Cadence(float seconds)
{
    private float? _lastRan;

    public bool IsDue(float now) => _lastRan is not { } last || now - last >= seconds;

    public void Ran(float now) => _lastRan = now;
}
