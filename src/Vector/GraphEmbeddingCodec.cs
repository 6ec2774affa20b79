/*
 * Turns a table cell holding an embedding into a float array of an exact expected length, and
 * checks a query span against that same length. TryDecode rejects a dimension below 1 and null
 * cells, then dispatches on wire type. Fixed Vector2–4 cells succeed only when the expected length
 * equals their own size. NdArray cells must be rank-1 arrays of Single elements whose shape
 * matches. Every failure is returned as a vector error rather than thrown.
 */
using System.Buffers.Binary;
using PelraNor;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Vector;

/// <summary>Decodes embedding cells (<see cref="LorrovexWireType.Vector2"/>–<c>NdArray</c>) into float arrays.</summary>
internal static class GraphEmbeddingCodec
{
    /// <summary>
    /// Example: a Vector3 cell with expectedDimensions 4 reaches TryFromVector3 and fails with
    /// "Embedding length 3 does not match index dimensions 4".
    /// </summary>
    internal static Result<float[]> TryDecode(in LorrovexCellValue cell, int expectedDimensions)
    {
        if (expectedDimensions < 1)
        {
            return Result.Error<float[]>(GraphErrors.Vector("Embedding dimensions must be ≥ 1."));
        }

        if (cell.IsNull)
        {
            return Result.Error<float[]>(GraphErrors.Vector("Embedding cell is null."));
        }

        return cell.WireType switch
        {
            LorrovexWireType.Vector2 => TryFromVector2(cell.GetVector2(), expectedDimensions),
            LorrovexWireType.Vector3 => TryFromVector3(cell.GetVector3(), expectedDimensions),
            LorrovexWireType.Vector4 => TryFromVector4(cell.GetVector4(), expectedDimensions),
            LorrovexWireType.NdArray => TryFromNdArray(cell.GetNdArray(), expectedDimensions),
            _ => Result.Error<float[]>(GraphErrors.Vector($"Wire type '{cell.WireType}' is not a supported embedding cell."))
        };
    }

    /// <summary>
    /// Only the length is checked; the values are not inspected, so a zero vector or NaN entries
    /// still pass.
    /// </summary>
    internal static Result TryValidateQuery(ReadOnlySpan<float> query, int expectedDimensions)
    {
        if (expectedDimensions < 1)
        {
            return Result.Error(GraphErrors.Vector("Embedding dimensions must be ≥ 1."));
        }

        if (query.Length != expectedDimensions)
        {
            return Result.Error(GraphErrors.Vector($"Query embedding length {query.Length} does not match index dimensions {expectedDimensions}."));
        }

        return Result.Success();
    }

    private static Result<float[]> TryFromVector2(System.Numerics.Vector2 value, int expectedDimensions)
    {
        if (expectedDimensions != 2)
        {
            return DimensionMismatch(2, expectedDimensions);
        }

        return Result.Success<float[]>([value.X, value.Y]);
    }

    private static Result<float[]> TryFromVector3(System.Numerics.Vector3 value, int expectedDimensions)
    {
        if (expectedDimensions != 3)
        {
            return DimensionMismatch(3, expectedDimensions);
        }

        return Result.Success<float[]>([value.X, value.Y, value.Z]);
    }

    private static Result<float[]> TryFromVector4(System.Numerics.Vector4 value, int expectedDimensions)
    {
        if (expectedDimensions != 4)
        {
            return DimensionMismatch(4, expectedDimensions);
        }

        return Result.Success<float[]>([value.X, value.Y, value.Z, value.W]);
    }

    private static Result<float[]> TryFromNdArray(LorrovexNdArray array, int expectedDimensions)
    {
        if (array.Rank != 1)
        {
            return Result.Error<float[]>(GraphErrors.Vector("NdArray embeddings must be rank-1."));
        }

        if (array.ElementKind != LorrovexNdArrayElementKind.Single)
        {
            return Result.Error<float[]>(GraphErrors.Vector("NdArray embeddings must use Single elements."));
        }

        // Only the first axis is compared; rank 1 was required above, so this is the full element
        // count.
        if (array.Shape[0] != expectedDimensions)
        {
            return DimensionMismatch(array.Shape[0], expectedDimensions);
        }

        var embedding = new float[expectedDimensions];
        var data = array.Data.Span;
        // Each element is four bytes read as a little-endian float from offset index*4, so element
        // 2 comes from bytes 8–11 whatever the host byte order.
        for (var index = 0; index < expectedDimensions; index++)
        {
            embedding[index] = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(index * sizeof(float), sizeof(float)));
        }

        return Result.Success<float[]>(embedding);
    }

    /// <summary>
    /// Reports the cell's own length first and then the index's, for both fixed vectors and
    /// NdArrays.
    /// </summary>
    private static Result<float[]> DimensionMismatch(int actual, int expected)
        => Result.Error<float[]>(GraphErrors.Vector($"Embedding length {actual} does not match index dimensions {expected}."));
}
