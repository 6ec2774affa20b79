namespace PelraNor.Storage;

/// <summary>
/// Doctor report on the live graph: counts of tombstoned and alive vertices, alive edges,
/// active prepared branches, an open transaction and a vacuum recommendation.
/// </summary>
public sealed record GraphVacuumDoctorReport(
    int TombstoneVertices,
    int AliveVertices,
    long AliveEdges,
    int ActivePreparedBranches,
    bool HasOpenTxn,
    bool RecommendVacuum);

/// <summary>Vacuum options; checkpoint and prepared compaction are on by default.</summary>
public sealed record GraphVacuumOptions(
    bool Checkpoint = true,
    bool CompactPreparedSidecar = true);

/// <summary>Result of a vacuum operation.</summary>
public sealed record GraphVacuumResult(
    int TombstoneVerticesBefore,
    int AliveVertices,
    long AliveEdges,
    bool PreparedSidecarCompacted,
    bool Checkpointed);
