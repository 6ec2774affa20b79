// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
namespace LorrovexWire;

/// <summary>Element kinds of an n-dimensional array.</summary>
public enum LorrovexNdArrayElementKind : byte
{
    /// <summary>32-bit float, 4 bytes per element.</summary>
    Single = 1
}
