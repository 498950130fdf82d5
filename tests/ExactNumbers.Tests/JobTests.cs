/*
 * Drives the loaded plug-in end to end through one shared host. Each test sends page messages with
 * Say or Menu, plays game actions with Play, Cost and End, advances frames, and then checks the
 * scripts sent to the web view, the log and the files on disk. All tests share PluginHost.Shared
 * and the "plugin" collection, so they run one after another, and measurements, requested keys and
 * settings carry over from one test to the next. Each test therefore uses its own furniture and
 * function ids, and any test that changes a global setting or patch puts it back in a finally
 * block.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ExactNumbers.Adapters;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ExactNumbers.Tests;

/// <summary>One test a job, through the plug-in loaded from its start.</summary>
[Collection("plugin")]
public sealed class JobTests
{
    /// <summary>
    /// The note attached to chips that show the game's listed number with a "~" in front.
    /// Assertions compare it verbatim, so it must match the plug-in's English text exactly.
    /// </summary>
    private const string Estimate = "~ = the game's listed estimate, not the exact amount";
    /// <summary>
    /// A single host for every test in the collection; its state is not reset between tests.
    /// </summary>
    private readonly PluginHost _host = PluginHost.Shared;

    [Fact]
    public void Start_BindsSettingsLoadsMeasurementsAndTicks()
    {
        var settings = File.ReadAllText(Path.Combine(Paths.ConfigPath, ExactPlugin.Guid + ".cfg"));
        Assert.Contains("Use modifiers = True", settings);
        Assert.Contains("Trace = False", settings);
        Assert.Contains("measurements loaded for game version 1.0.0: 1 records", PluginHost.Log);
        Assert.Contains("measuring furniture functions", PluginHost.Log);
        Assert.Contains("window.__slexactnumbers||", _host.Sent(frames: 25));
        Assert.Contains("\"@900/1/Satiety:-7\":[{\"k\":\"cost\",\"v\":\"−\",\"s\":\"−7\",\"t\":\"measured over 2 uses, total per use\"}]",
            _host.Say("need|@900/1/Satiety:-7"));
    }

    /// <summary>
    /// The answer to "noscript" is the embedded page.js verbatim. After "ready", the first menu
    /// gets labels for Vitality:+2, but the same menu again gets empty labels because each key is
    /// sent only once. A second "noscript" counts as a reload, so the key is sent again.
    /// </summary>
    [Fact]
    public void PageScript_IsSentOnNoscriptAndAgainAfterAReload()
    {
        using var resource = typeof(ExactPlugin).Assembly.GetManifestResourceStream("ExactNumbers.page.js");
        var script = new StreamReader(resource).ReadToEnd();
        Assert.Equal(script, _host.Say("noscript"));
        _host.Say("ready");
        Assert.Contains("page script ready", PluginHost.Log);
        Assert.Contains("\"labels\":{\"Vitality:+2\":[", _host.Menu((0, "Vitality:+2")));
        Assert.Contains("\"labels\":{}", _host.Menu((0, "Vitality:+2")));
        Assert.Equal(script, _host.Say("noscript"));
        _host.Say("ready");
        Assert.Contains("\"labels\":{\"Vitality:+2\":[", _host.Menu((0, "Vitality:+2")));
    }

    [Fact]
    public void Chips_OfAMenuMessageAndANeedAreAnswered()
    {
        var state = new State_Web_SelectMenu { SelectConfigId = 510 };
        state.BtnList.Add(new SelectMenuBtn { FuncId = new StateValue<int>(51), AttrDelta = new StateValue<string>("Satiety:-12;MaxStamina:+5") });
        ReduxUISystem.Instance.Open(Il2CppType.Of<WebUI_SelectMenu>(), state);
        var answer = _host.Menu((51, "Satiety:-12;MaxStamina:+5"));
        ReduxUISystem.Instance.Open(Il2CppType.Of<WebUI_SelectMenu>(), new State_Web_SelectMenu());

        Assert.StartsWith("window.__slexactnumbers&&window.__slexactnumbers.takeGame({\"seq\":7,\"menu\":{\"page\":\"SelectMenu\",\"keys\":[\"@510/51/Satiety:-12;MaxStamina:+5\"]}", answer);
        Assert.Contains("\"@510/51/Satiety:-12;MaxStamina:+5\":[{\"k\":\"cost\",\"v\":\"−−\",\"s\":\"~−12\",\"t\":\"" + Estimate + "\"},{\"k\":\"cap\",\"v\":\"+5\",\"s\":null,\"t\":null}]", answer);
        Assert.Equal("window.__slexactnumbers&&window.__slexactnumbers.setLabels({\"Stamina:+5\":[{\"k\":\"gain\",\"v\":\"+\",\"s\":\"~+5\",\"t\":\"" + Estimate + "\"}]})",
            _host.Say("need|Stamina:+5"));
    }

    /// <summary>
    /// Asking for the key first means that when End measures the use, the changed chip is pushed
    /// without being asked for. The third argument of Cost, 610, is the furniture config id in the
    /// key. The measured −12.5 replaces the listed −12.
    /// </summary>
    [Fact]
    public void Use_IsMeasuredAndItsChipsAreSentAgain()
    {
        _host.Say("need|@610/61/Satiety:-12");
        _host.Play(601, 61);
        _host.Cost(AttrName.Satiety, -12.5f, 610);
        _host.End();
        Assert.Contains("\"@610/61/Satiety:-12\":[{\"k\":\"cost\",\"v\":\"−−\",\"s\":\"−12.5\",\"t\":\"measured over 1 use, total per use\"}]", _host.Sent());
    }

    /// <summary>
    /// During −1 makes the action last until it is stopped. Energe costs count toward the Stamina
    /// key. Moving the game clock on by whole hours between costs makes the result a rate: +4 per
    /// in-game hour rather than a total.
    /// </summary>
    [Fact]
    public void EndlessAction_IsMeasuredPerInGameHour()
    {
        _host.Say("need|@620/62/Stamina:+1");
        _host.Play(602, 62, during: -1);
        foreach (var hour in new[] { 1, 2, 3 })
        {
            BattleLogicWorld.Instance._GameTimeManager.TotalSeconds = hour * 3600;
            _host.Cost(AttrName.energe, 4, 620);
        }
        _host.End();
        Assert.Contains("\"s\":\"+4/h\",\"t\":\"measured over 1 use, per in-game hour\"", _host.Sent());
    }

    /// <summary>
    /// The action added with ParentId 42 means the first End is taken as the press going on. The
    /// second Play, Cost and End with the same press then join it, so two −3 costs are measured as
    /// one use of −6. The child action is removed before the second Play.
    /// </summary>
    [Fact]
    public void PressThatGoesOn_IsOneUse_AndABrokenUseIsNotMeasured()
    {
        _host.Say("need|@630/63/Satiety:-6");
        _host.Play(603, 63, press: 42);
        _host.Cost(AttrName.Satiety, -3, 630);
        _host.Source.ActionList.Add(new AgentAction { ParentId = 42 });
        _host.End();
        _host.Source.ActionList.RemoveAt(0);
        _host.Play(603, 63, press: 42);
        _host.Cost(AttrName.Satiety, -3, 630);
        _host.End();
        Assert.Contains("\"s\":\"−6\",\"t\":\"measured over 1 use, total per use\"", _host.Sent());

        // A broken End with press 43 records nothing, so the chip stays at 1 use of −6. Since
        // nothing new is pushed, it is checked by asking for the key.
        _host.Play(603, 63, press: 43);
        _host.Cost(AttrName.Satiety, -3, 630);
        _host.End(broken: true);
        Assert.Contains("\"s\":\"−6\",\"t\":\"measured over 1 use, total per use\"", _host.Say("need|@630/63/Satiety:-6"));
    }

    /// <summary>
    /// Function 64 gets a Spirit reward of 8, which counts toward the Morale key. Paying the reward
    /// between Play and End measures +8.
    /// </summary>
    [Fact]
    public void EndOfUseReward_IsMeasuredOnlyInsideItsWindow()
    {
        PluginHost.Furniture(604, 640, (64, 1, "Morale:+8"));
        ConfigManager.Instance._Config_FurnitureFunc_Dict[64].RewardAttr = AttrName.Spirit;
        ConfigManager.Instance._Config_FurnitureFunc_Dict[64].RewardValue = 8;
        _host.Say("need|@640/64/Morale:+8");
        _host.Play(604, 64);
        BattleLogicWorld.Instance._ActionManager.TryExecuteFurnitureFuncReward(_host.Source.CurrentAction, PluginHost.Hero);
        _host.End();
        Assert.Contains("\"s\":\"+8\",\"t\":\"measured over 1 use, total per use\"", _host.Sent());

        // A Spirit gain of the same size that does not come through the reward call is not
        // measured, so function 65 keeps the estimate "~+8". Both the pushed and the asked-for
        // text are searched, since nothing may have been pushed.
        _host.Say("need|@650/65/Morale:+8");
        _host.Play(605, 65);
        _host.Attributes.CostAttrValue(AttrName.Spirit, 8, 605, EffectArgsType.Success, false, true, VitalityChangeSourceType.Skill, 650);
        _host.End();
        Assert.Contains("\"s\":\"~+8\"", _host.Sent() + _host.Say("need|@650/65/Morale:+8"));
    }

    /// <summary>
    /// Energe is set to 30, then the effect fills it up to a MaxValue of 80. The gain is measured
    /// as 80 − 30 = +50, and the note says it tops the stat up.
    /// </summary>
    [Fact]
    public void Fill_IsMeasuredAsFillTo()
    {
        _host.Say("need|@660/66/Stamina:+30");
        _host.Play(606, 66);
        _host.Attributes.Values[AttrName.energe] = 30;
        new AE_AddCostAttr_Float { NameAttr = AttrName.energe, MaxValue = 80, Owner = _host.Attributes, TargetId = 606, ConfigId = 660 }.Run();
        _host.End();
        Assert.Contains("\"s\":\"+50\",\"t\":\"measured over 1 use, total per use; this tops the stat up to a limit", _host.Sent());
    }

    /// <summary>
    /// Recipe 67 is tied to function 72, whose listed preview equals the product's Morale:+13, and
    /// it shows that function's measured +13.5. Recipe 68's +14 matches the preview of no function
    /// on furniture 680, so it gets no recipe key and keeps the estimate. The game message is split
    /// on U+001E.
    /// </summary>
    [Fact]
    public void CraftingRecipe_GetsTheMeasurementOfTheFunctionItWasBuiltFrom()
    {
        PluginHost.Furniture(607, 670, (71, 1, "Morale:+12"), (72, 5, "Morale:+13"), (73, 5, "Morale:+11"));
        PluginHost.Furniture(608, 680, (81, 1, "Morale:+15"));
        Reducer_Web_ToolTable.GetOrBuildRecipeStatic(new Config_Item { ID = 67, TargetFurnitureID = 670, ProductAttrDelta = "Morale:+13" });
        Reducer_Web_ToolTable.GetOrBuildRecipeStatic(new Config_Item { ID = 68, TargetFurnitureID = 680, ProductAttrDelta = "Morale:+14" });
        _host.Play(607, 72);
        _host.Cost(AttrName.Spirit, 13.5f, 670);
        _host.End();

        var answer = _host.Say("game|8|8\u001EToolTable\u001EWebUI_ToolTable_Msg\u001E{\"recipes\":["
            + "{\"recipeKey\":\"recipe_67\",\"productAttrDelta\":\"Morale:+13\"},{\"recipeKey\":\"recipe_68\",\"productAttrDelta\":\"Morale:+14\"}]}");
        Assert.Contains("\"recipes\":{\"recipe_67\":\"@670/72/Morale:+13\"}", answer);
        Assert.Contains("\"@670/72/Morale:+13\":[{\"k\":\"gain\",\"v\":\"++\",\"s\":\"+13.5\"", answer);
        Assert.Contains("\"Morale:+14\":[{\"k\":\"gain\",\"v\":\"++\",\"s\":\"~+14\"", answer);

        // The game replaces its furniture table: the choice is read again from the new one.
        ConfigManager.Instance._Config_Furniture_Dict = new();
        PluginHost.Furniture(607, 670, (71, 1, "Morale:+12"));
        Reducer_Web_ToolTable.GetOrBuildRecipeStatic(new Config_Item { ID = 69, TargetFurnitureID = 670, ProductAttrDelta = "Morale:+12" });
        Assert.Contains("\"recipes\":{\"recipe_69\":\"@670/71/Morale:+12\"}",
            _host.Say("game|9|8\u001EToolTable\u001EWebUI_ToolTable_Msg\u001E{\"recipes\":[{\"recipeKey\":\"recipe_69\",\"productAttrDelta\":\"Morale:+12\"}]}"));
    }

    /// <summary>
    /// Re-binding the same section and key returns the plug-in's existing entry. VitalityDelCost
    /// has a base of 40 plus 10 from strengthening, which is 50; divided by Attr_ScalingRatio 100,
    /// that is a ratio of 0.5. The listed −20 then shows as −20 × 1.5 = ~−30. Two 0.6-second frames
    /// let the plug-in read the modifiers again and push the changed chip.
    /// </summary>
    [Fact]
    public void Modifiers_ScaleTheChipsUntilTheSettingTurnsThemOff()
    {
        _host.Say("need|Vitality:-20");
        var useModifiers = _host.Plugin.Config.Bind("Numbers", "Use modifiers", true, "");
        _host.Attributes.AttrDict[AttrName.VitalityDelCost] = new Attr { BaseValue = 40, StrengtheningValue = 10, Min = -100, Max = 100, isSingle = true };
        try
        {
            Assert.Contains("\"Vitality:-20\":[{\"k\":\"cost\",\"v\":\"−−\",\"s\":\"~−30\",\"t\":\"" + Estimate + "; listed −20 before your modifiers\"}]",
                _host.Sent(frames: 2, seconds: 0.6f));
            Assert.Contains("modifiers now: Vitality cost 0.5", PluginHost.Log);
            useModifiers.Value = false;
            Assert.Contains("\"Vitality:-20\":[{\"k\":\"cost\",\"v\":\"−−\",\"s\":\"~−20\",\"t\":\"" + Estimate + "\"}]", _host.Sent(frames: 2, seconds: 0.6f));
        }
        finally
        {
            _host.Attributes.AttrDict.Remove(AttrName.VitalityDelCost);
            useModifiers.Value = true;
        }
    }

    /// <summary>
    /// Switching the language pushes the chips already sent again, with Chinese notes. The finally
    /// block switches back and ticks frames so that English chips are pushed before the next test.
    /// </summary>
    [Fact]
    public void Language_ChineseSendsTheNotesAgainInChinese()
    {
        _host.Say("need|Satiety:-3");
        SettingManager.Instance.Chinese = true;
        try
        {
            Assert.Contains("\"Satiety:-3\":[{\"k\":\"cost\",\"v\":\"−\",\"s\":\"~−3\",\"t\":\"~ 表示游戏列出的预估值，并非确切数值\"}]",
                _host.Sent(frames: 2, seconds: 0.6f));
        }
        finally
        {
            SettingManager.Instance.Chinese = false;
            _host.Sent(frames: 2, seconds: 0.6f);
        }
    }

    /// <summary>
    /// While frames add a second of game time each, the background save must write the record for
    /// furniture 690 within ten seconds of real time. The "0.9" section for another version is kept
    /// as it was. After a second use, Quit writes the record with n 2.
    /// </summary>
    [Fact]
    public void Measurements_AreSavedInTheBackgroundAndOnQuit_KeepingOtherVersions()
    {
        _host.Play(609, 69);
        _host.Cost(AttrName.Satiety, -9, 690);
        _host.End();
        // The background save comes within one save period of game time.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            PluginHost.Frames(1, 1f);
            Thread.Sleep(20);
            return File.ReadAllText(PluginHost.MeasuredPath).Contains("\"f\":690");
        }, 10_000));
        Assert.Contains("\"0.9\":{\"seq\":1,\"records\":[]}", File.ReadAllText(PluginHost.MeasuredPath));

        _host.Play(609, 69);
        _host.Cost(AttrName.Satiety, -9, 690);
        _host.End();
        GameLoop.Quit();
        Assert.Contains("{\"f\":690,\"u\":69,\"s\":\"Satiety\",\"k\":\"use\",\"n\":2,", File.ReadAllText(PluginHost.MeasuredPath));
    }

    /// <summary>
    /// Watch calls the callback at once with the current value, so both lists start with 1. Only
    /// the watch made while the toolkit plug-in is registered follows later changes. Removing the
    /// toolkit's entry makes the second watch apply the value once, and the entry is restored in
    /// finally.
    /// </summary>
    [Fact]
    public void Settings_AreLiveWithTheToolkit_ElseAppliedOnce()
    {
        var entry = new ConfigFile(Path.Combine(Paths.ConfigPath, "settings-test.cfg")).Bind("Test", "Number", 1, "a number");
        var live = new List<int>();
        var once = new List<int>();
        OptionalLive.Watch(entry, live.Add);
        var plugins = IL2CPPChainloader.Instance.Plugins;
        var toolkit = plugins[OptionalLive.ToolkitGuid];
        plugins.Remove(OptionalLive.ToolkitGuid);
        try
        {
            OptionalLive.Watch(entry, once.Add);
        }
        finally
        {
            plugins[OptionalLive.ToolkitGuid] = toolkit;
        }
        entry.Value = 2;
        Assert.Equal([1, 2], live);
        Assert.Equal([1], once);
    }

    /// <summary>
    /// The game's own message reaches the game unchanged. A "bogus" page message is logged with its
    /// full prefix and is kept from the game.
    /// </summary>
    [Fact]
    public void Failures_AnUnknownMessageIsLoggedAndKeptFromTheGame_AndAFailingHookStopsMeasuringOnce()
    {
        _host.View.HandleMessageEmitted("a message of the game's own");
        _host.Say("bogus");
        Assert.Contains("page said: slmod|exactnumbers|bogus", PluginHost.Log);
        Assert.Equal(["a message of the game's own"], _host.View.GameReceived);

        // A prefix that throws makes the game clock fail at the start of an action. Over two uses,
        // measuring stops with a single log line, and the chip keeps its estimate. The count
        // covers the whole shared log. _isDormant is then reset by reflection so that later tests
        // measure again.
        var harmony = new Harmony("tests.failing-clock");
        harmony.Patch(AccessTools.Method(typeof(GameTimeManager), nameof(GameTimeManager.GetTotalSeconds)),
            prefix: new HarmonyMethod(typeof(JobTests), nameof(ClockFails)));
        _host.Say("need|@692/92/Satiety:-4");
        try
        {
            for (var i = 0; i < 2; i++)
            {
                _host.Play(611, 92);
                _host.Cost(AttrName.Satiety, -4, 692);
                _host.End();
            }
        }
        finally
        {
            harmony.UnpatchAll(harmony.Id);
        }
        var stopped = Regex.Matches(PluginHost.Log, "measuring stopped after an error at the start of an action").Count;
        Assert.Contains("\"s\":\"~−4\"", _host.Say("need|@692/92/Satiety:-4"));
        typeof(MeasureHooks).GetField("_isDormant", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        Assert.Equal(1, stopped);
    }

    /// <summary>
    /// The session is built with a fourth argument that throws on every frame, and the ticker's log
    /// is replaced by a list. Three frames with the same failure give one report, and a new message
    /// gives a second one. The original session and log are restored afterwards.
    /// </summary>
    [Fact]
    public void FailingFrame_IsReportedOncePerKind()
    {
        var (session, log) = (ExactTicker.Session, ExactTicker.Log);
        var reports = new List<string>();
        var failure = "first";
        ExactTicker.Session = new ExactSession(new WebPage(_ => { }), new GameModifiers(_ => { }), null,
            () => throw new InvalidOperationException(failure), _ => { });
        ExactTicker.Log = reports.Add;
        try
        {
            PluginHost.Frames(3, 1.1f);
            failure = "second";
            PluginHost.Frames(3, 1.1f);
        }
        finally
        {
            (ExactTicker.Session, ExactTicker.Log) = (session, log);
        }
        Assert.Collection(reports, first => Assert.Contains("InvalidOperationException: first", first),
            second => Assert.Contains("InvalidOperationException: second", second));
    }

    /// <summary>
    /// A Harmony prefix that always throws, so the original GetTotalSeconds never runs.
    /// </summary>
    private static bool ClockFails() => throw new InvalidOperationException("the game's clock failed");
}
