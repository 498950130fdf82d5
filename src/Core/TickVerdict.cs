/*
 * Outcome recorded for a tick: kept, or one named alternative.
 */
namespace ExactNumbers.Core;

public enum TickVerdict
{
    Kept,
    NotChipStat,
    NotAction,
    NotFurniture,
    Dependency,
    NoChange,
    Zero,
    Clamped,
    NoUse,
    NoFunc,
    Reward,
    RewardInRate,
}
