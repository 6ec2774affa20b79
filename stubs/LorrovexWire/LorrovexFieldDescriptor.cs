// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
namespace LorrovexWire;

/// <summary>One field of a row type: its ordinal (position), name and wire type.</summary>
public sealed record LorrovexFieldDescriptor(ushort Ordinal, string NameUtf8, LorrovexWireType WireType);
