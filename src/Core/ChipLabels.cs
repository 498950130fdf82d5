/*
 * Turns one preview into the chips the page shows: each part's vanilla text, and for a stat part
 * the number to show instead with its note. A measured record gives the measured amount or range,
 * otherwise the listed amount is marked as an estimate; both are scaled by the hero's ratio.
 */
using System.Globalization;

namespace ExactNumbers.Core;

/// <summary>One chip: its kind, the text the game shows, and what to show instead with its title.</summary>
public sealed record ChipLabel(ChipKind Kind, string Vanilla, string? Shown, string? Title);

public static class ChipLabels
{
    /// <summary>The chips of a preview in order, or null when the preview does not parse.</summary>
    public static IReadOnlyList<ChipLabel>? For(string preview, Modifiers modifiers, MeasureSite? site,
        MeasureStore? measured, bool isChinese)
    {
        if (PreviewText.Parse(preview) is not { } parts) return null;
        var chips = new List<ChipLabel>();
        foreach (var part in parts)
        {
            var kind = part.IsCap ? ChipKind.Cap : part.IsGain ? ChipKind.Gain : ChipKind.Cost;
            var vanilla = PreviewText.VanillaText(part);
            if (part.IsCap)
            {
                chips.Add(new ChipLabel(kind, vanilla, null, null));
                continue;
            }
            var ratio = modifiers.RatioFor(part.Stat, part.IsGain);
            var record = site is { IsKnown: true } known ? measured?.Find(new MeasureKey(known, part.Stat)) : null;
            chips.Add(record is null
                ? Estimate(kind, vanilla, part.Amount, ratio, isChinese)
                : Measured(kind, vanilla, record, ratio, isChinese));
        }
        return chips;
    }

    /// <summary>The kind's name as the page receives it.</summary>
    public static string KindName(ChipKind kind) => kind switch
    {
        ChipKind.Gain => "gain",
        ChipKind.Cost => "cost",
        _ => "cap",
    };

    private static ChipLabel Estimate(ChipKind kind, string vanilla, int amount, float? ratio, bool isChinese)
    {
        var listed = Number(amount);
        var shown = ratio is { } r ? Number(CostRatio.Apply(r, amount)) : listed;
        var title = Texts.EstimateTitle.Pick(isChinese);
        if (shown != listed) title += Texts.ListedBeforeModifiers.Pick(isChinese, listed);
        return new ChipLabel(kind, vanilla, "~" + shown, title);
    }

    private static ChipLabel Measured(ChipKind kind, string vanilla, MeasureRecord record, float? ratio, bool isChinese)
    {
        var perHour = record.Kind == MeasureKind.PerHour;
        var unscaled = Amounts(record, 0, perHour, isChinese);
        var shown = ratio is { } r ? Amounts(record, r, perHour, isChinese) : unscaled;
        var title = record.Count == 1
            ? Texts.MeasuredOverOneUse.Pick(isChinese)
            : Texts.MeasuredOverUses.Pick(isChinese, record.Count.ToString(CultureInfo.InvariantCulture));
        title += (perHour ? Texts.PerHourNote : Texts.TotalPerUseNote).Pick(isChinese);
        if (shown != unscaled) title += Texts.BeforeModifiers.Pick(isChinese, unscaled);
        if (record.IsFillTo) title += Texts.FillToNote.Pick(isChinese);
        return new ChipLabel(kind, vanilla, shown, title);
    }

    /// <summary>The measured amount, or its range when it varies, scaled by the ratio.</summary>
    private static string Amounts(MeasureRecord record, float ratio, bool perHour, bool isChinese)
    {
        var text = Number(CostRatio.Apply(ratio, record.Low));
        if (record.Varies)
            text += Texts.RangeJoin.Pick(isChinese) + Number(CostRatio.Apply(ratio, record.High));
        return perHour ? text + Texts.PerHourSuffix.Pick(isChinese) : text;
    }

    /// <summary>A signed number with at most one decimal, the same on every machine.</summary>
    private static string Number(double value)
    {
        var rounded = Math.Round(value, 1);
        return (rounded < 0 ? PreviewText.MinusSign : '+') + Math.Abs(rounded).ToString("0.#", CultureInfo.InvariantCulture);
    }
}
