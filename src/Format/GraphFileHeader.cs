/*
 * Reads and writes the fixed 512-byte header at the start of a store file. Build lays out the
 * magic, revision, header length, vertex slot and edge counts, property layout 1, a presence
 * bitmask and nine (offset, length) pairs. TryParse checks the magic, revision, header length,
 * layout and flags, and checks that every flagged region lies inside the file. It then keeps the
 * layout, flags and table. Callers read region positions through the accessors and should test the
 * matching Has property first, because an unflagged entry is never checked.
 */
using System.Buffers.Binary;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// The fixed 512-byte header of a store file: magic <c>MISHGRPH</c>, revision, counts, property
/// layout, presence flags and a table of nine regions (offset, byte length).
/// </summary>
public sealed class GraphFileHeader
{
    internal const int ByteLength = 512;
    internal const int RegionCount = 9;
    internal const int CatalogSlot = 0;
    internal const int AdjacencySlot = 1;
    internal const int PropertySlot = 2;
    internal const int RdfSlot = 3;
    internal const int IndexPostingsSlot = 4;
    internal const int VectorSlot = 5;
    internal const int FullTextSlot = 6;
    internal const int GeoSlot = 7;
    internal const int EdgePropertySlot = 8;
    internal const uint FormatRevision = 1;
    internal static ReadOnlySpan<byte> Magic => "MISHGRPH"u8;

    /// <summary>
    /// Byte map: 0 magic, 8 revision, 12 header length, 16 vertex slot count, 24 edge count, 32
    /// property layout, 36 flags. The table starts at 40, and its nine 16-byte entries end at 184;
    /// Build leaves the rest of the 512 bytes zero.
    /// </summary>
    private const int FlagsOffset = 36;
    private const int RegionTableOffset = 40;

    private readonly uint _flags;
    /// <summary>
    /// Indexed by the slot constants; each entry holds the values read from the table whether or
    /// not that region's flag is set.
    /// </summary>
    private readonly (ulong Offset, ulong Length)[] _regions;

    private GraphFileHeader(uint propertyLayout, uint flags, (ulong Offset, ulong Length)[] regions)
    {
        PropertyLayout = propertyLayout;
        _flags = flags;
        _regions = regions;
    }

    public uint PropertyLayout { get; }

    public ulong PropertyRegionOffset => _regions[PropertySlot].Offset;

    public ulong PropertyRegionByteLength => _regions[PropertySlot].Length;

    public bool HasCatalogRegion => Has(CatalogSlot);

    public ulong CatalogRegionOffset => _regions[CatalogSlot].Offset;

    public ulong CatalogRegionByteLength => _regions[CatalogSlot].Length;

    public bool HasAdjacencyRegion => Has(AdjacencySlot);

    public ulong AdjacencyRegionOffset => _regions[AdjacencySlot].Offset;

    public ulong AdjacencyRegionByteLength => _regions[AdjacencySlot].Length;

    public bool HasRdfRegion => Has(RdfSlot);

    public ulong RdfRegionOffset => _regions[RdfSlot].Offset;

    public ulong RdfRegionByteLength => _regions[RdfSlot].Length;

    public bool HasIndexPostingsRegion => Has(IndexPostingsSlot);

    public ulong IndexPostingsRegionOffset => _regions[IndexPostingsSlot].Offset;

    public ulong IndexPostingsRegionByteLength => _regions[IndexPostingsSlot].Length;

    public bool HasVectorRegion => Has(VectorSlot);

    public ulong VectorRegionOffset => _regions[VectorSlot].Offset;

    public ulong VectorRegionByteLength => _regions[VectorSlot].Length;

    public bool HasFullTextRegion => Has(FullTextSlot);

    public ulong FullTextRegionOffset => _regions[FullTextSlot].Offset;

    public ulong FullTextRegionByteLength => _regions[FullTextSlot].Length;

    public bool HasGeoRegion => Has(GeoSlot);

    public ulong GeoRegionOffset => _regions[GeoSlot].Offset;

    public ulong GeoRegionByteLength => _regions[GeoSlot].Length;

    public bool HasEdgePropertyRegion => Has(EdgePropertySlot);

    public ulong EdgePropertyRegionOffset => _regions[EdgePropertySlot].Offset;

    public ulong EdgePropertyRegionByteLength => _regions[EdgePropertySlot].Length;

    /// <summary>Parses and checks the header of a whole store file.</summary>
    public static Result<GraphFileHeader> TryParse(ReadOnlySpan<byte> file)
    {
        if (file.Length < ByteLength)
        {
            return Fail($"Graph store is {file.Length} bytes; the header alone is {ByteLength}.");
        }

        if (!file[..8].SequenceEqual(Magic))
        {
            return Fail("Graph store magic is not MISHGRPH.");
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(file[8..]) != FormatRevision)
        {
            return Fail("Unsupported graph store format revision.");
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(file[12..]) != ByteLength)
        {
            return Fail("Unexpected graph store header length.");
        }

        // TryParse never reads the vertex slot and edge counts at 16 and 24. Layouts 0 and 1 both
        // pass here, although Build always writes 1.
        var layout = BinaryPrimitives.ReadUInt32LittleEndian(file[32..]);
        if (layout > 1)
        {
            return Fail($"Unknown property layout {layout}.");
        }

        var flags = BinaryPrimitives.ReadUInt32LittleEndian(file[FlagsOffset..]);
        // Bit i flags slot i, so with nine slots only bits 0 to 8 may be set; flags 0x200 (bit 9),
        // for example, is refused.
        if ((flags >> RegionCount) != 0)
        {
            return Fail("Unknown region flags are set.");
        }

        var fileLength = (ulong)file.Length;
        var regions = new (ulong Offset, ulong Length)[RegionCount];
        for (var i = 0; i < RegionCount; i++)
        {
            var offset = BinaryPrimitives.ReadUInt64LittleEndian(file[(RegionTableOffset + (i * 16))..]);
            var length = BinaryPrimitives.ReadUInt64LittleEndian(file[(RegionTableOffset + (i * 16) + 8)..]);
            regions[i] = (offset, length);
            // Only flagged regions are checked. A region must start at or after the header and fit
            // in the file. The offset test runs first, so fileLength - offset cannot underflow,
            // and comparing with it avoids adding offset and length. For a 1000-byte file, offset
            // 900 with length 100 passes, and length 101 fails.
            if ((flags & (1u << i)) != 0 && (offset < ByteLength || offset > fileLength || length > fileLength - offset))
            {
                return Fail($"Region {i} lies outside the graph store.");
            }
        }

        return Result.Success(new GraphFileHeader(layout, flags, regions));
    }

    /// <summary>Writes a header; a region is flagged present when its entry is not null.</summary>
    internal static byte[] Build(ulong vertexSlotCount, ulong edgeCount, IReadOnlyList<(ulong Offset, ulong Length)?> regions)
    {
        var header = new byte[ByteLength];
        Magic.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), FormatRevision);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), ByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(16), vertexSlotCount);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(24), edgeCount);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(32), 1);
        uint flags = 0;
        for (var i = 0; i < RegionCount; i++)
        {
            // A null entry leaves its flag clear and its table entry zero; a non-null entry of
            // length 0 is still flagged present.
            if (regions[i] is not { } region)
            {
                continue;
            }

            flags |= 1u << i;
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(RegionTableOffset + (i * 16)), region.Offset);
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(RegionTableOffset + (i * 16) + 8), region.Length);
        }

        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(FlagsOffset), flags);
        return header;
    }

    private bool Has(int slot) => (_flags & (1u << slot)) != 0;

    private static Result<GraphFileHeader> Fail(string message) => Result.Error<GraphFileHeader>(GraphErrors.Format(message));
}
