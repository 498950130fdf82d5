/*
 * Result types for loading measurements: the store, other versions' raw JSON, and a count of
 * skipped entries.
 */
namespace ExactNumbers.Core;

public sealed record OtherVersion(string Version, string Json);

public sealed record MeasureLoad(
    MeasureStore Store,
    IReadOnlyList<OtherVersion> Others,
    int Skipped);
