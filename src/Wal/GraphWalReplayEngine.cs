/*
 * Reads a whole GraphWAL file, checks its header and checks that frame sequences run 1, 2, 3 with
 * no gaps. It then steps through the frames as a small state machine. LPG mutation frames are
 * buffered between BeginTxn and a matching CommitTxn, then padded and applied to the engine in
 * order, while AbortTxn discards the buffer. RDF frames go straight to the optional quad store and
 * are allowed only while no transaction is open. The result is the largest committed transaction
 * id, or 0 if nothing committed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelraNor.Cluster;
using PelraNor.Model;
using PelraNor.Rdf;
using PelraNor.Storage;
using LorrovexWire.IO;
using Robotico.Result;

namespace PelraNor.Wal;

/// <summary>
///     Replays a GraphWAL onto a <see cref="LiveGraphEngine" />. Entries are staged
///     inside <c>BEGIN_TXN</c>…<c>COMMIT_TXN</c> so aborted transactions never
///     leak into the engine. Outside a transaction, mutation records are
///     rejected; orphaned <c>ABORT_TXN</c> without an open txn is rejected too.
/// </summary>
internal static class GraphWalReplayEngine
{
    /// <summary>
    /// With no store, RDF frames are still checked for placement outside transactions, but
    /// ApplyRdfFrame skips their payloads.
    /// </summary>
    internal static Result<ulong> TryReplay(IFileAccessPort files, string walPath, LiveGraphEngine engine) =>
        TryReplay(files, walPath, engine, null);

    /// <summary>Replays LPG frames into <paramref name="engine" /> and RDF frames into <paramref name="rdf" />.</summary>
    internal static Result<ulong> TryReplay(
        IFileAccessPort files,
        string walPath,
        LiveGraphEngine engine,
        RdfQuadStore? rdf)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(walPath);
        ArgumentNullException.ThrowIfNull(engine);
        try
        {
            // A missing or zero-length file means there is nothing to replay and yields 0. The
            // appender writes a fresh header in this same case.
            if (!files.FileExists(walPath) || files.GetFileLengthBytes(walPath) == 0L)
                return Result.Success<ulong>(0UL);

            // The whole file is read into memory. TryReadFrame copies each payload out of raw, so
            // later frames never alias this buffer.
            var raw = files.ReadAllBytes(walPath);
            var hdrValid = GraphWalFrameMarshaller.TryValidateFileHeader(raw);
            if (hdrValid.IsError(out var hdrErr)) return Result.Error<ulong>(hdrErr);

            // Frames begin right after the 16-byte header, and sequences start at 1, like the
            // appender's first frame.
            int offset = 16;
            var expectedSequence = 1UL;
            // A null openTxn means no transaction is open. staged only ever holds mutation frames
            // of the currently open transaction.
            ulong? openTxn = null;
            var staged = new List<(GraphWalPayloadKind Kind, byte[] Payload)>();
            // This keeps the highest committed id, not the last one, so commits of 5 then 3 return
            // 5.
            ulong maxCommittedTxnId = 0UL;

            while (offset < raw.Length)
            {
                var slice = raw.AsSpan(offset);
                var res = GraphWalFrameMarshaller.TryReadFrame(slice, out var consumed);
                // A truncated tail, a wrong marker or a CRC mismatch stops replay with that error.
                // Transactions committed earlier stay applied in the engine.
                if (!res.IsSuccess(out var frame, out var err)) return Result.Error<ulong>(err);
                // A frame out of sequence is rejected: a file holding 1, 2, 4 fails when it
                // reaches 4.
                if (frame.Sequence != expectedSequence)
                    return Result.Error<ulong>(
                        GraphErrors.WalOrder($"WAL sequence gap during replay: expected {expectedSequence}."));
                expectedSequence++;
                offset += consumed;

                switch (frame.Kind)
                {
                    case GraphWalPayloadKind.BeginTxn:
                    {
                        var txn = GraphWalPayloadCodec.TryReadTxnId(frame.Payload.Span);
                        if (!txn.IsSuccess(out var txnId, out var txErr)) return Result.Error<ulong>(txErr);
                        // Only one transaction may be open at a time.
                        if (openTxn.HasValue)
                            return Result.Error<ulong>(GraphErrors.WalOrder("Nested BeginTxn in WAL."));
                        openTxn = txnId;
                        staged.Clear();
                        break;
                    }

                    case GraphWalPayloadKind.AbortTxn:
                    {
                        var txn = GraphWalPayloadCodec.TryReadTxnId(frame.Payload.Span);
                        if (!txn.IsSuccess(out var txnId, out var txErr)) return Result.Error<ulong>(txErr);
                        // When no transaction is open, openTxn is null and never equals txnId, so
                        // an abort with no open transaction is rejected too.
                        if (openTxn != txnId)
                            return Result.Error<ulong>(GraphErrors.WalOrder("AbortTxn without matching Begin."));
                        openTxn = null;
                        staged.Clear();
                        break;
                    }

                    case GraphWalPayloadKind.CommitTxn:
                    {
                        var commit = GraphWalPayloadCodec.TryReadTxnId(frame.Payload.Span);
                        if (!commit.IsSuccess(out var commitId, out var cErr)) return Result.Error<ulong>(cErr);
                        // The id must match the open Begin: Begin 7 followed by Commit 8 fails,
                        // and so does a commit with no transaction open.
                        if (openTxn != commitId)
                            return Result.Error<ulong>(GraphErrors.WalOrder("CommitTxn without matching Begin."));
                        // Staged mutations reach the engine only here, after the slot padding
                        // that the live commit paths run first. If one fails partway, the
                        // mutations already applied stay applied and replay stops.
                        var pad = GraphTxnEngineApply.TryPadForDistributedFrames(engine, [.. staged]);
                        if (pad.IsError(out var pErr)) return Result.Error<ulong>(pErr);
                        var apply = ApplyStaged(engine, staged);
                        if (apply.IsError(out var aErr)) return Result.Error<ulong>(aErr);
                        // Only transactions that fully padded and applied count toward the
                        // returned id.
                        if (commitId > maxCommittedTxnId) maxCommittedTxnId = commitId;
                        openTxn = null;
                        staged.Clear();
                        break;
                    }

                    case GraphWalPayloadKind.UpsertVertex:
                    case GraphWalPayloadKind.UpsertEdge:
                    case GraphWalPayloadKind.DeleteVertex:
                    case GraphWalPayloadKind.DeleteEdge:
                    case GraphWalPayloadKind.UpsertEdgeCells:
                        // A mutation is accepted only inside an open transaction, so it is staged
                        // and never applied directly.
                        if (!openTxn.HasValue)
                            return Result.Error<ulong>(
                                GraphErrors.WalOrder("Mutation frame outside txn."));
                        // The payload is copied into an owned byte[] because the staged list and
                        // the padding step both take byte arrays.
                        staged.Add((frame.Kind, frame.Payload.ToArray()));
                        break;

                    case GraphWalPayloadKind.UpsertRdfQuad:
                    case GraphWalPayloadKind.ClearRdfQuads:
                        // RDF frames are applied the moment they are read. Putting them inside a
                        // transaction would tie them to LPG commit or abort, so that case is
                        // rejected.
                        if (openTxn.HasValue)
                            return Result.Error<ulong>(GraphErrors.WalOrder("RDF WAL frame inside an open LPG transaction."));
                        var rdfApply = ApplyRdfFrame(rdf, frame.Kind, frame.Payload.Span);
                        if (rdfApply.IsError(out var rdfErr)) return Result.Error<ulong>(rdfErr);
                        break;

                    // Any kind not listed above stops replay rather than being skipped.
                    default:
                        return Result.Error<ulong>(
                            GraphErrors.WalPayload(
                                $"Unsupported WAL payload kind {(ushort)frame.Kind}."));
                }
            }

            // Every frame parsed. A transaction still open at the end of the file is dropped
            // without an error and never reaches the engine.
            return Result.Success<ulong>(maxCommittedTxnId);
        }
        catch (IOException ex)
        {
            // I/O and access failures from the file port come back as WalIo results instead of
            // exceptions.
            return Result.Error<ulong>(GraphErrors.WalIo(ex.Message));
        }
        catch (UnauthorizedAccessException ex)
        {
            return Result.Error<ulong>(GraphErrors.WalIo(ex.Message));
        }
    }

    private static Result ApplyRdfFrame(RdfQuadStore? rdf, GraphWalPayloadKind kind, ReadOnlySpan<byte> payload)
    {
        // Without a store, RDF frames are skipped entirely, including decoding their payloads.
        if (rdf is null) return Result.Success();
        if (kind == GraphWalPayloadKind.ClearRdfQuads)
        {
            // A clear frame carries no data; any payload bytes are treated as corruption.
            if (payload.Length != 0)
                return Result.Error(GraphErrors.WalPayload("ClearRdfQuads payload must be empty."));
            rdf.Clear();
            return Result.Success();
        }

        // An upsert quad is decoded first, so a malformed payload returns an error before the
        // store is touched.
        var quad = GraphWalPayloadCodec.TryReadUpsertQuad(payload);
        if (!quad.IsSuccess(out var q, out var qErr)) return Result.Error(qErr);
        rdf.Add(q);
        return Result.Success();
    }

    private static Result ApplyStaged(
        LiveGraphEngine engine,
        List<(GraphWalPayloadKind Kind, byte[] Payload)> staged)
    {
        // Entries are applied in WAL order. The first decode or engine failure returns at once and
        // leaves earlier entries applied.
        foreach (var (kind, payload) in staged)
            if (kind == GraphWalPayloadKind.UpsertVertex)
            {
                var upsert = GraphWalPayloadCodec.TryReadUpsertVertex(payload);
                if (!upsert.IsSuccess(out var upsertValue, out var uErr)) return Result.Error(uErr);
                // The leading tuple field is not used here; only the vertex, labels and properties
                // reach the engine.
                var (_, v, labels, props) = upsertValue;
                var insert = engine.UpsertVertex(v, labels, props);
                if (insert.IsError(out var iErr)) return Result.Error(iErr);
            }
            else if (kind == GraphWalPayloadKind.UpsertEdge)
            {
                var edge = GraphWalPayloadCodec.TryReadUpsertEdge(payload);
                if (!edge.IsSuccess(out var edgeValue, out var eErr)) return Result.Error(eErr);
                var (_, from, to, et) = edgeValue;
                var el = engine.UpsertEdge(from, to, et);
                if (el.IsError(out var elErr)) return Result.Error(elErr);
            }
            else if (kind == GraphWalPayloadKind.UpsertEdgeCells)
            {
                var ec = GraphWalPayloadCodec.TryReadUpsertEdgeCells(payload);
                if (!ec.IsSuccess(out var ecValue, out var ecErr)) return Result.Error(ecErr);
                var (_, fromU, toU, etU, cellBody) = ecValue;
                var apply = engine.UpsertEdgeCells(fromU, toU, etU, cellBody);
                if (apply.IsError(out var applyErr)) return Result.Error(applyErr);
            }
            else if (kind == GraphWalPayloadKind.DeleteVertex)
            {
                var dv = GraphWalPayloadCodec.TryReadDeleteVertex(payload);
                if (!dv.IsSuccess(out var dvValue, out var dvErr)) return Result.Error(dvErr);
                // Deleting a vertex needs only its id from the decoded payload.
                var dr = engine.DeleteVertex(dvValue.vertexId);
                if (dr.IsError(out var drErr)) return Result.Error(drErr);
            }
            else if (kind == GraphWalPayloadKind.DeleteEdge)
            {
                var de = GraphWalPayloadCodec.TryReadDeleteEdge(payload);
                if (!de.IsSuccess(out var deValue, out var deErr)) return Result.Error(deErr);
                var (_, deFrom, deTo, deType) = deValue;
                var dg = engine.DeleteEdge(deFrom, deTo, deType);
                if (dg.IsError(out var dgErr)) return Result.Error(dgErr);
            }
            else
            {
                // TryReplay stages only the five kinds handled above, so this branch fires only if
                // the staged kinds and this chain stop matching.
                return Result.Error(GraphErrors.WalPayload($"Unexpected staged kind {kind}."));
            }

        return Result.Success();
    }
}
