/*
 * Holds each note shown to the player as a paired English and Chinese phrase. Callers pick the
 * language with a flag and may fill one value into a phrase's {0} slot.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ExactNumbers.Core
{
    /// <summary>A text in English and Chinese.</summary>
    public sealed record Phrase(string En, string Zh)
    {
        public string Pick(bool isChinese)
        {
            if (!isChinese)
                return En;
            return Zh;
        }

        /// <summary>
        /// The text is formatted with the invariant culture. A phrase without {0}, such as
        /// MeasuredOverOneUse, comes back unchanged and the value is ignored.
        /// </summary>
        public string Pick(bool isChinese, string value)
            => string.Format(CultureInfo.InvariantCulture, Pick(isChinese), value);
    }

    public static class Texts
    {
        public static readonly Phrase RangeJoin = new Phrase(" to ", " 至 ");
        public static readonly Phrase PerHourSuffix = new Phrase("/h", "/小时");
        public static readonly Phrase EstimateTitle = new Phrase(
            "~ = the game's listed estimate, not the exact amount",
            "~ 表示游戏列出的预估值，并非确切数值");
        /// <summary>
        /// Notes that start with "; " or ", " carry their own separator, so they can be appended
        /// directly after other text.
        /// </summary>
        public static readonly Phrase FillToNote = new Phrase(
            "; this tops the stat up to a limit, so what it adds depends on where the stat starts and no single number is exact",
            "；此动作会把该属性补到一定数值，实际增加多少取决于开始时的数值，没有一个固定的确切数字");
        public static readonly Phrase ListedBeforeModifiers = new Phrase(
            "; listed {0} before your modifiers",
            "；计入角色倍率前，游戏列出的是 {0}");
        /// <summary>
        /// One use has its own phrase so that the count reads in the singular.
        /// </summary>
        public static readonly Phrase MeasuredOverOneUse = new Phrase("measured over 1 use", "根据 1 次使用实测");
        public static readonly Phrase MeasuredOverUses = new Phrase("measured over {0} uses", "根据 {0} 次使用实测");
        public static readonly Phrase PerHourNote = new Phrase(", per in-game hour", "，按游戏内每小时计算");
        public static readonly Phrase TotalPerUseNote = new Phrase(", total per use", "，为每次使用的总量");
        public static readonly Phrase BeforeModifiers = new Phrase("; {0} before your modifiers", "；计入角色倍率前为 {0}");

        /// <summary>
        /// Lists all ten phrases in one sequence, so each can be reached without naming it.
        /// </summary>
        public static readonly IReadOnlyList<Phrase> All = new[]
        {
            RangeJoin, PerHourSuffix, EstimateTitle, FillToNote, ListedBeforeModifiers,
            MeasuredOverOneUse, MeasuredOverUses, PerHourNote, TotalPerUseNote, BeforeModifiers,
        };
    }
}
