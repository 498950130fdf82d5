/*
 * The plug-in's start: BepInEx creates it and calls Load, which binds the settings, loads the
 * measurements, installs the hooks, adds the ticker that drives the session each frame and runs
 * the warm-up.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ExactNumbers.Core;
using HarmonyLib;
using UnityEngine;

namespace ExactNumbers.Adapters;

[BepInPlugin(Guid, "Exact Numbers", "1.0.0")]
[BepInDependency(OptionalLive.ToolkitGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class ExactPlugin : BasePlugin
{
    public const string Guid = "com.dev.survivallog.exactnumbers";

    public override void Load()
    {
        var log = new ExactLog(Log, Path.Combine(Paths.BepInExRootPath, "ExactNumbers.log"));
        var useModifiers = Config.Bind("Numbers", "Use modifiers", true,
            "Scale the numbers by the character's modifiers");
        // The Trace setting is read once through Value, so this Load never sees a later change to
        // that entry.
        var isTracing = Config.Bind("Log", "Trace", false,
            "Write every stat change, use and measurement to the log at each save").Value;
        if (!OptionalLive.IsToolkitInstalled) log.Write(OptionalLive.MissingNote);
        var harmony = new Harmony(Guid);
        // When the page-message hooks fail to install, Load stops here, so no measurements,
        // session or ticker are created.
        if (!PageMessages.Apply(harmony, log.Write)) return;

        var file = new MeasuredFile(Path.Combine(Paths.ConfigPath, "ExactNumbers.measured.json"),
            Application.version, log.Write);
        // With tracing off, trace is null: the measurer gets null callbacks, and Measuring gets a
        // do-nothing line writer and flush.
        var trace = isTracing ? new BufferedTrace(log) : null;
        Action<string>? traceLine = trace == null ? null : trace.Write;
        var measurer = new Measurer(file.Load(), traceLine, trace == null ? null : trace.WriteCost);
        var recipes = new RecipeSites();
        var measuring = new Measuring(measurer, file, recipes, traceLine ?? (_ => { }),
            trace == null ? () => { } : trace.Flush);
        // If the measure hooks fail to install, the session is built with null measuring and runs
        // without measurements.
        if (!MeasureHooks.Apply(harmony, measurer, recipes, log.Write, traceLine))
            measuring = null;

        var session = new ExactSession(new WebPage(log.Write), new GameModifiers(log.Write), measuring,
            GameLanguage.IsChinese, log.Write);
        OptionalLive.Watch(useModifiers, session.UseModifiers);
        // The ticker gets the session and log through static fields, which are set before the
        // component is added.
        ExactTicker.Session = session;
        ExactTicker.Log = log.Write;
        AddComponent<ExactTicker>();
        WarmUp.Run();
    }
}
