/*
 * The four character stats the mod works with.
 */
namespace ExactNumbers.Core;

public enum Stat
{
    Satiety,
    Morale,
    Stamina,
    Vitality,
}
