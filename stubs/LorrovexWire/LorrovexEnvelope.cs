// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
namespace LorrovexWire;

/// <summary>A 2-D bounding box; the order of the positional members is MinX, MaxX, MinY, MaxY.</summary>
public readonly record struct LorrovexEnvelope(double MinX, double MaxX, double MinY, double MaxY);
