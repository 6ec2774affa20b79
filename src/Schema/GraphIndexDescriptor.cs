using System.Collections.Immutable;

namespace PelraNor.Schema;

/// <summary>
/// A secondary index over a label's property fields. Equality compares the fields element by
/// element, since the descriptor is a dictionary key looked up with descriptors of a later schema.
/// </summary>
public sealed record GraphIndexDescriptor(ImmutableArray<GraphIndexField> Fields, bool IsUnique = false)
{
    public bool Equals(GraphIndexDescriptor? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        var left = Fields.IsDefault ? [] : Fields;
        var right = other.Fields.IsDefault ? [] : other.Fields;
        return IsUnique == other.IsUnique && left.SequenceEqual(right);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(IsUnique);
        if (!Fields.IsDefault)
        {
            foreach (var field in Fields)
            {
                hash.Add(field);
            }
        }

        return hash.ToHashCode();
    }
}
