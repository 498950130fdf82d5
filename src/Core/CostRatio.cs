/*
 * Turns a RatioStat into a ratio by clamping base plus strengthening to [Min, Max] and dividing by
 * scalingRatio; Apply then scales an amount by ratio plus one.
 */
namespace ExactNumbers.Core;

/// <summary>
/// 实际数值比 = RatioStat 归一化 / ScalingRatio。<br/>
/// 归一:真值 = base + val, clamp 到 [Min, Max],除以 ScalingRatio。<br/>
/// IsSingle=false 恒为 0。<br/>
/// 乘区形式是 <c>(ratio + 1) * amount</c>。
/// </summary>
public readonly record struct RatioStat(
    int BaseValue,
    int StrengtheningValue,
    int Min,
    int Max,
    bool IsSingle);

public static class CostRatio
{
    /// <summary>实际数值比;单属性开关关掉则为 0,结果不是有限数则为 null</summary>
    public static float? Of(RatioStat stat, float scalingRatio)
    {
        if (!stat.IsSingle) return 0;
        var v = stat.BaseValue + stat.StrengtheningValue;
        if (v < stat.Min) v = stat.Min;
        else if (v > stat.Max) v = stat.Max;
        // Float division: a scalingRatio of 0 gives infinity or NaN, which returns null; 150
        // clamped to Max 100 with scale 200 gives 0.5.
        var r = v / scalingRatio;
        return float.IsFinite(r) ? r : null;
    }

    /// <summary>套用到点数上(归一化后)</summary>
    public static float Apply(float ratio, int amount) => (ratio + 1) * amount;

    public static double Apply(float ratio, double amount) => (ratio + 1d) * amount;
}
