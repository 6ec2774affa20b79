/*
 * Checks which wire types the foundation reports as implemented and how the text cell codec turns
 * string tokens into typed cell values, with each failure carrying whichever error code the caller
 * passes in.
 */
using LorrovexWire;
using PelraNor.Ingest;

namespace PelraNor.Tests;

public class WireAndTextCellTests
{
    [Fact]
    public void WireFoundation_counts_implemented_types_and_refuses_name_only_ones()
    {
        // Exact count of implemented wire types; adding or removing one requires updating this
        // number.
        Assert.Equal(48, LorrovexWireFoundation.SupportedWireTypeCount);
        Assert.True(LorrovexWireFoundation.IsSupportedWireType(LorrovexWireType.Utf8String));
        Assert.True(LorrovexWireFoundation.IsSupportedWireType(LorrovexWireType.CurvePolygon));
        // These types exist as enum names but are reported as unsupported.
        Assert.False(LorrovexWireFoundation.IsSupportedWireType(LorrovexWireType.OptionalUtf8));
        Assert.False(LorrovexWireFoundation.IsSupportedWireType(LorrovexWireType.Embedding128));
    }

    [Fact]
    public void TextCellCodec_parses_good_tokens_of_several_wire_types()
    {
        Assert.Equal(LorrovexCellValue.Int32(-42), Parse(LorrovexWireType.Int32, "-42"));
        Assert.Equal(LorrovexCellValue.Double(1.5), Parse(LorrovexWireType.Double, "1.5"));
        // Boolean parsing accepts upper-case TRUE; further down, the binary token is Base64 and
        // the date is a leap day.
        Assert.Equal(LorrovexCellValue.Boolean(true), Parse(LorrovexWireType.Boolean, "TRUE"));
        Assert.Equal(LorrovexCellValue.Utf8String("héllo"), Parse(LorrovexWireType.Utf8String, "héllo"));
        Assert.Equal(LorrovexCellValue.DateOnly(new DateOnly(2024, 2, 29)), Parse(LorrovexWireType.DateOnly, "2024-02-29"));
        Assert.Equal(LorrovexCellValue.Binary([1, 2, 3]), Parse(LorrovexWireType.Binary, "AQID"));
    }

    [Theory]
    [InlineData(LorrovexWireType.Int32, "")]
    [InlineData(LorrovexWireType.Int32, "12x")]
    [InlineData(LorrovexWireType.Byte, "300")]
    public void TextCellCodec_returns_empty_or_malformed_tokens_as_errors_with_the_callers_code(LorrovexWireType wire, string token)
    {
        var result = GraphIngestTextCellCodec.TryParse(wire, token, "MGR_CSV");

        Assert.True(result.IsError(out var error));
        Assert.Equal("MGR_CSV", error.Code);
    }

    private static LorrovexCellValue Parse(LorrovexWireType wire, string token)
    {
        // The error is null on success, hence the null-conditional when passing its message as the
        // assertion's failure text.
        Assert.True(GraphIngestTextCellCodec.TryParse(wire, token, "MGR_CSV").IsSuccess(out var cell, out var error), error?.Message);
        return cell;
    }
}
