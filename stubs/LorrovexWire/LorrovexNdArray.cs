// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
using System.Collections.Immutable;

namespace LorrovexWire;

/// <summary>An n-dimensional array of little-endian, row-major elements.</summary>
public sealed class LorrovexNdArray
{
    public LorrovexNdArray(LorrovexNdArrayElementKind elementKind, ImmutableArray<int> shape, ReadOnlyMemory<byte> data)
    {
        if (elementKind != LorrovexNdArrayElementKind.Single)
        {
            throw new ArgumentException($"Undefined element kind {(byte)elementKind}.", nameof(elementKind));
        }

        if (shape.IsDefaultOrEmpty)
        {
            throw new ArgumentException("An array needs at least one dimension.", nameof(shape));
        }

        long count = 1;
        foreach (var dimension in shape)
        {
            if (dimension < 0)
            {
                throw new ArgumentException("A dimension is negative.", nameof(shape));
            }

            count *= dimension;
        }

        if (data.Length != count * 4)
        {
            throw new ArgumentException($"Data holds {data.Length} bytes; the shape needs {count * 4}.", nameof(data));
        }

        ElementKind = elementKind;
        Shape = shape;
        Data = data.ToArray();
    }

    public LorrovexNdArrayElementKind ElementKind { get; }

    public ImmutableArray<int> Shape { get; }

    public int Rank => Shape.Length;

    public ReadOnlyMemory<byte> Data { get; }
}
