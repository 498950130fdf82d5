namespace ExactNumbers.Core;

/// <summary>
/// 当前页的选项菜单:各选项的预览文本 + Func.Id。
/// </summary>
public sealed record PageMenu(
    /// <remarks>当前显示的那页的 Id</remarks>
    string PageId,
    /// <remarks>各选项的预览文本</remarks>
    IReadOnlyList<string> Previews,
    /// <remarks>各选项的 Func.Id,没有则为 null</remarks>
    IReadOnlyList<int?> FuncIds);

/// <summary>
/// 一个选项点了能拿到的配方类词条。<br/>
/// <paramref name="RecipeKey"/>:配方键;<paramref name="Preview"/>:预览文本,可为 null。
/// </summary>
public sealed record RecipeProduct(string RecipeKey, string? Preview);
