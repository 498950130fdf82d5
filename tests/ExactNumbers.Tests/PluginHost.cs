using BepInEx;
using BepInEx.Unity.IL2CPP;
using ExactNumbers.Adapters;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using Vuplex.WebView.Internal;
using UnityEngine;

namespace ExactNumbers.Tests;

/// <summary>Tests through the loaded plug-in share it, one at a time: Harmony's patches are process-wide.</summary>
[CollectionDefinition("plugin", DisableParallelization = true)]
public sealed class PluginCollection
{
}

/// <summary>
/// The plug-in loaded once from its start through the stand-ins, in a stand-in game with a hero and
/// Exiled's Toolkit installed, and a measurements file left by an earlier session.
/// </summary>
public sealed class PluginHost
{
    public const long Hero = 1;
    public static readonly PluginHost Shared = new();

    public readonly BaseWebView View = ReduxUISystem.Instance.GetWebUILayer().canvasWebViewPrefab.WebView;
    public readonly AttributeComponent Attributes;
    public readonly ActionComponent Actions;
    public readonly AgentActionSource Source;
    public readonly ExactPlugin Plugin;
    private int _scriptsRead;
    private int _lastAction;

    private PluginHost()
    {
        Paths.SetRoot(Directory.CreateTempSubdirectory("exact-numbers-").FullName);
        Application.version = "1.0.0";
        File.WriteAllText(MeasuredPath, """
            {"format":1,"versions":{"0.9":{"seq":1,"records":[]},"1.0.0":{"seq":1,"records":[
            {"f":900,"u":1,"s":"Satiety","k":"use","n":2,"lo":-7,"hi":-7,"fill":false,"max":false,"seq":1,"recent":[[-7,10],[-7,10]]}]}}}
            """);
        var world = BattleLogicWorld.Instance;
        var hero = new LeadingRole(Hero);
        world._AgentManager.Add(hero);
        Attributes = AgentTools.GetAgentComponent<AttributeComponent>(hero);
        Actions = AgentTools.GetAgentComponent<ActionComponent>(hero);
        Source = world._ActionManager.GetActionSource(Hero);
        foreach (var max in new[] { AttrName.MaxSatiety, AttrName.MaxSpirit, AttrName.MaxEnerge, AttrName.MaxVitality })
            Attributes.AttrDict[max] = new Attr { BaseValue = 100 };
        IL2CPPChainloader.Instance.Load(typeof(ExiledToolkit.ToolkitPlugin));
        Plugin = (ExactPlugin)IL2CPPChainloader.Instance.Load(typeof(ExactPlugin));
        Say("noscript");
        Say("ready");
    }

    public static string MeasuredPath => Path.Combine(Paths.ConfigPath, "ExactNumbers.measured.json");

    public static string Log
    {
        get
        {
            using var file = new FileStream(Path.Combine(Paths.BepInExRootPath, "ExactNumbers.log"), FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(file).ReadToEnd();
        }
    }

    public static void Frames(int count, float seconds = 0.1f)
    {
        for (var i = 0; i < count; i++) GameLoop.Frame(seconds);
    }

    /// <summary>The page says text; returns the scripts sent on the next frame.</summary>
    public string Say(string text)
    {
        View.HandleMessageEmitted(PageCommand.Prefix + text);
        return Sent();
    }

    /// <summary>The scripts sent to the web view since last read, after the frames.</summary>
    public string Sent(int frames = 1, float seconds = 0.1f)
    {
        Frames(frames, seconds);
        var sent = string.Join("\n", View.Scripts.Skip(_scriptsRead));
        _scriptsRead = View.Scripts.Count;
        return sent;
    }

    /// <summary>The page forwards the game's select-menu message with these buttons.</summary>
    public string Menu(params (int Func, string Preview)[] buttons) =>
        Say("game|7|8\u001ESelectMenu\u001EWebUI_SelectMenu_MenuMsg\u001E{\"btnList\":["
            + string.Join(",", buttons.Select(button => $"{{\"funcId\":{button.Func},\"attrDelta\":\"{button.Preview}\"}}")) + "]}");

    /// <summary>Puts a furniture into the world, with functions of these previews.</summary>
    public static void Furniture(long instance, int config, params (int Id, int Weight, string Preview)[] funcs)
    {
        BattleLogicWorld.Instance._AgentManager.Add(new Furniture(instance, config));
        var furniture = new Config_Furniture();
        foreach (var (id, weight, preview) in funcs)
        {
            ConfigManager.Instance._Config_FurnitureFunc_Dict[id] =
                new Config_FurnitureFunc { ID = id, RecommendWeight = weight, PreviewAttrDelta = preview };
            furniture.FurnitureFunc.Add(id);
        }
        ConfigManager.Instance._Config_Furniture_Dict[config] = furniture;
    }

    /// <summary>The hero starts an action of a furniture function, with every stat at 50.</summary>
    public void Play(long target, int func, float during = 5, long press = 0)
    {
        foreach (var stat in new[] { AttrName.Satiety, AttrName.Spirit, AttrName.energe, AttrName.vitality })
            Attributes.Values[stat] = 50;
        Source.CurrentAction = new AgentAction { ActionId = ++_lastAction, MatchedFuncId = func, ParentId = press, TargetId = target };
        Actions.PlayAction(target, new Config_Action { ID = _lastAction, During = during });
    }

    /// <summary>The furniture's function changes the hero's stat, as a use does.</summary>
    public void Cost(AttrName attr, float value, int config) =>
        Attributes.CostAttrValue(attr, value, 0, EffectArgsType.Cost, false, false, VitalityChangeSourceType.SkillCost, config);

    public void End(bool broken = false) => Actions.RemoveActionCall(0, broken);
}
