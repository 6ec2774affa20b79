namespace PelraNor.Geo;

/// <summary>A geo index over one envelope or geometry field of a label.</summary>
public sealed record GraphGeoIndexDescriptor(string LabelName, string PropertyFieldName);
