/*
 * Dictionary key pairing a label name with a property field name. Both equality and hashing are
 * ordinal on each part, so equal keys always hash alike.
 */
namespace PelraNor.Storage;

/// <summary>Key for per-(label, property field) indexes (full-text, geo, per-property vector).</summary>
internal readonly record struct GraphLabelPropertyIndexKey(string LabelName, string PropertyFieldName)
{
    /// <summary>
    /// The comparison is case-sensitive, so "Person" and "person" are different keys.
    /// </summary>
    public bool Equals(GraphLabelPropertyIndexKey other)
    {
        return string.Equals(LabelName, other.LabelName, StringComparison.Ordinal)
            && string.Equals(PropertyFieldName, other.PropertyFieldName, StringComparison.Ordinal);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(
            StringComparer.Ordinal.GetHashCode(LabelName),
            StringComparer.Ordinal.GetHashCode(PropertyFieldName));
    }
}
