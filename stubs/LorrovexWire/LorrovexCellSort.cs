// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
using Robotico.Result;
using Robotico.Result.Errors;

namespace LorrovexWire;

/// <summary>
/// Orders a cell against a non-null key of one ordered wire type; a null cell orders before any key.
/// </summary>
public static class LorrovexCellSort
{
    public static Result<int> TryCompareNonNullKey(LorrovexWireType wireType, in LorrovexCellValue left, in LorrovexCellValue right)
    {
        if (right.IsNull)
        {
            return Fail("Cannot order against a null key.");
        }

        if (left.IsNull)
        {
            return Result.Success(-1);
        }

        if (left.WireType != wireType || right.WireType != wireType)
        {
            return Fail($"Cells of wire types '{left.WireType}' and '{right.WireType}' are not both '{wireType}'.");
        }

        int order;
        switch (wireType)
        {
            case LorrovexWireType.Utf8String:
                order = string.CompareOrdinal((string)left.ToClrValue(), (string)right.ToClrValue());
                break;
            case LorrovexWireType.Binary:
                order = left.Payload.SequenceCompareTo(right.Payload);
                break;
            case LorrovexWireType.DateTimeOffset:
                order = ((DateTimeOffset)left.ToClrValue()).UtcDateTime.CompareTo(((DateTimeOffset)right.ToClrValue()).UtcDateTime);
                break;
            case LorrovexWireType.Boolean or LorrovexWireType.Byte or LorrovexWireType.SByte or LorrovexWireType.Int16
                or LorrovexWireType.UInt16 or LorrovexWireType.Int32 or LorrovexWireType.UInt32 or LorrovexWireType.Int64
                or LorrovexWireType.UInt64 or LorrovexWireType.Int128 or LorrovexWireType.UInt128 or LorrovexWireType.BigInteger
                or LorrovexWireType.Half or LorrovexWireType.Single or LorrovexWireType.Double or LorrovexWireType.Decimal
                or LorrovexWireType.Char or LorrovexWireType.Guid or LorrovexWireType.DateTime or LorrovexWireType.TimeSpan
                or LorrovexWireType.DateOnly or LorrovexWireType.TimeOnly:
                order = ((IComparable)left.ToClrValue()).CompareTo(right.ToClrValue());
                break;
            default:
                return Fail($"Wire type '{wireType}' has no order.");
        }

        return Result.Success(Math.Sign(order));
    }

    private static Result<int> Fail(string message) => Result.Error<int>(new SimpleError(message, "MW_SORT"));
}
