/*
 * Converts a measure store to and from a JSON document that holds a "format" number and a
 * "versions" object keyed by game version. Read checks the format, rebuilds the section named by
 * the given version through ReadVersion, RecordOf and the store's Restore, and keeps up to
 * MaxOtherVersions other object sections as raw text. Write serializes the current section from a
 * snapshot and then writes the kept sections back verbatim, so saving never drops another
 * version's data. Records use short property names, and a record that fails to read is skipped
 * while the rest of its section is kept.
 */
using System.Text;
using System.Text.Json;

namespace ExactNumbers.Core;

/// <summary>
/// Reads and writes measure stores as JSON, one section per game version.
/// </summary>
public static class MeasureFile
{
    /// <summary>The written shape this build understands.</summary>
    public const int Format = 1;

    /// <summary>Bounds entries kept from loaded version sections this build does not know.</summary>
    public const int MaxOtherVersions = 2;

    /// <summary>Limits accepted file input to eight million bytes.</summary>
    public const long MaxBytes = 8_000_000L;

    /// <summary>
    /// These are the written spellings of the two measure kinds. WriteRecord and KindNamed must use
    /// the same spellings, or records in existing files stop parsing and are skipped.
    /// </summary>
    const string PerUse = "use";
    const string PerHour = "hour";

    /// <summary>Reads one version section from a summary file.</summary>
    /// <param name="json">The complete file text.</param>
    /// <param name="version">The game's version, which picks the section.</param>
    /// <returns>The rebuilt store plus the other sections worth carrying forward, or <see langword="null"/> when the
    /// file is malformed, or carries a shape or section this build cannot read.</returns>
    public static MeasureLoad Read(string json, string version)
    {
        try
        {
            // Records carrying an unknown stat, kind, or site are skipped so one bad entry does not discard the rest
            // of the section.
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // This stands for a valid file that has no section for this version: a new store with
            // seq 0 and nothing skipped.
            var empty = new MeasureLoad(new MeasureStore(0L), [], 0);
            if (root.ValueKind is not JsonValueKind.Object)
            {
                return null;
            }

            // Only the exact value of Format is accepted. A missing, non-integer or different
            // value rejects the whole file instead of guessing its shape.
            if (!root.TryGetProperty("format", out JsonElement shape) || shape.ValueKind is not JsonValueKind.Number
                || !shape.TryGetInt32(out int written) || written != Format)
            {
                return null;
            }

            if (!root.TryGetProperty("versions", out JsonElement sections) || sections.ValueKind is not JsonValueKind.Object)
            {
                return null;
            }

            MeasureLoad current = null;
            var others = new List<OtherVersion>();
            // Sections are visited in file order, and the cap counts only sections other than the
            // current one. With sections "a", "b" and "c" besides the current one, only "a" and
            // "b" are carried. Other sections that are not objects are dropped and do not use up
            // the cap.
            foreach (JsonProperty section in sections.EnumerateObject())
            {
                if (section.Name == version)
                {
                    // A current section that is not an object, or that has no records array, fails
                    // the whole read, unlike a bad record inside it. If the version's name appears
                    // twice, the later section replaces the earlier one.
                    current = ReadVersion(section.Value);
                    if (current is null)
                    {
                        return null;
                    }
                }
                else if (others.Count < MaxOtherVersions && section.Value is { ValueKind: JsonValueKind.Object } data)
                {
                    others.Add(new OtherVersion(section.Name, data.GetRawText()));
                }
            }

            // Others is filled in here because ReadVersion always returns an empty list.
            return (current ?? empty) with { Others = others };
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or ArgumentException or FormatException)
        {
            // Only these parse and shape errors become null. Any other exception still propagates
            // to the caller.
            return null;
        }
    }

    /// <summary>Writes one version section, carrying forward the other sections provided.</summary>
    /// <param name="store">The store to write for <paramref name="version"/>.</param>
    /// <param name="version">The game version, which names the section this store belongs to.</param>
    /// <param name="others">Other loaded sections, bounded to <see cref="MaxOtherVersions"/> and excluding duplicates
    /// of <paramref name="version"/>.</param>
    /// <returns>The complete JSON text.</returns>
    public static string Write(
        MeasureStore store,
        string version,
        IReadOnlyList<OtherVersion> others) => Write(store.Snapshot(), version, others);

    /// <summary>Writes one snapshot, carrying forward the other sections provided.</summary>
    public static string Write(
        MeasureSnapshot store,
        string version,
        IReadOnlyList<OtherVersion> others)
    {
        // The inner using disposes the writer, which flushes it, before the buffer is read.
        // Reading the buffer inside that block could miss bytes the writer has not yet written
        // out.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("format", Format);
            writer.WriteStartObject("versions");
            writer.WritePropertyName(version);
            WriteVersion(writer, store);
            // Sections with the current version's name are filtered out so that name is never
            // written twice, and the cap is applied again in case the caller passes more than Read
            // keeps.
            foreach (OtherVersion other in others.Where(other => other.Version != version).Take(MaxOtherVersions))
            {
                writer.WritePropertyName(other.Version);
                // Passing false keeps validation on, so carried text that is not a single JSON
                // value throws here. Text taken from GetRawText of an object passes.
                writer.WriteRawValue(other.Json, false);
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// A missing or non-integer seq falls back to 0 and does not reject the section. Only the
    /// records array is required.
    /// </summary>
    static MeasureLoad ReadVersion(JsonElement data)
    {
        var store = new MeasureStore(
            data.ValueKind is JsonValueKind.Object
            && data.TryGetProperty("seq", out JsonElement next)
            && next.ValueKind is JsonValueKind.Number
            && next.TryGetInt64(out long restored)
                ? restored
                : 0L);
        var skipped = 0;
        if (data.ValueKind is not JsonValueKind.Object
            || !data.TryGetProperty("records", out JsonElement values)
            || values.ValueKind is not JsonValueKind.Array)
        {
            return null;
        }

        // Each entry either restores into the store or adds one to the skipped count. This covers
        // entries that do not parse and entries the store's Restore declines.
        foreach (JsonElement value in values.EnumerateArray())
        {
            MeasureRecord record = RecordOf(value);
            if (record is null || !store.Restore(record))
            {
                skipped++;
            }
        }

        return new MeasureLoad(store, [], skipped);
    }

    /// <summary>
    /// Every field is required. The chain stops at the first field that is absent or has the wrong
    /// type and returns null. Low and high are taken as any numbers, and their order is not checked
    /// here.
    /// </summary>
    static MeasureRecord RecordOf(JsonElement element)
    {
        if (element.ValueKind is not JsonValueKind.Object
            || Int(element, "f") is not { } furniture
            || Int(element, "u") is not { } func
            || Text(element, "s") is not { } listedStat
            || StatNamed(listedStat) is not { } stat
            || KindNamed(Text(element, "k")) is not { } kind
            || Int(element, "n") is not { } listed
            || Number(element, "lo") is not { } low
            || Number(element, "hi") is not { } high
            || Flag(element, "fill") is not { } filled
            || Flag(element, "max") is not { } atMax
            || Long(element, "seq") is not { } order
            || Recent(element) is not { } recent)
        {
            return null;
        }

        return new MeasureRecord(
            new MeasureKey(new MeasureSite(furniture, func), stat),
            kind,
            listed,
            low,
            high,
            filled,
            atMax,
            recent,
            order);
    }

    // One recent amount is written as the pair [amount, reach].
    static List<MeasuredAmount> Recent(JsonElement element)
    {
        // A missing recent array rejects the record, while an empty array gives an empty list.
        if (!element.TryGetProperty("recent", out JsonElement values) || values.ValueKind is not JsonValueKind.Array)
        {
            return null;
        }

        var amounts = new List<MeasuredAmount>();
        foreach (JsonElement value in values.EnumerateArray())
        {
            // One malformed pair, such as [1.5] or [1.5, "x"], rejects the whole record instead of
            // dropping only that pair.
            if (value.ValueKind is not JsonValueKind.Array
                || value.GetArrayLength() != 2
                || value[0].ValueKind is not JsonValueKind.Number
                || value[1].ValueKind is not JsonValueKind.Number)
            {
                return null;
            }

            amounts.Add(new MeasuredAmount(value[0].GetDouble(), value[1].GetDouble()));
        }

        return amounts;
    }

    static void WriteVersion(Utf8JsonWriter writer, MeasureSnapshot store)
    {
        writer.WriteStartObject();
        writer.WriteNumber("seq", store.Seq);
        writer.WriteStartArray("records");
        // Records are written in Seq order, which keeps the file order stable across saves.
        // Reading restores them in that same order.
        foreach (MeasureRecord record in store.Records.OrderBy(record => record.Seq))
        {
            WriteRecord(writer, record);
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    static void WriteRecord(Utf8JsonWriter writer, MeasureRecord record)
    {
        writer.WriteStartObject();
        writer.WriteNumber("f", record.Key.Site.Furniture);
        writer.WriteNumber("u", record.Key.Site.Func);
        // The stat is written by its enum name, and StatNamed matches on that name. Renaming an
        // enum member therefore causes older records to be skipped.
        writer.WriteString("s", record.Key.Stat.ToString());
        // Every kind other than PerHour is written as "use".
        writer.WriteString("k", record.Kind is MeasureKind.PerHour ? PerHour : PerUse);
        writer.WriteNumber("n", record.Count);
        writer.WriteNumber("lo", record.Low);
        writer.WriteNumber("hi", record.High);
        writer.WriteBoolean("fill", record.IsFillTo);
        writer.WriteBoolean("max", record.HasEndedAtMax);
        writer.WriteNumber("seq", record.Seq);
        writer.WriteStartArray("recent");
        foreach (MeasuredAmount amount in record.Recent)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(amount.Amount);
            writer.WriteNumberValue(amount.Reach);
            writer.WriteEndArray();
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// These helpers return null when the property is absent, has the wrong type or is out of
    /// range. For example, Int returns null for 1.5 or for 3000000000.
    /// </summary>
    static int? Int(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.Number
            && value.TryGetInt32(out int result)
                ? result
                : null;

    static long? Long(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.Number
            && value.TryGetInt64(out long result)
                ? result
                : null;

    static double? Number(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.Number
            ? value.GetDouble()
            : null;

    /// <summary>
    /// Only JSON true and false are accepted. The string "true" gives null.
    /// </summary>
    static bool? Flag(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// This is a case-sensitive search over the enum's names. Casting to Stat? makes FirstOrDefault
    /// return null when nothing matches, instead of the enum's zero member, and a null name never
    /// matches.
    /// </summary>
    static Stat? StatNamed(string name)
        => Enum.GetValues<Stat>().Cast<Stat?>().FirstOrDefault(stat => stat.ToString() == name);

    /// <summary>
    /// A null or unrecognized spelling maps to null, so RecordOf rejects the record.
    /// </summary>
    static MeasureKind? KindNamed(string name) => name switch
    {
        PerUse => MeasureKind.PerUse,
        PerHour => MeasureKind.PerHour,
        _ => null,
    };
}
