// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
using System.Buffers.Binary;
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace LorrovexWire;

/// <summary>
/// Property row bodies: u16 entry count N, then per entry a presence byte (0 null, 1 value) and, for
/// a value, u32 length plus the cell's payload. Rows with fewer entries than the type's fields read
/// the missing trailing fields as null.
/// </summary>
public static class LorrovexSlabV2Codec
{
    private const string ErrorCode = "MW_SLAB";

    public static Result<byte[]> TryEncodeRowBody(LorrovexTypeDescriptor type, ImmutableArray<LorrovexCellValue> cells)
    {
        ArgumentNullException.ThrowIfNull(type);
        var fields = type.Fields;
        if (cells.IsDefault || cells.Length != fields.Length)
        {
            return Fail<byte[]>($"Row has {(cells.IsDefault ? 0 : cells.Length)} cells; the type has {fields.Length} fields.");
        }

        if (fields.Length == 0)
        {
            return Result.Success(Array.Empty<byte>());
        }

        var size = 2;
        for (var i = 0; i < cells.Length; i++)
        {
            var cell = cells[i];
            if (!cell.IsNull && cell.WireType != fields[i].WireType)
            {
                return Fail<byte[]>($"Field '{fields[i].NameUtf8}' is {fields[i].WireType}; the cell is {cell.WireType}.");
            }

            size += cell.IsNull ? 1 : 5 + cell.Payload.Length;
        }

        var body = new byte[size];
        BinaryPrimitives.WriteUInt16LittleEndian(body, checked((ushort)fields.Length));
        var offset = 2;
        foreach (var cell in cells)
        {
            if (cell.IsNull)
            {
                body[offset++] = 0;
                continue;
            }

            body[offset++] = 1;
            BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(offset), (uint)cell.Payload.Length);
            offset += 4;
            cell.Payload.CopyTo(body.AsSpan(offset));
            offset += cell.Payload.Length;
        }

        return Result.Success(body);
    }

    public static Result<ImmutableArray<LorrovexCellValue>> TryDecodeRowBody(LorrovexTypeDescriptor type, ReadOnlySpan<byte> body)
    {
        ArgumentNullException.ThrowIfNull(type);
        var fields = type.Fields;
        var cells = new LorrovexCellValue[fields.Length];
        if (body.IsEmpty)
        {
            return Result.Success(ImmutableArray.Create(cells));
        }

        if (body.Length < 2)
        {
            return Fail<ImmutableArray<LorrovexCellValue>>("Row body is truncated.");
        }

        int count = BinaryPrimitives.ReadUInt16LittleEndian(body);
        if (count > fields.Length)
        {
            return Fail<ImmutableArray<LorrovexCellValue>>($"Row body has {count} entries; the type has {fields.Length} fields.");
        }

        var offset = 2;
        for (var i = 0; i < count; i++)
        {
            if (offset >= body.Length)
            {
                return Fail<ImmutableArray<LorrovexCellValue>>("Row body is truncated.");
            }

            var presence = body[offset++];
            if (presence == 0)
            {
                continue;
            }

            if (presence != 1)
            {
                return Fail<ImmutableArray<LorrovexCellValue>>($"Presence byte {presence} is neither 0 nor 1.");
            }

            if (body.Length - offset < 4)
            {
                return Fail<ImmutableArray<LorrovexCellValue>>("Row body is truncated.");
            }

            var length = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            if (length > (uint)(body.Length - offset))
            {
                return Fail<ImmutableArray<LorrovexCellValue>>("Row body is truncated.");
            }

            var payload = body.Slice(offset, (int)length);
            offset += (int)length;
            var wire = fields[i].WireType;
            var problem = LorrovexCellValue.ValidatePayload(wire, payload);
            if (problem != null)
            {
                return Fail<ImmutableArray<LorrovexCellValue>>($"Field '{fields[i].NameUtf8}': {problem}");
            }

            cells[i] = LorrovexCellValue.FromPayload(wire, payload.ToArray());
        }

        if (offset != body.Length)
        {
            return Fail<ImmutableArray<LorrovexCellValue>>("Row body has trailing bytes.");
        }

        return Result.Success(ImmutableArray.Create(cells));
    }

    private static Result<T> Fail<T>(string message) => Result.Error<T>(new SimpleError(message, ErrorCode));
}
