/*
 * Stand-in for the game's battle logic (GameCore.HotUpdate.Battle.Logic), which can't be had here:
 * the world, its agents, their attributes and actions, the end-of-use reward and the fill effect,
 * behaving as the plug-in's hooks expect. The methods the hooks patch are real and not inlined.
 */
using System.Runtime.CompilerServices;

namespace GameCore.HotUpdate.Battle.Logic
{
    public sealed class BattleLogicWorld : BaseSingleton<BattleLogicWorld>
    {
        public AgentManager _AgentManager = new();
        public ActionManager _ActionManager = new();
        public GameTimeManager _GameTimeManager = new();
    }

    public sealed class GameTimeManager
    {
        /// <summary>Stand-in: the in-game clock in seconds.</summary>
        public int TotalSeconds;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetTotalSeconds() => TotalSeconds;
    }

    public class Agent(long instanceId) : Il2CppSystem.Object
    {
        public long InstanceId { get; } = instanceId;
        internal readonly List<object> Components = new();
    }

    public sealed class LeadingRole : Agent
    {
        public LeadingRole(long instanceId) : base(instanceId)
        {
            Components.Add(new AttributeComponent { ownerInstanceId = instanceId });
            Components.Add(new ActionComponent { ownerInstanceId = instanceId });
        }
    }

    public sealed class Furniture(long instanceId, int configId) : Agent(instanceId)
    {
        public int AgentConfigId { get; } = configId;
    }

    public static class AgentTools
    {
        public static T GetAgentComponent<T>(Agent agent) where T : class => agent?.Components.OfType<T>().FirstOrDefault();
    }

    public sealed class AgentManager
    {
        private readonly Dictionary<long, Agent> _agents = new();
        private LeadingRole _leadingRole;

        public long LeadingRoleId => _leadingRole?.InstanceId ?? -1;

        /// <summary>Stand-in: puts an agent into the world; the first leading role leads.</summary>
        public void Add(Agent agent)
        {
            _agents[agent.InstanceId] = agent;
            _leadingRole ??= agent as LeadingRole;
        }

        public LeadingRole GetLeadingRole() => _leadingRole;

        public Agent GetAgent(long instanceId) => _agents.TryGetValue(instanceId, out var agent) ? agent : null;
    }

    public sealed class Attr : Il2CppSystem.Object
    {
        public int BaseValue;
        public int StrengtheningValue;
        public int Min;
        public int Max;
        public bool isSingle;
    }

    public sealed class AttributeComponent
    {
        /// <summary>Each stat's attribute holding its maximum.</summary>
        public static readonly Il2CppSystem.Collections.Generic.Dictionary<AttrName, AttrName> MaxAttrValueDic = Map(
            (AttrName.Satiety, AttrName.MaxSatiety), (AttrName.Spirit, AttrName.MaxSpirit),
            (AttrName.energe, AttrName.MaxEnerge), (AttrName.vitality, AttrName.MaxVitality));
        /// <summary>Each stat's attribute holding the ratio its gains are scaled by.</summary>
        public static readonly Il2CppSystem.Collections.Generic.Dictionary<AttrName, AttrName> AddCostValueDic = Map(
            (AttrName.Satiety, AttrName.SatietyAddCost), (AttrName.Spirit, AttrName.SpiritAddCost),
            (AttrName.energe, AttrName.EnergeAddCost), (AttrName.vitality, AttrName.VitalityAddCost));
        /// <summary>Each stat's attribute holding the ratio its costs are scaled by.</summary>
        public static readonly Il2CppSystem.Collections.Generic.Dictionary<AttrName, AttrName> DelCostValueDic = Map(
            (AttrName.Satiety, AttrName.SatietyDelCost), (AttrName.Spirit, AttrName.SpiritDelCost),
            (AttrName.energe, AttrName.EnergeDelCost), (AttrName.vitality, AttrName.VitalityDelCost));

        public long ownerInstanceId;
        public Il2CppSystem.Collections.Generic.Dictionary<AttrName, Attr> AttrDict = new();
        /// <summary>Stand-in: each stat's current value.</summary>
        public readonly Dictionary<AttrName, float> Values = new();

        public int GetTotalValue_Int(AttrName name) =>
            AttrDict.TryGetValue(name, out var attr) ? attr.BaseValue + attr.StrengtheningValue : 0;

        /// <summary>
        /// Changes a stat by value, scaled by the owner's ratio for its sign and kept within 0 and
        /// the stat's maximum, and raises the change inside the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CostAttrValue(AttrName attrName, float value, long targetInstanceId, EffectArgsType argsType,
            bool isDependency, bool isShowTips, VitalityChangeSourceType sourceType, int configId)
        {
            var add = value;
            if ((value >= 0 ? AddCostValueDic : DelCostValueDic).TryGetValue(attrName, out var ratioName)
                && AttrDict.TryGetValue(ratioName, out var ratio) && ratio.isSingle)
                add *= 1 + Math.Clamp(ratio.BaseValue + ratio.StrengtheningValue, ratio.Min, ratio.Max) / GameKey.Attr_ScalingRatio;
            Values.TryGetValue(attrName, out var before);
            var after = Math.Max(0, before + add);
            if (MaxAttrValueDic.TryGetValue(attrName, out var maxName))
                after = Math.Min(after, GetTotalValue_Int(maxName));
            Values[attrName] = after;
            BTEffectManager.TriggerAttrChange(ownerInstanceId, attrName, add, before, after, targetInstanceId);
        }

        private static Il2CppSystem.Collections.Generic.Dictionary<AttrName, AttrName> Map(params (AttrName, AttrName)[] pairs)
        {
            var map = new Il2CppSystem.Collections.Generic.Dictionary<AttrName, AttrName>();
            foreach (var (stat, attr) in pairs) map[stat] = attr;
            return map;
        }
    }

    public static class BTEffectManager
    {
        /// <summary>The game's stat-change event; its effects are not part of the stand-in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TriggerAttrChange(long ownerId, AttrName attrName, float addValue, float curValue,
            float resultValue, long targetId)
        {
        }
    }

    public sealed class AgentAction : Il2CppSystem.Object
    {
        public int ActionId;
        public int MatchedFuncId;
        /// <summary>The press this action belongs to.</summary>
        public long ParentId;
        public long TargetId;
    }

    public sealed class AgentActionSource : Il2CppSystem.Object
    {
        public AgentAction CurrentAction;
        /// <summary>Actions waiting to run.</summary>
        public Il2CppSystem.Collections.Generic.List<AgentAction> ActionList = new();
    }

    public sealed class ActionComponent
    {
        public long ownerInstanceId;
        public Config_Action ActionConfig;

        /// <summary>Plays an action; the host sets the source's current action first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayAction(long targetId, Config_Action config) => ActionConfig = config;

        /// <summary>Ends the running action, clearing the owner's current action.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveActionCall(long btArgsId, bool forceBroken)
        {
            BattleLogicWorld.Instance._ActionManager.GetActionSource(ownerInstanceId).CurrentAction = null;
            ActionConfig = null;
        }
    }

    public sealed class ActionManager
    {
        private readonly Dictionary<long, AgentActionSource> _sources = new();

        public AgentActionSource GetActionSource(long agentId) =>
            _sources.TryGetValue(agentId, out var source) ? source : _sources[agentId] = new AgentActionSource();

        /// <summary>Pays the end-of-use reward of the action's function to the agent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryExecuteFurnitureFuncReward(AgentAction action, long agentId)
        {
            var agent = BattleLogicWorld.Instance._AgentManager.GetAgent(agentId);
            if (!ConfigManager.Instance._Config_FurnitureFunc_Dict.TryGetValue(action.MatchedFuncId, out var func)
                || func.RewardValue == 0 || AgentTools.GetAgentComponent<AttributeComponent>(agent) is not { } attributes)
                return false;
            attributes.CostAttrValue(func.RewardAttr, func.RewardValue, action.TargetId, EffectArgsType.Success,
                false, true, VitalityChangeSourceType.Skill, 0);
            return true;
        }
    }

    /// <summary>The effect that fills a stat up to a value.</summary>
    public sealed class AE_AddCostAttr_Float : Il2CppSystem.Object
    {
        public AttrName NameAttr;
        /// <summary>The value the stat is filled to; -1 fills nothing.</summary>
        public float MaxValue;
        /// <summary>Stand-in: whose stat, on which furniture.</summary>
        public AttributeComponent Owner;
        public long TargetId;
        public int ConfigId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run()
        {
            if (MaxValue == -1) return;
            Owner.Values.TryGetValue(NameAttr, out var current);
            Owner.CostAttrValue(NameAttr, MaxValue - current, TargetId, EffectArgsType.Cost, false, false,
                VitalityChangeSourceType.SkillCost, ConfigId);
        }
    }
}
