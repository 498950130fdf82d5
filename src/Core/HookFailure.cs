/*
 * Recognises log messages that report a failed hook by their exact, case-sensitive opening.
 */
namespace ExactNumbers.Core;

public static class HookFailure
{
    public const string Prefix = "could not hook";

    public static bool Is(string message) =>
        message.StartsWith(Prefix, StringComparison.Ordinal);
}
