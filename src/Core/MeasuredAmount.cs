namespace ExactNumbers.Core;

/// <summary>One call's measured amount, and how much further the measured kind could still reach.</summary>
/// <param name="Amount">What the call measured.</param>
/// <param name="Reach">How much further the measured kind could still reach at the time of the call.</param>
public readonly record struct MeasuredAmount(double Amount, double Reach);
