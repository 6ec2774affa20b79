/*
 * Records for a cluster backup: format version, creation time, coordinator, partition topology,
 * and per-node shard roots with transaction and WAL positions.
 */
using PelraNor.Topology;
using System.Collections.Immutable;

namespace PelraNor.Backup;

public sealed record GraphClusterBackupManifest(
    ushort FormatVersion,
    long CreatedUnixMilliseconds,
    string CoordinatorNodeId,
    GraphPartitionMap Topology,
    ImmutableArray<GraphClusterBackupShardEntry> Shards);

public sealed record GraphClusterBackupShardEntry(
    string NodeId,
    string RelativeRoot,
    ulong LastCommittedTxnId,
    ulong WalNextSequence);
