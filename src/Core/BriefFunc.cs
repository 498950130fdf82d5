/*
 * Which function of a furniture the crafting table's preview of it was built from, worked out
 * from the furniture's functions as the config lists them.
 */
namespace ExactNumbers.Core;

/// <summary>One function of a furniture as the config lists it.</summary>
public sealed record FurnitureFunc(int Id, int RecommendWeight, string Preview);

/// <summary>The function chosen for one furniture; the default value means nothing was read.</summary>
public readonly record struct BriefChoice(bool IsRead, int SlotType, FurnitureFunc? Func);

public static class BriefFunc
{
    /// <summary>
    /// The recommended function: the greatest RecommendWeight, the earliest in config order on a
    /// tie, skipping the places the config has no function for; null when there is none.
    /// </summary>
    public static FurnitureFunc? Choose(int slotType, IReadOnlyList<FurnitureFunc?> funcs)
    {
        FurnitureFunc? chosen = null;
        foreach (var func in funcs)
            if (func is not null && (chosen is null || func.RecommendWeight > chosen.RecommendWeight))
                chosen = func;
        return chosen;
    }
}
