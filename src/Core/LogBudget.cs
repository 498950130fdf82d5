/*
 * Tracks the log file's size against a byte limit. Callers check IsFull before writing a line,
 * rotate the file when it is full, and report the outcome through Rotated or RotationFailed. After
 * MaxFailedRotations failures with no success in between, IsStopped turns true. Spend adds each
 * written line's size.
 */
namespace ExactNumbers.Core;

public sealed class LogBudget
{
    public const long DefaultMaxBytes = 10_000_000L;
    public const int MaxFailedRotations = 3;

    readonly long _maxBytes;
    long _bytes;
    int _failedRotations;

    public LogBudget(long existingBytes, long maxBytes = DefaultMaxBytes)
    {
        _maxBytes = maxBytes;
        // A negative starting size is treated as an empty file.
        _bytes = existingBytes < 0 ? 0 : existingBytes;
    }

    public bool IsStopped => _failedRotations >= MaxFailedRotations;

    /// <summary>
    /// An empty file is never full, so a single line larger than the limit is still written: with a
    /// limit of 10 and 0 bytes, a 50-byte line passes.
    /// </summary>
    public bool IsFull(long lineBytes) => _bytes > 0 && _bytes + lineBytes > _maxBytes;

    public void Spend(long lineBytes) => _bytes += lineBytes;

    public void Rotated()
    {
        _bytes = 0;
        _failedRotations = 0;
    }

    public void RotationFailed() => _failedRotations++;
}
