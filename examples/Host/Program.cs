// Does the host's part with the stand-ins: sets up the game, loads the plug-in as BepInEx would,
// plays the page's messages and one use of a furniture function, quits, and prints what happened.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ExactNumbers.Adapters;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime;
using UnityEngine;

const int Furniture = 500, Func = 301, Action = 11;
const string Preview = "Satiety:-12;Morale:+5";
var root = Path.Combine(Path.GetTempPath(), "exact-numbers-example");
if (Directory.Exists(root)) Directory.Delete(root, true);
Paths.SetRoot(root);

// The game: a hero, one furniture with one function, and its use.
var world = BattleLogicWorld.Instance;
var hero = new LeadingRole(1);
world._AgentManager.Add(hero);
world._AgentManager.Add(new Furniture(100, Furniture));
var attributes = AgentTools.GetAgentComponent<AttributeComponent>(hero);
attributes.Values[AttrName.Satiety] = 50;
attributes.AttrDict[AttrName.MaxSatiety] = new Attr { BaseValue = 100 };
attributes.AttrDict[AttrName.MaxSpirit] = new Attr { BaseValue = 100 };
var config = ConfigManager.Instance;
config._Config_FurnitureFunc_Dict[Func] = new Config_FurnitureFunc { ID = Func, RecommendWeight = 1, PreviewAttrDelta = Preview };
var furniture = new Config_Furniture();
furniture.FurnitureFunc.Add(Func);
config._Config_Furniture_Dict[Furniture] = furniture;
var view = ReduxUISystem.Instance.GetWebUILayer().canvasWebViewPrefab.WebView;

IL2CPPChainloader.Instance.Load(typeof(ExactPlugin));
Frames(3);

// The page has no script yet, is sent one, and says it is ready.
view.HandleMessageEmitted("slmod|exactnumbers|noscript");
Frames(1);
view.HandleMessageEmitted("slmod|exactnumbers|ready");
Frames(1);

// The select menu opens on the furniture, and the page forwards the game's message about it.
var menu = new State_Web_SelectMenu { SelectConfigId = Furniture };
menu.BtnList.Add(new SelectMenuBtn { FuncId = new StateValue<int>(Func), AttrDelta = new StateValue<string>(Preview) });
ReduxUISystem.Instance.Open(Il2CppType.Of<WebUI_SelectMenu>(), menu);
var json = $"{{\"btnList\":[{{\"funcId\":{Func},\"attrDelta\":\"{Preview}\"}}]}}";
view.HandleMessageEmitted($"slmod|exactnumbers|game|1|8\u001ESelectMenu\u001EWebUI_SelectMenu_MenuMsg\u001E{json}");
Frames(1);

// One use of the function: the hero eats, losing 12 satiety and gaining 5 morale.
world._ActionManager.GetActionSource(hero.InstanceId).CurrentAction =
    new AgentAction { ActionId = Action, MatchedFuncId = Func, TargetId = 100 };
var actions = AgentTools.GetAgentComponent<ActionComponent>(hero);
actions.PlayAction(100, new Config_Action { ID = Action, During = 5 });
attributes.CostAttrValue(AttrName.Satiety, -12, 100, EffectArgsType.Cost, false, false, VitalityChangeSourceType.SkillCost, Furniture);
attributes.CostAttrValue(AttrName.Spirit, 5, 100, EffectArgsType.Cost, false, false, VitalityChangeSourceType.SkillCost, Furniture);
actions.RemoveActionCall(1, false);
Frames(12, 1f);
GameLoop.Quit();

Console.WriteLine("--- scripts sent to the web view");
foreach (var script in view.Scripts)
    Console.WriteLine(script.Length > 300 ? script[..300] + $"… ({script.Length} characters)" : script);
Console.WriteLine("--- " + Path.Combine(Paths.BepInExRootPath, "ExactNumbers.log"));
Console.WriteLine(File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "ExactNumbers.log")));
Console.WriteLine("--- " + Path.Combine(Paths.ConfigPath, "ExactNumbers.measured.json"));
Console.WriteLine(File.ReadAllText(Path.Combine(Paths.ConfigPath, "ExactNumbers.measured.json")));

static void Frames(int count, float seconds = 0.1f)
{
    for (var i = 0; i < count; i++) GameLoop.Frame(seconds);
}
