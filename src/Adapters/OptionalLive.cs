/*
 * Applies settings either live through the Toolkit or once at start. Watch first checks for a
 * loaded plugin with the Toolkit's guid, then calls the Toolkit's watcher. If the Toolkit's
 * library cannot be loaded or lacks the member, it falls back to a single apply that logs any
 * failure instead of throwing.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ExactNumbers.Core;

namespace ExactNumbers.Adapters
{
    /// <summary>
    /// Live settings through the on-game menu, when Exiled's Toolkit is installed.
    /// Without it settings are read once at start.
    /// </summary>
    internal static class OptionalLive
    {
        /// <summary>The Toolkit's plugin guid, by which its presence is recognized.</summary>
        public const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";
        /// <summary>
        /// What a player is told when this mod makes a settings screen but the Toolkit is not installed,
        /// so the panel never shows controls that silently do nothing.
        /// </summary>
        public const string MissingNote
            = "Exiled's Toolkit is not installed, so settings are read once at start."
            + " Install Toolkit 0.4.0 or newer to change settings in game without a restart.";
        /// <summary>Whether the Toolkit is installed, searched by its guid.</summary>
        public static bool IsToolkitInstalled
        {
            get
            {
                // Presence is judged only by the chainloader's plugin table, keyed by guid. A
                // match does not prove the library has the needed member, which
                // TryWatchWithToolkit checks.
                return IL2CPPChainloader.Instance.Plugins.ContainsKey(ToolkitGuid);
            }
        }
        /// <summary>Runs apply initially and again on every change of the entry.</summary>
        public static void Watch<T>(ConfigEntry<T> entry, Action<T> apply)
        {
            // The closure reads entry.Value each time it runs, so every apply sees the current
            // value.
            Watch(() => apply(entry.Value), entry);
        }
        /// <summary>Runs apply initially and again whenever any given entry changes.</summary>
        public static void Watch(Action apply, params ConfigEntryBase[] entries)
        {
            if (IsToolkitInstalled && TryWatchWithToolkit(apply, entries))
            {
                return;
            }
            ApplyOnce(apply);
        }
        /// <summary>Whether the call through the Toolkit found a compatible Toolkit library.</summary>
        private static bool TryWatchWithToolkit(Action apply, ConfigEntryBase[] entries)
        {
            try
            {
                WatchWithToolkit(apply, entries);
                return true;
            }
            catch (Exception ex) when (ex is TypeLoadException or MissingMethodException or System.IO.FileNotFoundException or System.IO.FileLoadException)
            {
                // Only these load and missing-member errors count as an incompatible library. Any
                // other exception is not caught here.
                Log.Value.LogWarning("Exiled's Toolkit is older than 0.4.0, so settings are read once at start: "
                    + ex.Message);
                return false;
            }
        }
        /// <summary>The one place the Toolkit's library is referenced, so its absence fails cleanly above.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WatchWithToolkit(Action apply, ConfigEntryBase[] entries)
        {
            // NoInlining keeps the Toolkit reference inside this method, so resolving it fails
            // when this method is compiled, inside the caller's try, rather than when the caller
            // is compiled.
            ExiledToolkit.LiveSettings.Watch(apply, entries);
        }
        /// <summary>Applies once and logs a failure instead of letting it reach the game's thread.</summary>
        private static void ApplyOnce(Action apply)
        {
            try
            {
                // A throwing apply is logged, so the setting stays unapplied and startup goes on.
                apply();
            }
            catch (Exception ex)
            {
                Log.Value.LogError("could not apply a setting: " + ex);
            }
        }
        /// <summary>This class's log source, made on its first use.</summary>
        private static readonly Lazy<ManualLogSource> Log = new(() => BepInEx.Logging.Logger.CreateLogSource(typeof(OptionalLive).Assembly.GetName().Name ?? "Settings"));
    }
}
