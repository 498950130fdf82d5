/*
 * Reports whether the game's settings say Chinese; a settings manager that does not exist yet, or
 * any exception while asking, gives false.
 */
using System;
using GameCore.HotUpdate;

namespace ExactNumbers.Adapters;

/// <summary>
/// Which language the game is set to, for choosing the page's captions. False when the game's settings
/// cannot be read yet, which reads as English.
/// </summary>
internal static class GameLanguage
{
    public static bool IsChinese()
    {
        try
        {
            return GameSingleton.Existing<SettingManager>()?.IsChinese() ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
