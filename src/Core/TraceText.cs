/*
 * Builds every line of the save trace as fixed text from plain values. Numbers go through the
 * invariant culture, so a trace reads the same on any machine. A missing number prints as "none",
 * a missing function id as "absent", and a flag as "yes" or "no". The public methods each shape
 * one kind of line, and the private helpers below keep the number format the same in all of them.
 */
using System.Globalization;

namespace ExactNumbers.Core;

/// <summary>
/// The words printed into the save trace, in one place.
/// </summary>
public static class TraceText
{
    private const string None = "none";

    public const string RewardClosed = "reward end";

    /// <summary>One cost call and the verdict on it, as one line.</summary>
    public static string Cost(CostCall call, TickVerdict verdict) =>
        $"cost attr={call.Attr} value={Number(call.Value)} requested={Number(call.Change?.Requested)} " +
        $"applied={Number(call.Change?.Applied)} before={Number(call.Change?.Before)} after={Number(call.Change?.After)} " +
        $"max={Number(call.Max)} reach={Number(call.Reach)} source={call.Source} config={Whole(call.ConfigId)} " +
        $"target={Whole(call.Target)} args={call.ArgsType} dep={Flag(call.IsDependency)} action={Whole(call.ActionId)} " +
        $"func={Whole(call.FuncId)} time={Whole(call.GameSeconds)} fill={Flag(call.IsFillTo)} -> {verdict}";

    public static string Start(UseStart use) => $"use start {Use(use)}";

    public static string Continued(UseStart use) => $"use start, same press as the last action: {Use(use)}";

    public static string RewardOpened(int actionId, MeasureSite site) =>
        $"reward start action={Whole(actionId)} site={site}";

    /// <summary>
    /// The limit is read from TraceBuffer.MaxLines, so the line always names the cap the buffer
    /// used.
    /// </summary>
    public static string Dropped(int count) => $"trace: {Whole(count)} lines dropped, more than {Whole(TraceBuffer.MaxLines)} came between two saves";

    public static string Discarded(UseStart use) => $"use discarded, another action started before it ended: {Use(use)}";

    public static string End(UseOutcome outcome, int at)
    {
        // Held is tested before discarded, so an outcome marked both reads as held. Only an
        // outcome that is neither shows its sample count.
        var text = outcome.IsHeld ? "held for the press's next action"
            : outcome.IsDiscarded ? "discarded"
            : $"kept {outcome.Samples.Count}";
        // The dropped part, with its leading semicolon, appears only when something was dropped.
        var dropped = outcome.Dropped.Count == 0 ? "" : "; dropped: " + string.Join(", ", outcome.Dropped);

        return $"use end {Use(outcome.Use)} broken={Flag(outcome.IsBroken)} end={Whole(at)} -> {text}{dropped}";
    }

    public static string EndIgnored(int actionId, int openActionId) =>
        $"use end ignored: action {Whole(actionId)} ended while action {Whole(openActionId)} is the open use";

    public static string EndWithoutUse(int actionId) => $"use end with no open use: action {Whole(actionId)}";

    public static string Measured(MeasureRecord record) =>
        $"measured {record.Key.Site} {record.Key.Stat}: {(record.Kind == MeasureKind.PerHour ? "per hour" : "per use")} " +
        $"n={Whole(record.Count)} lo={Number(record.Low)} hi={Number(record.High)} fill={Flag(record.IsFillTo)} " +
        $"endedAtMax={Flag(record.HasEndedAtMax)} recent={string.Join(" ", record.Recent.Select(seen => $"{Number(seen.Amount)}@{Number(seen.Reach)}"))}";

    public static string Menu(string pageId, MenuState? state, IReadOnlyList<MenuRead> reads)
    {
        // A null state prints "no state" in place of the config id and button count.
        var furniture = state is null ? "no state" : $"{Whole(state.ConfigId)} state buttons={Whole(state.Buttons.Count)}";

        return $"menu page={pageId} furniture={furniture} buttons: " +
               string.Join(" | ", reads.Select(read => $"{Whole(read.Index)} json={Optional(read.JsonFunc)} state={Optional(read.StateFunc)} key={read.Key}"));
    }

    public static string Recipes(int products, IReadOnlyDictionary<string, string> mapped) =>
        $"recipes answered: {Whole(products)} products, {Whole(mapped.Count)} with a known function" +
        string.Concat(mapped.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => $" | {pair.Key} -> {pair.Value}"));

    private static string Use(UseStart use) =>
        $"action={Whole(use.ActionId)} target={Whole(use.Target)} func={Whole(use.FuncId)} " +
        $"indefinite={Flag(use.IsIndefinite)} press={Whole(use.Press)} time={Whole(use.At)}";

    private static string Number(double? value) =>
        value is null ? None : value.Value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Int values widen to long here, so ids, counts and times share one format.
    /// </summary>
    private static string Whole(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// An absent function id prints "absent", which keeps it apart from a missing number's "none".
    /// </summary>
    private static string Optional(int? value) => value is null ? "absent" : Whole(value.Value);

    private static string Flag(bool value) => value ? "yes" : "no";
}
