/*
 * Reads the furniture select menu from the game's UI state: the selected config id, plus each
 * button's function id and preview text. It returns null when the menu is not active or its state
 * cannot be cast or has no button list.
 */
using System.Collections.Generic;
using ExactNumbers.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime;

namespace ExactNumbers.Adapters
{
    /// <summary>Reads the furniture select menu.</summary>
    internal static class MenuReader
    {
        /// <summary>
        /// The menu's native type is resolved on first use and reused afterwards.
        /// </summary>
        private static Il2CppSystem.Type? _screen;
        /// <summary>The select menu's state, or null when it is not on the screen.</summary>
        public static MenuState? Read()
        {
            var game = GameSingleton.Existing<ReduxUISystem>();
            var screen = _screen ?? (_screen = Il2CppType.Of<WebUI_SelectMenu>());
            if (game == null || !game.IsUIActive(screen))
            {
                return null;
            }
            var state = game.GetStateByUI(screen)?.TryCast<State_Web_SelectMenu>();
            var btnList = state?.BtnList;
            if (state == null || btnList == null)
            {
                return null;
            }
            var buttons = new List<MenuButton>();
            for (var i = 0; i < btnList.Count; i++)
            {
                var button = btnList[i];
                // A missing button or id gives function 0 and null text, so the list keeps one
                // entry per button in order.
                buttons.Add(new MenuButton(button?.FuncId?.Value ?? 0, button?.AttrDelta?.Value));
            }
            return new MenuState(state.SelectConfigId, buttons);
        }
    }
}
