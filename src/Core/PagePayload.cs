/*
 * Builds the JSON sent to the page by joining strings, passing every string value through
 * JsText.Literal. Game wraps a sequence number, the menu, the recipes and the label map. Labels
 * maps each key to its chip list: the key is split by LabelKey.Parse into site and language, and
 * ChipLabels.For then produces the chips. Recipes are sorted by key in ordinal order, so the
 * output does not depend on dictionary order.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ExactNumbers.Core
{
    /// <summary>
    /// What the loading page is sent, rendered by hand as a JSON literal.
    /// </summary>
    public static class PagePayload
    {
        /// <summary>
        /// An empty key sequence renders as "{}". Keys are emitted in the order given, without
        /// removing duplicates.
        /// </summary>
        public static string Labels(IEnumerable<string> keys, Modifiers modifiers, MeasureStore measured, bool isChinese)
            => "{" + string.Join(",", keys.Select(key => JsText.Literal(key) + ":" + Chips(LabelsFor(key, modifiers, measured, isChinese)))) + "}";

        public static string Game(int seq, GameAnswer answer, IEnumerable<string> labelKeys, Modifiers modifiers, MeasureStore measured, bool isChinese)
            => "{\"seq\":" + seq.ToString(CultureInfo.InvariantCulture) +
               ",\"menu\":" + Menu(answer.Menu) +
               ",\"recipes\":" + Recipes(answer.Recipes) +
               ",\"labels\":" + Labels(labelKeys, modifiers, measured, isChinese) + "}";

        private static IReadOnlyList<ChipLabel> LabelsFor(string key, Modifiers modifiers, MeasureStore measured, bool isChinese)
        {
            var (site, lang) = LabelKey.Parse(key);
            return ChipLabels.For(lang, modifiers, site, measured, isChinese);
        }

        /// <summary>
        /// When no menu is given, the "menu" field is the JSON literal null.
        /// </summary>
        private static string Menu(KeyedMenu menu)
            => menu == null
                ? "null"
                : "{\"page\":" + JsText.Literal(menu.PageId) + ",\"keys\":[" + string.Join(",", menu.Keys.Select(JsText.Literal)) + "]}";

        private static string Recipes(IReadOnlyDictionary<string, string> recipes)
            => "{" + string.Join(",", recipes.OrderBy(pair => pair.Key, System.StringComparer.Ordinal).Select(pair => JsText.Literal(pair.Key) + ":" + JsText.Literal(pair.Value))) + "}";

        /// <summary>
        /// A null chip list is written as null, not as an empty array, so the two cases stay apart
        /// in the output.
        /// </summary>
        private static string Chips(IReadOnlyList<ChipLabel> labels)
            => labels == null ? "null" : "[" + string.Join(",", labels.Select(Chip)) + "]";

        /// <summary>
        /// Each chip becomes an object with a kind name k, vanilla text v, and optional s and t,
        /// for example {"k":"…","v":"10","s":null,"t":null}.
        /// </summary>
        private static string Chip(ChipLabel label)
            => "{\"k\":" + JsText.Literal(ChipLabels.KindName(label.Kind)) +
               ",\"v\":" + JsText.Literal(label.Vanilla) +
               ",\"s\":" + Optional(label.Shown) +
               ",\"t\":" + Optional(label.Title) + "}";

        /// <summary>
        /// Keeps a missing value as JSON null instead of an empty string.
        /// </summary>
        private static string Optional(string text) => text == null ? "null" : JsText.Literal(text);
    }
}
