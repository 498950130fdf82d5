using System;
using ExactNumbers.Core;

namespace ExactNumbers.Adapters;

/// What the measuring step works with: the measurer, the file it drains into, the recipe
/// sites, and the trace it writes to.
internal sealed record Measuring(
    Measurer Measurer,
    MeasuredFile File,
    RecipeSites Recipes,
    Action<string> Trace,
    Action FlushTrace);
