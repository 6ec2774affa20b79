namespace PelraNor.Text;

/// <summary>A full-text index over one text field of a label.</summary>
public sealed record GraphFullTextIndexDescriptor(string LabelName, string PropertyFieldName);
