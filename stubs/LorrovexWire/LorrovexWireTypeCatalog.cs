// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
namespace LorrovexWire;

/// <summary>The wire types that cells and the row codec implement.</summary>
public static class LorrovexWireTypeCatalog
{
    private static readonly LorrovexWireType[] Supported = BuildSupported();

    /// <summary>The implemented values (1–18, 20–37, 40–51) in ascending order, each once.</summary>
    public static IReadOnlyList<LorrovexWireType> AllSupported { get; } = Array.AsReadOnly(Supported);

    public static bool IsSupported(LorrovexWireType wire) => Array.BinarySearch(Supported, wire) >= 0;

    private static LorrovexWireType[] BuildSupported()
    {
        var values = new List<LorrovexWireType>();
        for (ushort v = 1; v <= 51; v++)
        {
            if (v == 19 || v is 38 or 39)
            {
                continue;
            }

            values.Add((LorrovexWireType)v);
        }

        return values.ToArray();
    }
}
