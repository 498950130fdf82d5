/*
 * Parses one raw game interface message made of a type field, a target page, a message name and a
 * JSON body, joined by Separator. Only messages of PageMessageType count, and a menu message also
 * yields a PageMenu built from its button list. The JSON body is then walked recursively to gather
 * distinct preview strings and recipe products, each capped at MaxPreviews. When the JSON cannot
 * be read, the result is Nothing, except for a menu message, which still yields an empty menu for
 * its page.
 */
using System.Text.Json;

namespace ExactNumbers.Core;

public static class GameMessage
{
    public const int MaxLength = 1_000_000;
    public const int MaxPreviews = 256;
    public const int MaxRecipeKeyLength = 200;
    public const string MenuMessage = "WebUI_SelectMenu_MenuMsg";

    const char Separator = '\u001E';
    const string PageMessageType = "8";
    const string PreviewField = "attrDelta";
    const string ProductPreviewField = "productAttrDelta";

    public static GameFacts Read(string? raw)
    {
        if (raw is null || raw.Length > MaxLength) return GameFacts.Nothing;

        // Three separators are required, so a raw string shaped like type, page, name, body yields
        // four fields; anything shorter, or a first field other than PageMessageType, is ignored
        // before any JSON is parsed.
        var first = raw.IndexOf(Separator);
        var second = first < 0 ? -1 : raw.IndexOf(Separator, first + 1);
        var third = second < 0 ? -1 : raw.IndexOf(Separator, second + 1);
        if (third < 0 || !raw.AsSpan(0, first).Equals(PageMessageType, StringComparison.Ordinal))
            return GameFacts.Nothing;

        var isMenu = raw.AsSpan(second + 1, third - second - 1)
            .Equals(MenuMessage, StringComparison.Ordinal);
        // The page id is kept only for menu messages, because only they produce a PageMenu.
        var targetPage = isMenu ? raw[(first + 1)..second] : "";
        try
        {
            // The body is parsed as a slice of the raw string after the third separator, with no
            // substring copied.
            using var document = JsonDocument.Parse(raw.AsMemory(third + 1));
            var root = document.RootElement;
            var menu = isMenu ? MenuOf(targetPage, root) : null;
            var previews = new List<string>();
            var products = new List<RecipeProduct>();
            // Collect runs on the whole root, so preview texts on menu buttons land both in the
            // menu and in the preview list.
            Collect(root, previews, products);
            return new GameFacts(menu, previews, products);
        }
        catch (Exception exception) when (exception is JsonException
                                             or InvalidOperationException
                                             or ArgumentException)
        {
            // A malformed menu still reports its page with no buttons, while other malformed
            // messages contribute nothing.
            return isMenu ? UnreadableMenu(targetPage) : GameFacts.Nothing;
        }
    }

    // A malformed menu still starts a page.
    static GameFacts UnreadableMenu(string pageId) =>
        new(new PageMenu(pageId, Array.Empty<string>(), Array.Empty<int?>()),
            Array.Empty<string>(), Array.Empty<RecipeProduct>());

    /// <summary>
    /// This returns null, not an empty menu, when the data has no btnList array. Each button adds
    /// one text and one id at the same index, so the two lists stay parallel.
    /// </summary>
    static PageMenu? MenuOf(string pageId, JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("btnList", out var buttons) ||
            buttons.ValueKind != JsonValueKind.Array) return null;

        var texts = new List<string>();
        var ids = new List<int?>();
        foreach (var button in buttons.EnumerateArray())
        {
            texts.Add(PreviewOf(button));
            ids.Add(FuncIdOf(button));
        }
        return new PageMenu(pageId, texts, ids);
    }

    /// <summary>
    /// Only a positive Int32 counts: zero, negatives, fractions, values that overflow Int32 and
    /// non-number funcId values all give null.
    /// </summary>
    static int? FuncIdOf(JsonElement button) =>
        button.ValueKind == JsonValueKind.Object &&
        button.TryGetProperty("funcId", out var id) &&
        id.ValueKind == JsonValueKind.Number &&
        id.TryGetInt32(out var value) && value > 0
            ? value
            : null;

    /// <summary>
    /// A missing or non-string preview gives an empty string, so the button still keeps its slot in
    /// the parallel lists.
    /// </summary>
    static string PreviewOf(JsonElement button)
    {
        if (button.ValueKind != JsonValueKind.Object ||
            !button.TryGetProperty(PreviewField, out var preview)) return "";
        if (preview.ValueKind != JsonValueKind.String) return "";
        return preview.GetString() ?? "";
    }

    /// <summary>
    /// A string under attrDelta or productAttrDelta is taken as a preview and not descended into.
    /// Every other property value and every array item is searched recursively, and scalars are
    /// ignored.
    /// </summary>
    static void Collect(JsonElement element, List<string> previews, List<RecipeProduct> products)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // Products are checked before the object's own properties are walked, so an
                // enclosing recipe is added before any nested ones. Products are not deduplicated.
                if (products.Count < MaxPreviews &&
                    ProductOf(element) is { } product) products.Add(product);
                foreach (var property in element.EnumerateObject())
                    if ((property.NameEquals(PreviewField) || property.NameEquals(ProductPreviewField)) &&
                        property.Value.ValueKind == JsonValueKind.String)
                        Add(property.Value.GetString(), previews);
                    else
                        Collect(property.Value, previews, products);
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray()) Collect(item, previews, products);
                break;
        }
    }

    /// <summary>
    /// A recipeKey given as a number keeps its raw JSON text, so 42 becomes "42" and 4.0 stays
    /// "4.0". Any other kind becomes empty and is rejected, as is a blank delta, a delta over
    /// PageCommand.MaxPreviewLength characters or a key over MaxRecipeKeyLength.
    /// </summary>
    static RecipeProduct? ProductOf(JsonElement recipe)
    {
        if (!recipe.TryGetProperty(ProductPreviewField, out var preview) ||
            preview.ValueKind != JsonValueKind.String) return null;
        if (!recipe.TryGetProperty("recipeKey", out var key)) return null;
        var delta = preview.GetString() ?? "";
        var id = key.ValueKind switch
        {
            JsonValueKind.String => key.GetString() ?? "",
            JsonValueKind.Number => key.GetRawText(),
            _ => ""
        };
        return string.IsNullOrWhiteSpace(delta) || delta.Length > PageCommand.MaxPreviewLength ||
               id.Length is 0 or > MaxRecipeKeyLength
            ? null
            : new RecipeProduct(id, delta);
    }

    static void Add(string? preview, List<string> previews)
    {
        if (string.IsNullOrWhiteSpace(preview) || preview.Length > PageCommand.MaxPreviewLength) return;
        // Duplicates are compared ordinally with a linear scan, which MaxPreviews keeps short, and
        // the first occurrence decides the order.
        if (previews.Count >= MaxPreviews || previews.Contains(preview)) return;
        previews.Add(preview);
    }
}
