using LorrovexWire;

namespace PelraNor;

/// <summary>
/// Static entry points for LorrovexWire scalar type support.
/// </summary>
public static class LorrovexWireFoundation
{
    /// <summary>Number of built-in LorrovexWire scalar types.</summary>
    public static int SupportedWireTypeCount => LorrovexWireTypeCatalog.AllSupported.Count;

    /// <summary>Whether the given wire kind is implemented in the shipped LorrovexWire codec.</summary>
    /// <param name="wire">Wire type to evaluate.</param>
    public static bool IsSupportedWireType(LorrovexWireType wire)
    {
        // The check is delegated to the wire type catalog, so this list and SupportedWireTypeCount
        // always agree.
        return LorrovexWireTypeCatalog.IsSupported(wire);
    }
}
