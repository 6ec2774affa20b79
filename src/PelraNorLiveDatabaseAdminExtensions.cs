/*
 * Exposes administrative operations on a live database as extension methods: slow-query log
 * access, vector, full-text and geo index registration, RDF materialization and quad upserts,
 * backups, checkpoints, label and edge-type registration, schema migration and vacuum. Most
 * mutating methods run inside the database's write lock. Several first pass the idle gate, which
 * turns an open transaction into an error. They then change engine, schema, RDF store or index
 * state and publish a committed root with a pair of flags. Some finish with a checkpoint whose
 * returned header replaces the database header. Each step's error is returned as a Result error,
 * and the steps after it are skipped.
 */
using System.Collections.Immutable;
using Robotico.Result;
using PelraNor;
using PelraNor.Cluster;
using PelraNor.Diagnostics;
using PelraNor.Geo;
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Text;
using PelraNor.Vector;

namespace PelraNor;

public static class PelraNorLiveDatabaseAdminExtensions
{
    /// <summary>
    /// Returns a snapshot of the slow-query log without taking a lock; a disposed database throws
    /// ObjectDisposedException instead of returning an error Result.
    /// </summary>
    public static Result<ImmutableArray<GraphSlowQueryEntry>> TryGetSlowQueries(this PelraNorLiveDatabase db)
    {
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);
        return Result.Success(db.Peers.SlowQueries.Snapshot());
    }
    public static Result TryClearSlowQueryLog(this PelraNorLiveDatabase db)
    {
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);
        db.Peers.SlowQueries.Clear();
        return Result.Success();
    }
    /// <summary>
    /// The descriptor is null-checked before the lock is taken. Inside the lock, the index set is
    /// first made writable for the current schema, then the vector index is registered against the
    /// engine, then a root is published with flags (false, true). No idle-transaction gate is
    /// applied here, unlike the RDF, label and migration paths.
    /// </summary>
    public static Result TryRegisterVectorIndex(this PelraNorLiveDatabase db, GraphVectorIndexDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return db.WithWriteLock(() =>
        {
            // If the index set cannot be made writable for the schema, the method returns before
            // the vector index collection is touched.
            var writable = db.Peers.Indexes.TryEnsureWritable(db.Schema);
            if (writable.IsError(out var err)) return Result.Error(err!);
            var reg = GraphLiveSpecializedIndexOps.TryRegisterVector(db.Peers.Indexes.Vector, db.Peers.Engine, db.Schema, descriptor);
            if (reg.IsError(out var e)) return Result.Error(e!);
            return db.TryPublishCommittedRootUnlocked(false, true);
        });
    }
    /// <summary>
    /// Follows the same ensure-writable, register, publish(false, true) sequence as vector
    /// registration, but targets the full-text index collection.
    /// </summary>
    public static Result TryRegisterFullTextIndex(this PelraNorLiveDatabase db, GraphFullTextIndexDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return db.WithWriteLock(() =>
        {
            var writable = db.Peers.Indexes.TryEnsureWritable(db.Schema);
            if (writable.IsError(out var err)) return Result.Error(err!);
            var reg = GraphLiveSpecializedIndexOps.TryRegisterFullText(db.Peers.Indexes.FullText, db.Peers.Engine, db.Schema, descriptor);
            if (reg.IsError(out var e)) return Result.Error(e!);
            return db.TryPublishCommittedRootUnlocked(false, true);
        });
    }
    /// <summary>
    /// Follows the same ensure-writable, register, publish(false, true) sequence as vector
    /// registration, but targets the geo index collection.
    /// </summary>
    public static Result TryRegisterGeoIndex(this PelraNorLiveDatabase db, GraphGeoIndexDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return db.WithWriteLock(() =>
        {
            var writable = db.Peers.Indexes.TryEnsureWritable(db.Schema);
            if (writable.IsError(out var err)) return Result.Error(err!);
            var reg = GraphLiveSpecializedIndexOps.TryRegisterGeo(db.Peers.Indexes.Geo, db.Peers.Engine, db.Schema, descriptor);
            if (reg.IsError(out var e)) return Result.Error(e!);
            return db.TryPublishCommittedRootUnlocked(false, true);
        });
    }
    /// <summary>
    /// Refused while a transaction is open. The engine's property-graph data is written into the
    /// RDF store through the WAL, and the root is published with flags (true, false). The count
    /// reported by materialization is returned only when publishing also succeeds; otherwise the
    /// publish error is returned.
    /// </summary>
    public static Result<int> TryMaterializeLpgAsRdf(this PelraNorLiveDatabase db)
    {
        return db.WithWriteLock(() =>
        {
            var idle = GraphLiveOpenTxnGate.TryRequireIdle(db.Peers.OpenTxn,"materialize RDF");
            if (idle.IsError(out var e0)) return Result.Error<int>(e0!);
            var materialized = GraphLiveRdfMutationOps.TryMaterializeLpg(db.Peers.Engine, db.Schema, db.Peers.RdfStore, db.Peers.Wal);
            if (!materialized.IsSuccess(out var count, out var err)) return Result.Error<int>(err!);
            var pub = db.TryPublishCommittedRootUnlocked(true, false);
            return pub.IsError(out var pe) ? Result.Error<int>(pe!) : Result.Success(count);
        });
    }
    /// <summary>
    /// Upserts one quad through the WAL into the RDF store, using the same idle gate and publish
    /// flags (true, false) as materialization.
    /// </summary>
    public static Result TryUpsertQuad(this PelraNorLiveDatabase db, Rdf.RdfQuad quad)
    {
        ArgumentNullException.ThrowIfNull(quad);
        return db.WithWriteLock(() =>
        {
            var idle = GraphLiveOpenTxnGate.TryRequireIdle(db.Peers.OpenTxn,"upsert RDF quads");
            if (idle.IsError(out var e0)) return Result.Error(e0!);
            var res = GraphLiveRdfMutationOps.TryUpsertQuad(db.Peers.RdfStore, db.Peers.Wal, quad);
            if (res.IsError(out var e)) return Result.Error(e!);
            return db.TryPublishCommittedRootUnlocked(true, false);
        });
    }
    /// <summary>
    /// A null, empty or whitespace path returns a path error before any lock is taken. The
    /// open-transaction check and the backup itself both run under the write lock.
    /// </summary>
    public static Result<Backup.GraphBackupManifest> TryBackup(this PelraNorLiveDatabase db, string backupRootPath)
    {
        if (string.IsNullOrWhiteSpace(backupRootPath)) return Result.Error<Backup.GraphBackupManifest>(GraphErrors.Path("Backup root path is required."));
        return db.WithWriteLock(() =>
        {
            var idle = GraphLiveOpenTxnGate.TryRequireIdle(db.Peers.OpenTxn,"backup");
            return idle.IsError(out var e) ? Result.Error<Backup.GraphBackupManifest>(e!) : db.TryBackupUnlocked(backupRootPath);
        });
    }
    /// <summary>
    /// Besides the file set and the target path, the sharded backup receives the partition map, the
    /// data, WAL and prepared-sidecar paths, the committed transaction id and the WAL's next
    /// sequence, all read while the write lock is held.
    /// </summary>
    public static Result<Backup.GraphClusterBackupManifest> TryBackupSharded(this PelraNorLiveDatabase db, string clusterBackupRootPath)
    {
        if (string.IsNullOrWhiteSpace(clusterBackupRootPath)) return Result.Error<Backup.GraphClusterBackupManifest>(GraphErrors.Path("Cluster backup root path is required."));
        return db.WithWriteLock(() =>
        {
            var idle = GraphLiveOpenTxnGate.TryRequireIdle(db.Peers.OpenTxn,"backup");
            return idle.IsError(out var ie) ? Result.Error<Backup.GraphClusterBackupManifest>(ie!) : GraphLiveDurabilityOps.TryBackupSharded(db.Peers.Files, clusterBackupRootPath, db.PartitionMap, db.Path, db.WalPath, db.Peers.Participant.SidecarPath, db.Peers.CommittedTxnId, db.Peers.Wal.NextSequence);
        });
    }
    /// <summary>
    /// The checkpoint's returned header is installed with SetHeader only on success; a failed
    /// checkpoint leaves the previous header in place.
    /// </summary>
    public static Result TryCheckpoint(this PelraNorLiveDatabase db)
    {
        return db.WithWriteLock(() =>
        {
            var idle = GraphLiveOpenTxnGate.TryRequireIdle(db.Peers.OpenTxn,"checkpoint");
            if (idle.IsError(out var e0)) return Result.Error(e0!);
            var cp = GraphLiveDurabilityOps.TryCheckpoint(db.Peers.Files, db.Path, db.Peers.Wal, db.Peers.Engine, db.Schema, db.Peers.RdfStore, db.Peers.Indexes);
            if (!cp.IsSuccess(out var hdr, out var err)) return Result.Error(err!);
            db.SetHeader(hdr);
            return Result.Success();
        });
    }
    /// <summary>
    /// Appends the label to the engine, publishes with flags (true, true), and by default
    /// checkpoints. Passing checkpoint false stops after the publish. A checkpoint failure returns
    /// an error after the label has already been appended and published.
    /// </summary>
    public static Result TryRegisterLabel(this PelraNorLiveDatabase db, string labelName, bool checkpoint = true)
    {
        return db.WithWriteLock(() =>
        {
            var idle = GraphLiveOpenTxnGate.TryRequireIdle(db.Peers.OpenTxn,"register label");
            if (idle.IsError(out var e0)) return Result.Error(e0!);
            var append = db.Peers.Engine.TryAppendLabel(labelName);
            if (append.IsError(out var e)) return Result.Error(e!);
            var pub = db.TryPublishCommittedRootUnlocked(true, true);
            if (pub.IsError(out var e2)) return Result.Error(e2!);
            if (!checkpoint) return Result.Success();
            var cp = GraphLiveDurabilityOps.TryCheckpoint(db.Peers.Files, db.Path, db.Peers.Wal, db.Peers.Engine, db.Schema, db.Peers.RdfStore, db.Peers.Indexes);
            if (!cp.IsSuccess(out var hdr, out var e3)) return Result.Error(e3!);
            db.SetHeader(hdr);
            return Result.Success();
        });
    }
    /// <summary>
    /// Mirrors TryRegisterLabel for edge types: append, publish(true, true), then an optional
    /// checkpoint whose header replaces the database header.
    /// </summary>
    public static Result TryRegisterEdgeType(this PelraNorLiveDatabase db, string edgeTypeName, bool checkpoint = true)
    {
        return db.WithWriteLock(() =>
        {
            var idle = GraphLiveOpenTxnGate.TryRequireIdle(db.Peers.OpenTxn,"register edge type");
            if (idle.IsError(out var e0)) return Result.Error(e0!);
            var append = db.Peers.Engine.TryAppendEdgeType(edgeTypeName);
            if (append.IsError(out var e)) return Result.Error(e!);
            var pub = db.TryPublishCommittedRootUnlocked(true, true);
            if (pub.IsError(out var e2)) return Result.Error(e2!);
            if (!checkpoint) return Result.Success();
            var cp = GraphLiveDurabilityOps.TryCheckpoint(db.Peers.Files, db.Path, db.Peers.Wal, db.Peers.Engine, db.Schema, db.Peers.RdfStore, db.Peers.Indexes);
            if (!cp.IsSuccess(out var hdr, out var e3)) return Result.Error(e3!);
            db.SetHeader(hdr);
            return Result.Success();
        });
    }
    /// <summary>
    /// Builds a migrated registry from the current schema, the engine's labels and the target
    /// schemas. The index set is made writable for that registry before SetSchema is called, so a
    /// failure there leaves the old schema installed. After the swap, secondary indexes are
    /// rebuilt, the root is published with (false, true), and the migration meter is recorded only
    /// once publishing succeeds.
    /// </summary>
    public static Result TryMigrateSchema(this PelraNorLiveDatabase db, IReadOnlyList<GraphLabelPropertySchema> targetSchemas, bool checkpoint = true)
    {
        return db.WithWriteLock(() =>
        {
            var idle = GraphLiveOpenTxnGate.TryRequireIdle(db.Peers.OpenTxn,"migrate schema");
            if (idle.IsError(out var e0)) return Result.Error(e0!);
            var build = GraphSchemaMigration.TryBuildMigratedRegistry(db.Schema, db.Peers.Engine.Labels, targetSchemas);
            if (!build.IsSuccess(out var migrated, out var err)) return Result.Error(err!);
            var ensure = db.Peers.Indexes.TryEnsureWritable(migrated);
            if (ensure.IsError(out var e2)) return Result.Error(e2!);
            db.SetSchema(migrated);
            // The rebuild happens after the schema swap so secondary indexes reflect the migrated
            // registry rather than the old one.
            db.Peers.Indexes.Secondary.Rebuild(db.Peers.Engine, migrated);
            var pub = db.TryPublishCommittedRootUnlocked(false, true);
            if (pub.IsError(out var e4)) return Result.Error(e4!);
            GraphEngineMeters.RecordSchemaMigration();
            if (!checkpoint) return Result.Success();
            var cp = GraphLiveDurabilityOps.TryCheckpoint(db.Peers.Files, db.Path, db.Peers.Wal, db.Peers.Engine, db.Schema, db.Peers.RdfStore, db.Peers.Indexes);
            if (!cp.IsSuccess(out var hdr, out var err2)) return Result.Error(err2!);
            db.SetHeader(hdr);
            return Result.Success();
        });
    }
    /// <summary>
    /// Unlike label-schema migration, this path neither checks index writability nor rebuilds
    /// secondary indexes, and it publishes with flags (true, true).
    /// </summary>
    public static Result TryMigrateEdgeSchema(this PelraNorLiveDatabase db, IReadOnlyList<GraphEdgePropertySchema> targetEdgeSchemas, bool checkpoint = true)
    {
        return db.WithWriteLock(() =>
        {
            var idle = GraphLiveOpenTxnGate.TryRequireIdle(db.Peers.OpenTxn,"migrate edge schema");
            if (idle.IsError(out var e0)) return Result.Error(e0!);
            var build = GraphSchemaMigration.TryBuildMigratedEdgeRegistry(db.Schema, db.Peers.Engine.Labels, db.Peers.Engine.EdgeTypes, targetEdgeSchemas);
            if (!build.IsSuccess(out var migrated, out var err)) return Result.Error(err!);
            db.SetSchema(migrated);
            var pub = db.TryPublishCommittedRootUnlocked(true, true);
            if (pub.IsError(out var e2)) return Result.Error(e2!);
            GraphEngineMeters.RecordSchemaMigration();
            if (!checkpoint) return Result.Success();
            var cp = GraphLiveDurabilityOps.TryCheckpoint(db.Peers.Files, db.Path, db.Peers.Wal, db.Peers.Engine, db.Schema, db.Peers.RdfStore, db.Peers.Indexes);
            if (!cp.IsSuccess(out var hdr, out var err2)) return Result.Error(err2!);
            db.SetHeader(hdr);
            return Result.Success();
        });
    }
    /// <summary>
    /// Null options default to both compaction and checkpoint enabled. The result's two booleans
    /// report which of those steps actually ran.
    /// </summary>
    public static Result<GraphVacuumResult> TryVacuum(this PelraNorLiveDatabase db, GraphVacuumOptions? options = null)
    {
        return db.WithWriteLock(() =>
        {
            var opts = options ?? new GraphVacuumOptions(Checkpoint: true, CompactPreparedSidecar: true);
            var idle = GraphLiveOpenTxnGate.TryRequireIdle(db.Peers.OpenTxn,"vacuum");
            if (idle.IsError(out var e0)) return Result.Error<GraphVacuumResult>(e0!);
            // Any active prepared two-phase-commit branch blocks vacuum entirely, even before
            // counts are read or compaction starts.
            if (db.Peers.Participant.ActivePreparedBranchCount > 0)
                return Result.Error<GraphVacuumResult>(GraphErrors.TxnPrep("Vacuum refused while in-doubt prepared transactions exist; resolve 2PC first."));
            // The three counts are captured before compaction and checkpoint, so the result
            // reports the state as it was when vacuum began.
            var tomb = db.Peers.Engine.TombstoneVertexCount;
            var alive = db.Peers.Engine.AliveVertexCount;
            var live = db.Peers.Engine.AliveEdgeCount;
            var compacted = false;
            if (opts.CompactPreparedSidecar)
            {
                var c = db.Peers.Participant.TryCompact();
                if (c.IsError(out var ce)) return Result.Error<GraphVacuumResult>(ce!);
                compacted = true;
            }
            var checkpointed = false;
            if (opts.Checkpoint)
            {
                var cp = GraphLiveDurabilityOps.TryCheckpoint(db.Peers.Files, db.Path, db.Peers.Wal, db.Peers.Engine, db.Schema, db.Peers.RdfStore, db.Peers.Indexes);
                if (!cp.IsSuccess(out var hdr, out var err)) return Result.Error<GraphVacuumResult>(err!);
                db.SetHeader(hdr);
                checkpointed = true;
            }
            GraphEngineMeters.RecordVacuum();
            return Result.Success(new GraphVacuumResult(tomb, alive, live, compacted, checkpointed));
        });
    }
    /// <summary>
    /// Only reads state under the read lock and never applies the idle gate; an open transaction is
    /// reported as a boolean instead. The last field is true when tombstoned vertices exist or the
    /// WAL's next sequence exceeds 1. For example, 0 tombstones with NextSequence 1 gives false,
    /// while NextSequence 2 gives true.
    /// </summary>
    public static Result<GraphVacuumDoctorReport> TryDoctorVacuumPlan(this PelraNorLiveDatabase db)
    {
        return db.WithReadLock(() => Result.Success(new GraphVacuumDoctorReport(
            db.Peers.Engine.TombstoneVertexCount,
            db.Peers.Engine.AliveVertexCount,
            db.Peers.Engine.AliveEdgeCount,
            db.Peers.Participant.ActivePreparedBranchCount,
            db.Peers.OpenTxn is not null,
            db.Peers.Engine.TombstoneVertexCount > 0 || db.Peers.Wal.NextSequence > 1UL)));
    }
}
