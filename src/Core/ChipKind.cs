/*
 * Three kinds of chip: gain, cost and cap.
 */
namespace ExactNumbers.Core;

public enum ChipKind
{
    Gain,
    Cost,
    Cap,
}
