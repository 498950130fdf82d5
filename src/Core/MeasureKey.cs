namespace ExactNumbers.Core;

/// <summary>What a measurement stands for: one stat on one furniture-function.</summary>
public readonly record struct MeasureKey(MeasureSite Site, Stat Stat);
