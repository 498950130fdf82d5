/*
 * Sorts a CostCall into a TickVerdict in two levels: Judge or JudgeReward screens the kind of
 * call, then JudgeChange checks dependency, the change record, a zero value and clamping, and
 * returns the passed-in counted verdict only if all pass.
 */
namespace ExactNumbers.Core;

/// <summary>
/// 「这次调用该不该算」的两级判据。纯函数,不碰 Unity。<br/>
/// 名字 / src 不进判据。
/// </summary>
public static class TickRule
{
    /// <summary>浮点容差:单精度差值会浮一点</summary>
    public const float Tolerance = 0.001f;

    /// <summary>
    /// Checks run in order, so a non-action call on non-furniture reports NotAction, not
    /// NotFurniture.
    /// </summary>
    public static TickVerdict Judge(CostCall call)
    {
        if (call.Stat is null) return TickVerdict.NotChipStat;
        if (!call.IsAction) return TickVerdict.NotAction;
        if (!call.IsFurniture || call.ConfigId <= 0) return TickVerdict.NotFurniture;
        return JudgeChange(call, TickVerdict.Kept);
    }

    /// <summary>活动发奖:跳过第一级的操作 / 家具判据</summary>
    public static TickVerdict JudgeReward(CostCall call) =>
        call.Stat is null ? TickVerdict.NotChipStat : JudgeChange(call, TickVerdict.Reward);

    /// <summary>
    /// With Requested 10, Before 95 and After 100, Applied is 5 and differs by 5, so the change is
    /// clamped.
    /// </summary>
    public static bool IsClamped(StatChange change) =>
        Math.Abs(change.Applied - change.Requested) > Tolerance;

    /// <summary>
    /// Dependency is tested before the change record, so a dependency with no change still yields
    /// Dependency.
    /// </summary>
    private static TickVerdict JudgeChange(CostCall call, TickVerdict counted)
    {
        if (call.IsDependency) return TickVerdict.Dependency;
        if (call.Change is not { } change) return TickVerdict.NoChange;
        if (call.Value == 0) return TickVerdict.Zero;
        return IsClamped(change) ? TickVerdict.Clamped : counted;
    }
}
