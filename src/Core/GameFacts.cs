/*
 * Holds what one game message yielded: an optional page menu, distinct preview texts and recipe
 * products, with Nothing as the shared empty result.
 */
namespace ExactNumbers.Core;

public sealed record GameFacts(
    PageMenu? Menu,
    IReadOnlyList<string> Previews,
    IReadOnlyList<RecipeProduct> Products)
{
    public static readonly GameFacts Nothing = new(null, Array.Empty<string>(), Array.Empty<RecipeProduct>());
}
