/*
 * Converts preview strings between their data form and the game's own display. Parse splits a row
 * on semicolons into stat parts, and VanillaText renders one part the vague way the game does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ExactNumbers.Core
{
    /// <summary>One stat change of a preview, or a change of the stat's cap.</summary>
    public sealed record PreviewPart(bool IsCap, Stat Stat, int Amount)
    {
        public bool IsGain => Amount > 0;
    }

    /// <summary>Reads preview rows such as "Stamina:+5;MaxMorale:+3" and writes them the game's way.</summary>
    public static class PreviewText
    {
        internal const char MinusSign = '−';
        private const int OneMarkUpTo = 10;
        private const int TwoMarksUpTo = 30;

        /// <summary>
        /// The pattern is anchored at both ends, so a piece must be exactly an optional Max, one of
        /// the four stats, a colon, and an optional sign with ASCII digits.
        /// </summary>
        private static readonly Regex Part = new Regex(
            @"^(Max)?(Satiety|Morale|Stamina|Vitality):([-+]?[0-9]+)\z",
            RegexOptions.CultureInvariant);

        /// <summary>The non-zero parts of a preview; null when an amount does not fit.</summary>
        public static IReadOnlyList<PreviewPart> Parse(string raw)
        {
            var parts = new List<PreviewPart>();
            if (string.IsNullOrEmpty(raw))
                return parts;

            foreach (var piece in raw.Split(';'))
            {
                var match = Part.Match(piece.Trim());
                // A piece in any other shape, such as "Foo:1", is skipped rather than failing the
                // row.
                if (!match.Success)
                    continue;
                // Only overflow can fail here, since the pattern already guarantees the digits.
                // For example, "Stamina:99999999999" makes the whole row null.
                if (!int.TryParse(match.Groups[3].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var amount))
                    return null;
                if (amount != 0)
                    parts.Add(new PreviewPart(match.Groups[1].Success, StatNamed(match.Groups[2].Value), amount));
            }
            return parts;
        }

        /// <summary>The text the game itself shows: caps as a signed number, stats as one to three marks.</summary>
        public static string VanillaText(PreviewPart part)
        {
            var sign = part.IsGain ? '+' : MinusSign;
            // The amount is widened to long so that the magnitude of int.MinValue does not
            // overflow.
            var size = Math.Abs((long)part.Amount);
            if (part.IsCap)
                return sign + size.ToString(CultureInfo.InvariantCulture);
            // For example, −12 gives two minus marks, 5 gives one plus, and 31 or more gives three
            // marks.
            var marks = size <= OneMarkUpTo ? 1 : size <= TwoMarksUpTo ? 2 : 3;
            return new string(sign, marks);
        }

        private static Stat StatNamed(string name) => name switch
        {
            "Satiety" => Stat.Satiety,
            "Morale" => Stat.Morale,
            "Stamina" => Stat.Stamina,
            "Vitality" => Stat.Vitality,
            _ => throw new ArgumentOutOfRangeException(nameof(name), name, "the pattern only matches the four stats"),
        };
    }
}
