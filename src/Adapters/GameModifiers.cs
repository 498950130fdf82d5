/*
 * Turns the leading role's attribute data into cost ratios keyed by stat and sign, up to two per
 * stat in Stats. Read clears a reused dictionary, fills it through TryRead and AddRatio, and hands
 * back the caller's current Modifiers when the readings match it, so nothing new is built while
 * values hold steady. A missing role or any exception falls back to Modifiers.None.
 */
using System;
using System.Collections.Generic;
using ExactNumbers.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;

namespace ExactNumbers.Adapters;

/// <summary>
/// Reads the leading character's satiety, morale, stamina and vitality, derives the ratio each
/// conversion's cost is scaled by, and reports them together as a Modifiers.
/// </summary>
internal sealed class GameModifiers
{
    private static readonly (Stat, AttrName)[] Stats =
    {
        (Stat.Satiety, AttrName.Satiety),
        (Stat.Morale, AttrName.Spirit),
        (Stat.Stamina, AttrName.energe),
        (Stat.Vitality, AttrName.vitality),
    };

    private readonly Action<string> _log;
    /// <summary>
    /// Cleared and refilled on every read instead of allocating a new dictionary each second.
    /// </summary>
    private readonly Dictionary<RatioKey, float> _read = new();
    private bool _hasReportedFailure;

    public GameModifiers(Action<string> log)
    {
        _log = log;
    }

    public Modifiers Read(Modifiers current)
    {
        try
        {
            _read.Clear();
            if (!TryRead(_read))
                return Modifiers.None;
            // Returning current itself lets the caller's SameAs check find no change.
            return current.Holds(_read) ? current : new Modifiers(_read);
        }
        catch (Exception ex)
        {
            // Reported once, since this is read every second.
            if (!_hasReportedFailure)
                _log("could not read the character's modifiers, showing base numbers (reported once): " + ex);
            _hasReportedFailure = true;
            return Modifiers.None;
        }
    }

    /// <summary>
    /// Adds an entry for each (stat, sign) whose attribute is readable, and nothing otherwise — a stat with
    /// an unreadable (stat, sign) is simply absent from the result. No leading role, or no readable
    /// attributes, gives false.
    /// </summary>
    private static bool TryRead(Dictionary<RatioKey, float> ratios)
    {
        BattleLogicWorld? world = GameSingleton.Existing<BattleLogicWorld>();
        LeadingRole? role = world?._AgentManager?.GetLeadingRole();
        if (role == null)
            return false;
        var attributes = AgentTools.GetAgentComponent<AttributeComponent>(role)?.AttrDict;
        var addName = AttributeComponent.AddCostValueDic;
        var delName = AttributeComponent.DelCostValueDic;
        if (attributes == null || addName == null || delName == null)
            return false;
        // One scaling value, read once, applies to every ratio in this read.
        float scaling = GameKey.Attr_ScalingRatio;
        foreach (var (stat, name) in Stats)
        {
            // Each stat gives up to two entries: true reads through AddCostValueDic, false through
            // DelCostValueDic.
            AddRatio(ratios, new RatioKey(stat, true), addName, attributes, name, scaling);
            AddRatio(ratios, new RatioKey(stat, false), delName, attributes, name, scaling);
        }
        return true;
    }

    /// <summary>
    /// One ratio: named by (stat, sign), read by the leaf attribute that sign reads through, scaled by the
    /// character's scaling percentage, and added to the result only if every value involved is readable
    /// (CostRatio.Of returns null otherwise).
    /// </summary>
    private static void AddRatio(Dictionary<RatioKey, float> ratios, RatioKey key, Il2CppSystem.Collections.Generic.Dictionary<AttrName, AttrName> ratioNames,
        Il2CppSystem.Collections.Generic.Dictionary<AttrName, Attr> attributes, AttrName name, float scaling)
    {
        // A stat missing from this sign's map, or a leaf attribute the role lacks or holds as
        // null, adds nothing.
        if (!ratioNames.TryGetValue(name, out AttrName leaf))
            return;
        if (!attributes.TryGetValue(leaf, out Attr? attr) || attr == null)
            return;
        float? value = CostRatio.Of(
            new RatioStat(attr.BaseValue, attr.StrengtheningValue, attr.Min, attr.Max, attr.isSingle),
            scaling);
        // A null ratio leaves the key absent, since the dictionary was cleared at the start of
        // this read.
        if (value is { } ready)
            ratios[key] = ready;
    }

    /// <summary>
    /// The stat read through the game's attribute, or null for an attribute none of them reads.
    /// </summary>
    public static Stat? StatOf(AttrName name)
    {
        // Linear search over the four pairs; the first match wins.
        foreach (var (stat, attrName) in Stats)
        {
            if (attrName == name)
                return stat;
        }
        return null;
    }
}
