using System.Globalization;

namespace ExactNumbers.Core;

/// <summary>Identifies one furniture and one of its functions.</summary>
/// <remarks>Only positive ids identify anything.</remarks>
public readonly record struct MeasureSite(int Furniture, int Func)
{
    /// <summary>Whether both ids are ones the game could have assigned.</summary>
    public bool IsKnown => Furniture > 0 && Func > 0;

    /// <inheritdoc/>
    public override string ToString() =>
        Furniture.ToString(CultureInfo.InvariantCulture) + "/" + Func.ToString(CultureInfo.InvariantCulture);
}
