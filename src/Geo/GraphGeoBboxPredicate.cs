namespace PelraNor.Geo;

/// <summary>How a geo search compares each indexed shape with the query box or geometry.</summary>
public enum GraphGeoBboxPredicate : byte
{
    IntersectsBbox = 0,
    WithinBbox = 1,
    Intersects = 2,
    Within = 3,
    Contains = 4
}
