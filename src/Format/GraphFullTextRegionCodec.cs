/*
 * Encodes and decodes the full-text region. For each index, named by label and property field, it
 * stores the token postings (vertex ids per token, with optional parallel term frequencies) and
 * the token count of each listed vertex. TryEncode writes everything in the order given and treats
 * default arrays as empty. It fails if a token's frequency list is neither empty nor as long as
 * its id list. TryDecode applies the same rule, checks the version and rejects trailing bytes. An
 * empty region decodes to no indexes.
 */
using System.Collections.Immutable;
using PelraNor.Text;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// The full-text region: u32 version 1; u32 n; per index str label, str field; u32 t, t × (str
/// token, u32 k, k × u64 vertex id, u32 f, f × u32 term frequency); u32 d, d × (u64 vertex id, u32
/// token count). The order is kept as given.
/// </summary>
internal static class GraphFullTextRegionCodec
{
    private const uint Version = 1;

    internal sealed record TokenPosting(string Token, ImmutableArray<ulong> VertexIds, ImmutableArray<uint> TermFrequencies);

    internal sealed record DocumentLength(ulong VertexId, uint TokenCount);

    internal sealed record IndexPostings(GraphFullTextIndexDescriptor Descriptor, ImmutableArray<TokenPosting> Tokens, ImmutableArray<DocumentLength> DocumentLengths);

    internal static Result<byte[]> TryEncode(IReadOnlyList<IndexPostings> indexes)
    {
        ArgumentNullException.ThrowIfNull(indexes);
        var writer = new GraphBinaryWriter();
        writer.WriteUInt32(Version);
        writer.WriteUInt32((uint)indexes.Count);
        foreach (var index in indexes)
        {
            writer.WriteString(index.Descriptor.LabelName);
            writer.WriteString(index.Descriptor.PropertyFieldName);
            // Default ImmutableArrays throw when Length or enumeration is used, so they are
            // swapped for empty ones before anything is read from them.
            var tokens = index.Tokens.IsDefault ? [] : index.Tokens;
            writer.WriteUInt32((uint)tokens.Length);
            foreach (var token in tokens)
            {
                var ids = token.VertexIds.IsDefault ? [] : token.VertexIds;
                var frequencies = token.TermFrequencies.IsDefault ? [] : token.TermFrequencies;
                // Frequencies run parallel to vertex ids, with entry k belonging to vertex k. Ids
                // [3, 7] may carry [] or two values such as [2, 1], but not [2].
                if (frequencies.Length != 0 && frequencies.Length != ids.Length)
                {
                    // The error returns before anything more is written, and the partly filled
                    // writer is simply dropped.
                    return Result.Error<byte[]>(GraphErrors.Format($"Token '{token.Token}' has {frequencies.Length} frequencies for {ids.Length} vertices."));
                }

                writer.WriteString(token.Token);
                writer.WriteUInt32((uint)ids.Length);
                foreach (var id in ids)
                {
                    writer.WriteUInt64(id);
                }

                writer.WriteUInt32((uint)frequencies.Length);
                foreach (var frequency in frequencies)
                {
                    writer.WriteUInt32(frequency);
                }
            }

            var lengths = index.DocumentLengths.IsDefault ? [] : index.DocumentLengths;
            writer.WriteUInt32((uint)lengths.Length);
            foreach (var length in lengths)
            {
                writer.WriteUInt64(length.VertexId);
                writer.WriteUInt32(length.TokenCount);
            }
        }

        return Result.Success(writer.ToArray());
    }

    internal static Result<ImmutableArray<IndexPostings>> TryDecode(ReadOnlySpan<byte> region)
    {
        // An empty region is accepted as no indexes, so a flagged region of zero length decodes
        // cleanly.
        if (region.IsEmpty)
        {
            return Result.Success(ImmutableArray<IndexPostings>.Empty);
        }

        var reader = new GraphBinaryReader(region);
        // 16 is the smallest encoded index: the label and field string lengths plus the token and
        // document-length counts, four bytes each.
        if (!reader.TryReadUInt32(out var version) || version != Version || !reader.TryReadCount(16, out var count))
        {
            return Fail("Full-text region header is malformed.");
        }

        var indexes = ImmutableArray.CreateBuilder<IndexPostings>(count);
        for (var i = 0; i < count; i++)
        {
            // 12 is the smallest encoded token: a string length, an id count and a frequency
            // count.
            if (!reader.TryReadString(out var label) || !reader.TryReadString(out var field) || !reader.TryReadCount(12, out var tokenCount))
            {
                return Fail("Full-text index header is truncated.");
            }

            var tokens = ImmutableArray.CreateBuilder<TokenPosting>(tokenCount);
            for (var t = 0; t < tokenCount; t++)
            {
                if (!reader.TryReadString(out var token) || !reader.TryReadCount(8, out var idCount))
                {
                    return Fail("Full-text token is truncated.");
                }

                var ids = ImmutableArray.CreateBuilder<ulong>(idCount);
                for (var k = 0; k < idCount; k++)
                {
                    reader.TryReadUInt64(out var id);
                    ids.Add(id);
                }

                // Same rule as TryEncode: either no frequencies or exactly one per vertex id.
                if (!reader.TryReadCount(4, out var frequencyCount) || (frequencyCount != 0 && frequencyCount != idCount))
                {
                    return Fail($"Full-text token '{token}' has a bad frequency list.");
                }

                var frequencies = ImmutableArray.CreateBuilder<uint>(frequencyCount);
                for (var f = 0; f < frequencyCount; f++)
                {
                    reader.TryReadUInt32(out var frequency);
                    frequencies.Add(frequency);
                }

                tokens.Add(new TokenPosting(token, ids.MoveToImmutable(), frequencies.MoveToImmutable()));
            }

            // 12 is the size of one document length: an 8-byte vertex id and a 4-byte token count.
            if (!reader.TryReadCount(12, out var lengthCount))
            {
                return Fail("Full-text document lengths are truncated.");
            }

            var lengths = ImmutableArray.CreateBuilder<DocumentLength>(lengthCount);
            for (var d = 0; d < lengthCount; d++)
            {
                reader.TryReadUInt64(out var id);
                reader.TryReadUInt32(out var tokensInDocument);
                lengths.Add(new DocumentLength(id, tokensInDocument));
            }

            indexes.Add(new IndexPostings(new GraphFullTextIndexDescriptor(label, field), tokens.MoveToImmutable(), lengths.MoveToImmutable()));
        }

        // The last index must end exactly at the region's end; leftover bytes fail the whole
        // region.
        return reader.IsAtEnd ? Result.Success(indexes.MoveToImmutable()) : Fail("Full-text region has trailing bytes.");
    }

    private static Result<ImmutableArray<IndexPostings>> Fail(string message) => Result.Error<ImmutableArray<IndexPostings>>(GraphErrors.Format(message));
}
