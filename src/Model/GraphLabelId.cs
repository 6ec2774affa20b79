namespace PelraNor.Model;

/// <summary>A label id: the position of the label name in <see cref="GraphCatalog.Labels"/>.</summary>
public readonly record struct GraphLabelId(uint Value);
