/*
 * Remembers which label keys the page has already received, together with the current modifiers
 * and language, and builds each payload through PagePayload. Answers record their keys. A change
 * of modifiers or language resends every remembered key, while a remeasure resends only the keys
 * whose site was remeasured. PageReloaded empties the memory, so the next answers send every label
 * again.
 */
namespace ExactNumbers.Core;

public sealed class LabelBook
{
    public const int MaxRemembered = 512;

    readonly MeasureStore? _measured;
    readonly HashSet<string> _sent = new(StringComparer.Ordinal);
    /// <summary>
    /// The language starts as not Chinese, so the first UpdateLanguage(false) sends nothing.
    /// </summary>
    bool _isChinese;
    Modifiers _modifiers = Modifiers.None;

    public LabelBook(MeasureStore? measured = null) => _measured = measured;

    public Modifiers Current => _modifiers;

    public string Answer(string key)
    {
        Remember(key);
        return PagePayload.Labels(new[] { key }, _modifiers, _measured, _isChinese);
    }

    public string AnswerGame(int seq, GameAnswer answer)
    {
        // Only keys not yet sent count as missing: for keys a and b with a already sent, missing
        // is [b]. Once the set is full, unremembered keys are reported as missing on every answer.
        var missing = answer.Keys.Where(key => !_sent.Contains(key)).ToList();
        foreach (var key in missing) Remember(key);
        return PagePayload.Game(seq, answer, missing, _modifiers, _measured, _isChinese);
    }

    public string AnswerGame(int seq, GameFacts facts) =>
        AnswerGame(seq, GameAnswer.Plain(facts));

    public string? Update(Modifiers modifiers)
    {
        // Unchanged modifiers give null, meaning nothing needs to be sent.
        if (modifiers.SameAs(_modifiers)) return null;
        _modifiers = modifiers;
        return ResendAll();
    }

    public string? UpdateLanguage(bool isChinese)
    {
        if (isChinese == _isChinese) return null;
        _isChinese = isChinese;
        return ResendAll();
    }

    public string? Remeasured(IReadOnlyCollection<MeasureSite> sites)
    {
        // Null means nothing to send, either because no site changed or because the page holds no
        // labels yet.
        if (sites.Count == 0 || _sent.Count == 0) return null;

        List<string>? affectedKeys = null;
        foreach (var key in _sent)
            if (LabelKey.SiteOf(key) is { } site && Contains(sites, site))
                (affectedKeys ??= new List<string>()).Add(key);
        if (affectedKeys is null) return null;

        // Ordinal sorting keeps the payload independent of the hash set's enumeration order, as
        // ResendAll also does.
        affectedKeys.Sort(StringComparer.Ordinal);
        return PagePayload.Labels(affectedKeys, _modifiers, _measured, _isChinese);
    }

    static bool Contains(IReadOnlyCollection<MeasureSite> sites, MeasureSite site)
    {
        foreach (var item in sites)
            if (item == site) return true;
        return false;
    }

    public void PageReloaded() => _sent.Clear();

    string? ResendAll() =>
        _sent.Count == 0
            ? null
            : PagePayload.Labels(_sent.OrderBy(key => key, StringComparer.Ordinal),
                _modifiers, _measured, _isChinese);

    void Remember(string key)
    {
        // Past MaxRemembered keys, new keys are not stored, so later modifier, language or
        // measurement changes will not resend them.
        if (_sent.Count < MaxRemembered) _sent.Add(key);
    }
}
