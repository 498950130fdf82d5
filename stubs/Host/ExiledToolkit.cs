/*
 * Stand-in for Exiled's Toolkit mod, which can't be had here: its plug-in, by which its presence
 * is seen, and live settings that apply again whenever an entry changes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace ExiledToolkit
{
    [BepInPlugin("com.dev.survivallog.exiledtoolkit", "Exiled's Toolkit", "0.4.0")]
    public sealed class ToolkitPlugin : BasePlugin
    {
        public override void Load()
        {
        }
    }

    public static class LiveSettings
    {
        /// <summary>Runs apply now and again whenever one of the entries changes.</summary>
        public static void Watch(Action apply, params ConfigEntryBase[] entries)
        {
            apply();
            foreach (var entry in entries) entry.SettingChanged += (_, _) => apply();
        }
    }
}
