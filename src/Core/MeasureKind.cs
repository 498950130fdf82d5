/*
 * Whether a measure counts per use or per hour.
 */
namespace ExactNumbers.Core;

public enum MeasureKind
{
    PerUse,
    PerHour,
}
