/*
 * Describes one stat-changing cost call as plain data, holding the request, the recorded change
 * and the stat cap, so that TickRule can judge it without the game.
 */
namespace ExactNumbers.Core;

/// <summary>
/// CostXXX 调用的游戏无关表达。<br/>
/// 把该不该算抽成纯函数,测试就能打得动。
/// </summary>
public sealed record CostCall(
    string Attr,
    /// <remarks>null = 非属性变更</remarks>
    Stat? Stat,
    /// <remarks>想改的量</remarks>
    float Value,
    /// <remarks>按物品分格子</remarks>
    long Target,
    string ArgsType,
    bool IsAction,
    bool IsDependency,
    string Source,
    bool IsFurniture,
    int ConfigId,
    /// <remarks>实际落到的那一次变更;没有时为 null</remarks>
    StatChange? Change,
    /// <remarks>属性上限,≤0 表示没上限</remarks>
    float Max,
    int ActionId,
    int FuncId,
    int GameSeconds,
    /// <remarks>数值直接写成 Value 而不是叠加</remarks>
    bool IsFillTo = false)
{
    /// <summary>奖励调用的 ArgsType:EffectArgsType.Success</summary>
    public const string RewardArgsType = "Success";

    /// <summary>奖励调用的 Source:VitalityChangeSourceType.Skill</summary>
    public const string RewardSource = "Skill";

    /// <summary>
    /// 不截断时本应到达的值:变更前的值加上想改的量。没有变更记录时为 null。
    /// </summary>
    public float? Reach => Change is { } c ? c.Before + Value : null;

    /// <summary>
    /// True only when a change was recorded, Max is positive and After is within 0.001 of it; with
    /// Max 100, an After of 99.9995 counts.
    /// </summary>
    public bool IsAtMax => Change is { } c && Max > 0 && c.After >= Max - 0.001f;

    /// <summary>
    /// Both ArgsType and Source must equal the reward constants; either one alone does not mark a
    /// reward.
    /// </summary>
    public bool IsReward => ArgsType == RewardArgsType && Source == RewardSource;
}
