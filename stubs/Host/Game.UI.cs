/*
 * Stand-in for the game's web UI side (GameCore.HotUpdate.ReduxUI), which can't be had here: the
 * UI system with its web view, the select menu's state, and the crafting table's recipe builder,
 * which fills a recipe's furniture preview before the recipe has its key.
 */
using System.Runtime.CompilerServices;
using Vuplex.WebView;

namespace GameCore.HotUpdate.ReduxUI
{
    public sealed class ReduxUISystem : BaseSingleton<ReduxUISystem>
    {
        private readonly Dictionary<Il2CppSystem.Type, Il2CppSystem.Object> _open = new();
        private readonly WebUILayer _webUILayer = new();

        /// <summary>Stand-in: shows a UI with its state.</summary>
        public void Open(Il2CppSystem.Type ui, Il2CppSystem.Object state) => _open[ui] = state;

        public bool IsUIActive(Il2CppSystem.Type ui) => _open.ContainsKey(ui);

        public Il2CppSystem.Object GetStateByUI(Il2CppSystem.Type ui) => _open.TryGetValue(ui, out var state) ? state : null;

        public WebUILayer GetWebUILayer() => _webUILayer;
    }

    public sealed class WebUILayer
    {
        public CanvasWebViewPrefab canvasWebViewPrefab = new();
    }

    /// <summary>A value kept in a UI state.</summary>
    public sealed class StateValue<T>(T value)
    {
        public T Value { get; } = value;
    }

    public sealed class WebUI_SelectMenu
    {
    }

    public sealed class State_Web_SelectMenu : Il2CppSystem.Object
    {
        /// <summary>The furniture the menu was opened on.</summary>
        public int SelectConfigId;
        public Il2CppSystem.Collections.Generic.List<SelectMenuBtn> BtnList = new();
    }

    public sealed class SelectMenuBtn
    {
        public StateValue<int> FuncId;
        public StateValue<string> AttrDelta;
    }

    public sealed class Data_Web_ToolTable_Recipe
    {
        public StateValue<string> RecipeKey;
        public StateValue<string> ProductAttrDelta;
    }

    public sealed class RecipeStaticInfo
    {
        public string RecipeKey;
    }

    public static class Reducer_Web_ToolTable
    {
        private static readonly Dictionary<int, RecipeStaticInfo> Built = new();

        /// <summary>Writes the product's furniture preview into the recipe.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FillFurnitureBrief(Config_Item productConfig, Data_Web_ToolTable_Recipe recipeData) =>
            recipeData.ProductAttrDelta = new StateValue<string>(productConfig.ProductAttrDelta);

        /// <summary>The product's recipe, built on first use: its preview is filled before it has a key.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RecipeStaticInfo GetOrBuildRecipeStatic(Config_Item productConfig)
        {
            if (Built.TryGetValue(productConfig.ID, out var built)) return built;
            var recipe = new Data_Web_ToolTable_Recipe();
            FillFurnitureBrief(productConfig, recipe);
            recipe.RecipeKey = new StateValue<string>("recipe_" + productConfig.ID);
            return Built[productConfig.ID] = new RecipeStaticInfo { RecipeKey = recipe.RecipeKey.Value };
        }
    }
}
