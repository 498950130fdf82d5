using System.Collections.Generic;

namespace ExactNumbers.Core
{
    /// <summary>
    /// A menu screen as the game laid it out: its configuration id and its buttons.
    /// </summary>
    public sealed record MenuState(int ConfigId, IReadOnlyList<MenuButton> Buttons);

    /// <summary>
    /// One button of a menu: its function id and its preview text.
    /// </summary>
    public sealed record MenuButton(int FuncId, string Preview);

    /// <summary>
    /// A menu the loading page knows under its own page id and keys.
    /// </summary>
    public sealed record KeyedMenu(string PageId, IReadOnlyList<string> Keys);
}
