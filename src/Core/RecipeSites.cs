/*
 * Keeps the site and preview of each recipe key's last measurement, capped at MaxRecipes entries.
 * A lookup hands back the site only while the preview still matches.
 */
using System;
using System.Collections.Generic;

namespace ExactNumbers.Core
{
    /// <summary>Where a recipe was measured, and the preview it was measured on.</summary>
    public sealed record RecipeSite(MeasureSite Site, string Preview);

    /// <summary>The noted measurement of each recipe. A measurement labels only the preview it was
    /// measured on.</summary>
    public sealed class RecipeSites
    {
        public const int MaxRecipes = 4096;

        private readonly Dictionary<string, RecipeSite> _sites = new Dictionary<string, RecipeSite>(StringComparer.Ordinal);

        public int Count => _sites.Count;

        /// <summary>Notes a recipe's site; a new recipe is refused once the ledger is full.</summary>
        public bool Note(string recipeKey, RecipeSite site)
        {
            // A full ledger still lets a known recipe be noted again; only new keys are refused.
            if (!_sites.ContainsKey(recipeKey) && _sites.Count >= MaxRecipes)
                return false;
            _sites[recipeKey] = site;
            return true;
        }

        public void Forget(string recipeKey)
        {
            _sites.Remove(recipeKey);
        }

        public MeasureSite? For(string recipeKey, string preview)
        {
            // This is an ordinal comparison, so if the recipe's preview has changed since it was
            // measured, the old site no longer applies.
            if (!_sites.TryGetValue(recipeKey, out var site) || site.Preview != preview)
                return null;
            return site.Site;
        }
    }
}
