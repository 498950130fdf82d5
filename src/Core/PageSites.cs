/*
 * Turns one page's previews into the label keys to look up. Answer walks the menu previews. Each
 * preview takes its function id from the page data, or else from the matching live menu button. A
 * key is tied to a measure site only when the live state lines up with the menu. Recipe products
 * get keys only when their noted site was measured on the same preview. All keys are then merged
 * into one list with no empties or repeats, and Plain is the fallback that keys the menu by its
 * previews alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExactNumbers.Core
{
    /// <summary>What one menu button was read as: its preview's position, the function named by
    /// the page data, the function the live state ran, and the label key built from them.</summary>
    public sealed record MenuRead(int Index, int? JsonFunc, int? StateFunc, string Key);

    /// <summary>The labels of one page: the keyed menu, the recipe labels and every key to look up.</summary>
    public sealed record GameAnswer(
        KeyedMenu Menu,
        IReadOnlyDictionary<string, string> Recipes,
        IReadOnlyList<string> Keys,
        IReadOnlyList<MenuRead> Reads)
    {
        /// <summary>
        /// One shared empty map is handed to every plain answer.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> NoRecipes = new Dictionary<string, string>();

        /// <summary>The answer with no state and no recipes: the menu keyed by its previews alone.</summary>
        public static GameAnswer Plain(GameFacts facts)
            => new GameAnswer(
                facts.Menu == null ? null : new KeyedMenu(facts.Menu.PageId, facts.Menu.Previews),
                NoRecipes,
                facts.Previews,
                Array.Empty<MenuRead>());
    }

    /// <summary>Builds a page's answer from its menu previews, the live menu state and the noted recipe sites.</summary>
    public static class PageSites
    {
        public static GameAnswer Answer(GameFacts facts, MenuState state, RecipeSites recipes)
        {
            var reads = MenuReads(facts.Menu, state);
            var menu = facts.Menu == null
                ? null
                : new KeyedMenu(facts.Menu.PageId, reads.Select(read => read.Key).ToList());
            var recipeKeys = RecipeKeys(facts.Products, recipes);
            // The order is previews, then menu keys, then recipe keys. Empty keys are dropped, and
            // Distinct keeps the first copy, so a key shared by a preview and a button appears
            // once, in the preview's place.
            var keys = facts.Previews
                .Concat(menu?.Keys ?? Array.Empty<string>())
                .Concat(recipeKeys.Values)
                .Where(key => key.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            return new GameAnswer(menu, recipeKeys, keys, reads);
        }

        private static List<MenuRead> MenuReads(PageMenu menu, MenuState state)
        {
            var reads = new List<MenuRead>();
            if (menu == null)
                return reads;

            // The state is only trusted when it is live and has one button per preview.
            var live = state != null && state.ConfigId > 0 && state.Buttons.Count == menu.Previews.Count ? state : null;
            for (var i = 0; i < menu.Previews.Count; i++)
            {
                var preview = menu.Previews[i];
                int? jsonFunc = i < menu.FuncIds.Count ? menu.FuncIds[i] : null;
                int? stateFunc = live == null ? null : StateFunc(live.Buttons[i], preview);
                // The page data's function wins. The state's function is used only when the data
                // has no entry at this index, and 0 when neither has one.
                var func = jsonFunc ?? stateFunc.GetValueOrDefault();
                MeasureSite? site = live == null ? null : new MeasureSite(live.ConfigId, func);
                reads.Add(new MenuRead(i, jsonFunc, stateFunc, LabelKey.For(site, preview)));
            }
            return reads;
        }

        /// <summary>The button's function, but only when the button shows the same preview.</summary>
        private static int? StateFunc(MenuButton button, string preview)
        {
            if (button.FuncId <= 0)
                return null;
            // A button with no preview of its own is accepted; only a differing preview rules it
            // out.
            if (button.Preview != null && button.Preview != preview)
                return null;
            return button.FuncId;
        }

        private static Dictionary<string, string> RecipeKeys(IReadOnlyList<RecipeProduct> products, RecipeSites recipes)
        {
            var keys = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var product in products)
            {
                // A product whose recipe is unnoted or was measured on another preview gets no
                // entry. A repeated recipe key keeps the last product's label.
                if (recipes.For(product.RecipeKey, product.Preview) is MeasureSite site)
                    keys[product.RecipeKey] = LabelKey.For(site, product.Preview);
            }
            return keys;
        }
    }
}
