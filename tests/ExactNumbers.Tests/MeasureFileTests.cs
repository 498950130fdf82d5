/*
 * Checks the measurements file format: format 1, with a "versions" object keyed by game version,
 * where each section holds a seq and a list of records. The tests cover a round trip, keeping
 * sections of other versions, rejecting files that can't be read, and skipping records that don't
 * read or aren't sound.
 */
namespace ExactNumbers.Tests;

public sealed class MeasureFileTests
{
    private const string Record = "{\"f\":500,\"u\":301,\"s\":\"Satiety\",\"k\":\"use\",\"n\":2,\"lo\":-7,\"hi\":-5,\"fill\":false,\"max\":true,\"seq\":3,\"recent\":[[-7,10],[-5,12]]}";

    private static string File(string sections) => "{\"format\":1,\"versions\":{" + sections + "}}";

    [Fact]
    public void Write_ThenRead_GivesTheSameRecords()
    {
        var store = new MeasureStore();
        store.Add(new UseSample(new MeasureKey(new MeasureSite(500, 301), Stat.Morale), false, 5, 55, true, false));
        store.Add(new UseSample(new MeasureKey(new MeasureSite(501, 302), Stat.Stamina), true, -2.5, 40, false, true));
        var loaded = MeasureFile.Read(MeasureFile.Write(store, "1.0", []), "1.0");
        Assert.Equal(store.Seq, loaded.Store.Seq);
        Assert.Equal(store.Records.Select(TraceText.Measured), loaded.Store.Records.Select(TraceText.Measured));
        Assert.Equal(0, loaded.Skipped);
        Assert.False(loaded.Store.IsDirty);
    }

    /// <summary>
    /// "b" is skipped because it is not an object, and only two other sections, "a" and "c", are
    /// kept. Write puts the current version first, leaves out the duplicate "1.0" and anything past
    /// two others, and copies the text verbatim, keeping the space in "[1, 2]".
    /// </summary>
    [Fact]
    public void Read_KeepsTwoOtherObjectSections_AndWriteCarriesThemBackVerbatim()
    {
        var text = File("\"a\":{\"x\":[1, 2]},\"b\":5,\"1.0\":{\"seq\":3,\"records\":[" + Record + "]},\"c\":{},\"d\":{}");
        var loaded = MeasureFile.Read(text, "1.0");
        Assert.Equal(["a", "c"], loaded.Others.Select(other => other.Version));
        Assert.Equal(1, loaded.Store.Count);
        var written = MeasureFile.Write(loaded.Store, "1.0", [.. loaded.Others, new OtherVersion("1.0", "{}"), new OtherVersion("e", "{}")]);
        Assert.Equal("{\"format\":1,\"versions\":{\"1.0\":{\"seq\":3,\"records\":[" + Record + "]},\"a\":{\"x\":[1, 2]},\"c\":{}}}", written);
        Assert.Equal(0, MeasureFile.Read(written, "2.0").Store.Count);
    }

    /// <summary>
    /// The bad inputs are: not JSON, not an object, the wrong format number or type, no versions, a
    /// section without records, and a section that is not an object.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[]")]
    [InlineData("{\"format\":2,\"versions\":{}}")]
    [InlineData("{\"format\":\"1\",\"versions\":{}}")]
    [InlineData("{\"format\":1}")]
    [InlineData("{\"format\":1,\"versions\":{\"1.0\":{\"seq\":1}}}")]
    [InlineData("{\"format\":1,\"versions\":{\"1.0\":[]}}")]
    public void Read_RejectsAFileItCannotRead(string text) => Assert.Null(MeasureFile.Read(text, "1.0"));

    /// <summary>
    /// The bad records are: an unknown stat, an unknown kind, a recent pair with one number, n of
    /// 0, a fractional id, a flag given as text, and a record that is not an object. The section
    /// has no seq of its own, so Seq is 3, the kept record's seq.
    /// </summary>
    [Fact]
    public void Read_SkipsRecordsThatDoNotReadOrAreUnsound()
    {
        var bad = new[]
        {
            Record.Replace("\"Satiety\"", "\"Hunger\""), Record.Replace("\"use\"", "\"day\""),
            Record.Replace("[-5,12]", "[-5]"), Record.Replace("\"n\":2", "\"n\":0"), Record.Replace("\"f\":500", "\"f\":1.5"),
            Record.Replace("\"max\":true", "\"max\":\"true\""), "7",
        };
        var loaded = MeasureFile.Read(File("\"1.0\":{\"records\":[" + string.Join(",", bad.Append(Record)) + "]}"), "1.0");
        Assert.Equal((1, bad.Length), (loaded.Store.Count, loaded.Skipped));
        Assert.Equal(3, loaded.Store.Seq);
    }
}
