/*
 * Returns a game singleton only when it already exists, so asking never creates one.
 */
using GameCore.HotUpdate;

namespace ExactNumbers.Adapters;

/// <summary>
/// Access to the game's singletons without creating them: one not created yet gives null.
/// </summary>
internal static class GameSingleton
{
    public static T? Existing<T>() where T : BaseSingleton<T>, new()
    {
        return BaseSingleton<T>.IsInstanceCreated ? BaseSingleton<T>.Instance : null;
    }
}
