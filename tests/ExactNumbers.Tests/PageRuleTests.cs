/*
 * Tests for the page side: parsing stat previews and writing them as the game's marks, and putting
 * a furniture site in front of label keys. They also cover parsing the page's commands, reading
 * the game's menu message, and matching menu buttons and recipes to sites. Others cover choosing a
 * furniture's leading function and quoting text into script. Several cases check that malformed
 * input gives a plain, null or unknown result rather than a partial one.
 */
namespace ExactNumbers.Tests;

public sealed class PreviewTextTests
{
    [Fact]
    public void Parse_ReadsStatAndCapParts_SkippingOthers_AndFailsOnOverflow()
    {
        // Whitespace is trimmed. The unknown Foo, the zero Satiety and the fractional Vitality are
        // skipped, and MaxMorale becomes a cap part for Morale.
        Assert.Equal([new PreviewPart(false, Stat.Stamina, 5), new PreviewPart(true, Stat.Morale, -3)],
            PreviewText.Parse(" Stamina:+5 ;Foo:1;Satiety:0;MaxMorale:-3;Vitality:1.5"));
        Assert.Empty(PreviewText.Parse(""));
        // One overflowing number fails the whole text, not just its part.
        Assert.Null(PreviewText.Parse("Satiety:-1;Stamina:99999999999"));
    }

    [Fact]
    public void VanillaText_WritesMarksBySize_AndCapsAsSignedNumbers()
    {
        // Plain parts become marks by size: 10 gives one, -11 and -30 two, 31 three, using the
        // minus sign U+2212. Caps are written as signed numbers, int.MinValue included.
        Assert.Equal(["+", "−−", "−−", "+++", "+5", "−2147483648"],
            new[] { (false, 10), (false, -11), (false, -30), (false, 31), (true, 5), (true, int.MinValue) }
                .Select(part => PreviewText.VanillaText(new PreviewPart(part.Item1, Stat.Satiety, part.Item2))));
    }
}

public sealed class LabelKeyTests
{
    [Fact]
    public void For_PrefixesAKnownSite_AndParseReadsItBack()
    {
        // The site goes in front as @furniture/function/, and Parse splits off only those two
        // numbers, so a key holding a slash survives.
        Assert.Equal("@12/3/a/b", LabelKey.For(new MeasureSite(12, 3), "a/b"));
        Assert.Equal((new MeasureSite(12, 3), "a/b"), LabelKey.Parse("@12/3/a/b"));
        // A site with furniture 0 adds no prefix, and an empty key stays empty.
        Assert.Equal("a", LabelKey.For(new MeasureSite(0, 3), "a"));
        Assert.Equal("", LabelKey.For(new MeasureSite(12, 3), ""));
    }

    /// <summary>
    /// These keys are rejected as prefixed: an empty number, a leading plus, furniture 0, no key
    /// after the site, and no @.
    /// </summary>
    [Theory]
    [InlineData("@/3/x")]
    [InlineData("@+1/2/x")]
    [InlineData("@0/2/x")]
    [InlineData("@1/2")]
    [InlineData("1/2/x")]
    public void Parse_TakesAnyOtherKeyAsUnprefixed(string key)
    {
        Assert.Equal((null, key), LabelKey.Parse(key));
        Assert.Null(LabelKey.SiteOf(key));
    }
}

public sealed class PageCommandTests
{
    [Fact]
    public void Parse_ClassifiesEachVerb_AndAnythingElseAsUnknown()
    {
        // need keeps everything after the verb, pipes included, while game splits off the message
        // number and keeps the rest whole.
        Assert.Equal(new PageCommand.Need("@1/2/x|y"), PageCommand.Parse("slmod|exactnumbers|need|@1/2/x|y"));
        Assert.Equal(new PageCommand.Game(12, "a|b"), PageCommand.Parse("slmod|exactnumbers|game|12|a|b"));
        Assert.IsType<PageCommand.Ready>(PageCommand.Parse("slmod|exactnumbers|ready"));
        Assert.IsType<PageCommand.NoScript>(PageCommand.Parse("slmod|exactnumbers|noscript"));
        // A verb with extra parts, an empty need key, or a key longer than MaxKeyLength is
        // Unknown.
        Assert.Equal(new PageCommand.Unknown("slmod|exactnumbers|ready|x"), PageCommand.Parse("slmod|exactnumbers|ready|x"));
        Assert.Equal(new PageCommand.Unknown("slmod|exactnumbers|need|"), PageCommand.Parse("slmod|exactnumbers|need|"));
        Assert.IsType<PageCommand.Unknown>(PageCommand.Parse("slmod|exactnumbers|need|" + new string('k', PageCommand.MaxKeyLength + 1)));
        // A negative message number gives Unknown carrying a reason rather than the text.
        Assert.Equal(new PageCommand.Unknown("slmod|exactnumbers|game| without a message number"), PageCommand.Parse("slmod|exactnumbers|game|-1|x"));
        Assert.False(PageCommand.IsOurs("slmod|other|ready"));
    }
}

public sealed class GameMessageTests
{
    /// <summary>
    /// Fields are joined with the record separator U+001E in this order: type, page, message name,
    /// JSON.
    /// </summary>
    private static string Message(string type, string name, string json) => string.Join('\u001E', type, "Page", name, json);

    [Fact]
    public void Read_AMenuMessage_GivesItsButtonsAndEveryDistinctPreviewAndRecipe()
    {
        // A button whose attrDelta is not a string gives an empty preview, and funcIds of 0, 1.5
        // and "3" all give null. Previews are gathered without repeats from buttons, list entries
        // and recipe products. Key 42 becomes "42", and the entry with key "x" and a blank product
        // gives nothing.
        var facts = GameMessage.Read(Message("8", GameMessage.MenuMessage,
            "{\"btnList\":[{\"attrDelta\":\"Satiety:-1\",\"funcId\":7},{\"attrDelta\":\"Satiety:-1\",\"funcId\":0},{\"funcId\":1.5},{\"attrDelta\":3,\"funcId\":\"3\"}],"
            + "\"more\":{\"list\":[{\"attrDelta\":\"Morale:+2\"},{\"recipeKey\":42,\"productAttrDelta\":\"Stamina:+1\"},{\"recipeKey\":\"x\",\"productAttrDelta\":\" \"}]}}"));
        Assert.Equal("Page", facts.Menu.PageId);
        Assert.Equal(["Satiety:-1", "Satiety:-1", "", ""], facts.Menu.Previews);
        Assert.Equal([7, null, null, null], facts.Menu.FuncIds);
        Assert.Equal(["Satiety:-1", "Morale:+2", "Stamina:+1"], facts.Previews);
        Assert.Equal([new RecipeProduct("42", "Stamina:+1")], facts.Products);
    }

    [Fact]
    public void Read_IgnoresOtherMessages_AndAnUnreadableMenuStillGivesItsPage()
    {
        // Type 7, a message missing its name field, and another message with broken JSON all give
        // the shared Nothing.
        Assert.Same(GameFacts.Nothing, GameMessage.Read(Message("7", GameMessage.MenuMessage, "{\"attrDelta\":\"Satiety:-1\"}")));
        Assert.Same(GameFacts.Nothing, GameMessage.Read("8\u001EPage\u001E{\"attrDelta\":\"Satiety:-1\"}"));
        Assert.Same(GameFacts.Nothing, GameMessage.Read(Message("8", "Other", "{broken")));
        // A menu message with broken JSON still reports its page, with no previews.
        var menu = GameMessage.Read(Message("8", GameMessage.MenuMessage, "{broken"));
        Assert.Equal(("Page", 0), (menu.Menu.PageId, menu.Menu.Previews.Count));
        Assert.Null(GameMessage.Read(Message("8", "Other", "{\"attrDelta\":\"Satiety:-1\"}")).Menu);
    }
}

public sealed class PageSitesTests
{
    private static readonly GameFacts Facts = new(new PageMenu("Menu", ["A:1", "B:2"], [null, 9]), ["A:1", "C:3"],
        [new RecipeProduct("r1", "D:4"), new RecipeProduct("r2", "E:5")]);

    [Fact]
    public void Answer_KeysTheMenuBySite_WhenTheLiveMenuLinesUp()
    {
        var recipes = new RecipeSites();
        recipes.Note("r1", new RecipeSite(new MeasureSite(5, 6), "D:4"));
        recipes.Note("r2", new RecipeSite(new MeasureSite(5, 7), "E:other"));
        // The live menu at furniture 40 has as many buttons as the message, so each key takes the
        // message's function or else the live one. That gives 3 for the first button and 9 for the
        // second, even though its live preview differs. r2 is left out because it was noted for
        // E:other, not E:5.
        var answer = PageSites.Answer(Facts, new MenuState(40, [new MenuButton(3, "A:1"), new MenuButton(4, "B:other")]), recipes);
        Assert.Equal(["@40/3/A:1", "@40/9/B:2"], answer.Menu.Keys);
        Assert.Equal(new Dictionary<string, string> { ["r1"] = "@5/6/D:4" }, answer.Recipes);
        // Keys lists the previews first, then the menu keys, then the recipe keys.
        Assert.Equal(["A:1", "C:3", "@40/3/A:1", "@40/9/B:2", "@5/6/D:4"], answer.Keys);
        // The live function appears only in the read for the button whose message gave none.
        Assert.Equal([new MenuRead(0, null, 3, "@40/3/A:1"), new MenuRead(1, 9, null, "@40/9/B:2")], answer.Reads);
    }

    [Fact]
    public void Answer_KeysTheMenuByPreviews_WhenTheLiveMenuDoesNotLineUp()
    {
        // A differing button count, furniture 0, or no live menu leaves the plain previews.
        Assert.Equal(["A:1", "B:2"], PageSites.Answer(Facts, new MenuState(40, [new MenuButton(3, "A:1")]), new RecipeSites()).Menu.Keys);
        Assert.Equal(["A:1", "B:2"], PageSites.Answer(Facts, new MenuState(0, [new MenuButton(3, "A:1"), new MenuButton(4, "B:2")]), new RecipeSites()).Menu.Keys);
        Assert.Equal(["A:1", "B:2"], PageSites.Answer(Facts, null, new RecipeSites()).Menu.Keys);
    }
}

public sealed class RecipeSitesTests
{
    [Fact]
    public void For_GivesTheSiteOnlyForTheSamePreview_AndAFullLedgerRefusesNewRecipes()
    {
        var sites = new RecipeSites();
        var site = new RecipeSite(new MeasureSite(1, 2), "Morale:+3");
        for (var i = 0; i < RecipeSites.MaxRecipes; i++) Assert.True(sites.Note("r" + i, site));
        // A full ledger refuses a new recipe yet still updates one it already holds.
        Assert.False(sites.Note("new", site));
        Assert.True(sites.Note("r0", site with { Preview = "Morale:+4" }));
        Assert.Equal(new MeasureSite(1, 2), sites.For("r0", "Morale:+4"));
        // A site is given only for the preview it was last noted with.
        Assert.Null(sites.For("r0", "Morale:+3"));
        sites.Forget("r0");
        Assert.Null(sites.For("r0", "Morale:+4"));
    }
}

public sealed class BriefFuncTests
{
    [Fact]
    public void Choose_TakesTheGreatestWeight_TheEarliestOnATie_SkippingNulls()
    {
        FurnitureFunc first = new(1, 5, "A:1"), second = new(2, 5, "B:1");
        // With weights 1, 5 and 5, the first of the two 5s wins and the null is skipped.
        Assert.Same(first, BriefFunc.Choose(0, [null, new FurnitureFunc(3, 1, "C:1"), first, second]));
        Assert.Null(BriefFunc.Choose(0, [null]));
    }
}

public sealed class JsTextTests
{
    [Fact]
    public void Literal_EscapesWhatWouldBreakTheScript()
    {
        Assert.Equal("\"a\\\"b\\\\c\\u000a\\u003c/script>\\u2028é\"", JsText.Literal("a\"b\\c\n</script>\u2028é"));
        Assert.Equal("\"\"", JsText.Literal(null));
    }
}
