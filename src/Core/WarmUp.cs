/*
 * Runs each shared decision once on fixed sample data: a single measured use through a Measurer
 * that reports nowhere, a select-menu page command parsed and answered through PageSites and
 * LabelBook, the trace text builders, and a measure file written and read back. Only the game
 * reply built from the parsed sequence number is returned.
 */
using System;

namespace ExactNumbers.Core;

/// One run of every shared decision on sample data. Every value built here is discarded
/// except the reply it returns.
public static class WarmUp
{
    private const int Furniture = 0x1F4;
    private const int Func = 301;
    private const int ActionId = 11;

    public static string Run()
    {
        var store = new MeasureStore(0);
        // The trace does nothing, so the measured use is never reported.
        Measure(new Measurer(store, _ => { }, null));
        var labels = new LabelBook(store);
        var site = new MeasureSite(Furniture, Func);
        // A select-menu payload: one button and one recipe (r1).
        var menuJson = "{\"btnList\":[{\"attrDelta\":\"Satiety:-12;MaxStamina:+5\",\"funcId\":" + Func + "}],"
            + "\"recipes\":[{\"recipeKey\":\"r1\",\"productAttrDelta\":\"Morale:+3\"}]}";
        var menuMsg = string.Join('\u001E', "8", "SelectMenu", "WebUI_SelectMenu_MenuMsg", menuJson);
        var parsed = PageCommand.Parse("slmod|exactnumbers|game|1|" + menuMsg);
        // A parse failure throws here rather than passing a broken answer on.
        if (parsed is not PageCommand.Game game) throw new InvalidOperationException("warm-up message did not parse");
        var facts = GameMessage.Read(game.Message);
        var recipes = new RecipeSites();
        recipes.Note("r1", new RecipeSite(site, "Morale:+3"));
        var answer = PageSites.Answer(facts, new MenuState(Furniture,
            [new MenuButton(Func, "Satiety:-12;MaxStamina:+5")]), recipes);
        var reply = labels.AnswerGame(game.Seq, answer);
        // Only the parse runs; its result is discarded.
        PageCommand.Parse("slmod|exactnumbers|need|" + LabelKey.For(site, "Satiety:-12"));
        labels.Answer("Satiety:-12");
        labels.Remeasured([site]);
        labels.UpdateLanguage(true);
        TraceText.Menu("SelectMenu", null, answer.Reads);
        TraceText.Recipes(facts.Products.Count, answer.Recipes);
        // Writes the store's snapshot and reads the text straight back.
        MeasureFile.Read(MeasureFile.Write(store.Snapshot(), "warm-up", []), "warm-up");
        return reply;
    }

    private static void Measure(Measurer measurer)
    {
        // The -12 Satiety change matches the menu button's Satiety:-12 delta, and the action and
        // function ids match the use started below.
        var tick = new CostCall("Satiety", Stat.Satiety, -12, 1, "Action", true, false, "Furniture",
            true, Furniture, new StatChange(-12, 50, 38), 100, ActionId, Func, 0);
        // Play, Cost and End run in this order so the tick falls inside an open use.
        measurer.Play(new UseStart(ActionId, 1, Func, false, 0));
        measurer.Cost(tick);
        measurer.End(ActionId, false, 60);
        measurer.TakeChanged();
    }
}
