/*
 * Builds a LabelBook over a MeasureStore with samples for three functions of furniture 500 and
 * checks the JSON chips it answers. Bare previews get estimates, and "@config/func/preview" keys
 * get measured ranges, hourly rates or fill notes. The tests also cover scaling by the hero's
 * modifiers, notes in Chinese, and which keys are sent again.
 */
namespace ExactNumbers.Tests;

/// <summary>The labels the page gets, with the chips ChipLabels works out.</summary>
public sealed class LabelBookTests
{
    private const string Estimate = "~ = the game's listed estimate, not the exact amount";
    private static readonly MeasureSite Site = new(500, 301);

    /// <summary>
    /// The two Satiety uses of −10 and −14.26 give the range "−14.3 to −10". The sample with true
    /// as its second argument is shown as an hourly rate. The sample with its last two flags true
    /// is shown as a fill.
    /// </summary>
    private static LabelBook Book()
    {
        var store = new MeasureStore();
        store.Add(new UseSample(new MeasureKey(Site, Stat.Satiety), false, -10, 40, false, false));
        store.Add(new UseSample(new MeasureKey(Site, Stat.Satiety), false, -14.26, 36, false, false));
        store.Add(new UseSample(new MeasureKey(new MeasureSite(500, 302), Stat.Stamina), true, -2, 40, false, false));
        store.Add(new UseSample(new MeasureKey(new MeasureSite(500, 303), Stat.Morale), false, 30, 100, true, true));
        return new LabelBook(store);
    }

    [Fact]
    public void Chips_ShowTheEstimate_TheMeasuredRangeOrRate_OrNullForAnUnreadablePreview()
    {
        var book = Book();
        Assert.Equal("{\"Satiety:-12\":[{\"k\":\"cost\",\"v\":\"−−\",\"s\":\"~−12\",\"t\":\"" + Estimate + "\"}]}", book.Answer("Satiety:-12"));
        Assert.Equal("{\"@500/301/Satiety:-12;MaxMorale:+5\":[{\"k\":\"cost\",\"v\":\"−−\",\"s\":\"−14.3 to −10\",\"t\":\"measured over 2 uses, total per use\"},"
            + "{\"k\":\"cap\",\"v\":\"+5\",\"s\":null,\"t\":null}]}", book.Answer("@500/301/Satiety:-12;MaxMorale:+5"));
        Assert.Equal("{\"@500/302/Stamina:-5\":[{\"k\":\"cost\",\"v\":\"−\",\"s\":\"−2/h\",\"t\":\"measured over 1 use, per in-game hour\"}]}", book.Answer("@500/302/Stamina:-5"));
        Assert.Contains("\"s\":\"+30\",\"t\":\"measured over 1 use, total per use; this tops the stat up", book.Answer("@500/303/Morale:+20"));
        // A preview whose number can't be read gets null in place of chips.
        Assert.Equal("{\"Stamina:99999999999\":null}", book.Answer("Stamina:99999999999"));
    }

    [Fact]
    public void Chips_AreScaledByTheHerosRatio_WithTheUnscaledNumberInTheNote_AndSentAgainInChinese()
    {
        var book = Book();
        // Update returns null here because nothing has been sent yet that would need sending
        // again. A 0.5 cost ratio multiplies Satiety costs by 1.5: −12 becomes −18, and −14.3 to
        // −10 becomes −21.4 to −15. Gains such as +5 are left as they are.
        Assert.Null(book.Update(new Modifiers(new Dictionary<RatioKey, float> { [new RatioKey(Stat.Satiety, false)] = 0.5f })));
        Assert.Equal("{\"@500/301/Satiety:-12\":[{\"k\":\"cost\",\"v\":\"−−\",\"s\":\"−21.4 to −15\",\"t\":\"measured over 2 uses, total per use; −14.3 to −10 before your modifiers\"}]}",
            book.Answer("@500/301/Satiety:-12"));
        Assert.Contains("\"s\":\"~+5\",\"t\":\"" + Estimate + "\"", book.Answer("Satiety:+5"));
        Assert.Contains("\"s\":\"~−18\",\"t\":\"" + Estimate + "; listed −12 before your modifiers\"", book.Answer("Satiety:-12"));
        // The language is unchanged, so there is nothing to send. Switching to Chinese sends again
        // all three keys answered so far.
        Assert.Null(book.UpdateLanguage(false));
        Assert.Equal("{\"@500/301/Satiety:-12\":[{\"k\":\"cost\",\"v\":\"−−\",\"s\":\"−21.4 至 −15\",\"t\":\"根据 2 次使用实测，为每次使用的总量；计入角色倍率前为 −14.3 至 −10\"}],"
            + "\"Satiety:+5\":[{\"k\":\"gain\",\"v\":\"+\",\"s\":\"~+5\",\"t\":\"~ 表示游戏列出的预估值，并非确切数值\"}],"
            + "\"Satiety:-12\":[{\"k\":\"cost\",\"v\":\"−−\",\"s\":\"~−18\",\"t\":\"~ 表示游戏列出的预估值，并非确切数值；计入角色倍率前，游戏列出的是 −12\"}]}",
            book.UpdateLanguage(true));
    }

    [Fact]
    public void Book_SendsEachKeyOnce_ResendsWhatChanged_AndAllAgainAfterAReload()
    {
        var book = Book();
        var facts = new GameFacts(null, ["Satiety:-1", "@500/301/Satiety:-2", "@500/302/Stamina:-2"], []);
        Assert.Contains("\"labels\":{\"Satiety:-1\":[", book.AnswerGame(3, facts));
        // The same facts a second time give empty labels. Unchanged modifiers and unrelated or
        // empty remeasured sites give null. Remeasuring site 302 sends only its key, and
        // PageReloaded makes everything count as unsent.
        Assert.Equal("{\"seq\":4,\"menu\":null,\"recipes\":{},\"labels\":{}}", book.AnswerGame(4, facts));
        Assert.Null(book.Update(Modifiers.None));
        Assert.Null(book.Remeasured([]));
        Assert.Null(book.Remeasured([new MeasureSite(9, 9)]));
        Assert.StartsWith("{\"@500/302/Stamina:-2\":[", book.Remeasured([new MeasureSite(500, 302)]));
        book.PageReloaded();
        Assert.Contains("\"labels\":{\"Satiety:-1\":[", book.AnswerGame(5, facts));
    }
}
