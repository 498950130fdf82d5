/*
 * Caches the recommend choice read for each furniture, for one furniture table at a time: a
 * different table pointer means the game replaced its table, so what was cached is dropped.
 */
using ExactNumbers.Core;

namespace ExactNumbers.Adapters;

internal sealed class BriefChoices
{
    private readonly Dictionary<int, BriefChoice> _choices = new();
    private long _table;

    public bool TryGet(long tablePointer, int furnitureId, out BriefChoice choice)
    {
        if (tablePointer != _table)
        {
            _choices.Clear();
            _table = tablePointer;
        }
        return _choices.TryGetValue(furnitureId, out choice);
    }

    public void Put(int furnitureId, BriefChoice choice) => _choices[furnitureId] = choice;
}
