namespace ExactNumbers.Core;

/// <summary>
/// One amount measured from a finished use, with the reach it got to and
/// whether it ended at the maximum.
/// </summary>
public sealed record UseSample(MeasureKey Key, bool IsRate, double Amount, double Reach, bool EndedAtMax, bool IsFillTo);

/// <summary>An action's start with its function, target and press, kept as
/// plain values.</summary>
public sealed record UseStart(int ActionId, long Target, int FuncId, bool IsIndefinite, int At, long Press = 0)
{
    /// <summary>Whether this start carries on the one before it: the same
    /// press, target and function, with neither of them indefinite.</summary>
    public bool Continues(UseStart before) =>
        Press > 0 && Press == before.Press && Target == before.Target && FuncId == before.FuncId &&
        !IsIndefinite && !before.IsIndefinite;
}
