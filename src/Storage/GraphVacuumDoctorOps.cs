namespace PelraNor.Storage;

/// <summary>
/// Doctor report nad živým grafem: počty tombstone a živých vertexů, živé hrany,
/// aktivní prepared větve, otevřená transakce a doporučení vacuum.
/// </summary>
public sealed record GraphVacuumDoctorReport(
    int TombstoneVertices,
    int AliveVertices,
    long AliveEdges,
    int ActivePreparedBranches,
    bool HasOpenTxn,
    bool RecommendVacuum);

/// <summary>Vacuum volby; checkpoint + prepared compaction jsou default-on.</summary>
public sealed record GraphVacuumOptions(
    bool Checkpoint = true,
    bool CompactPreparedSidecar = true);

/// <summary>Výsledek vacuum operace.</summary>
public sealed record GraphVacuumResult(
    int TombstoneVerticesBefore,
    int AliveVertices,
    long AliveEdges,
    bool PreparedSidecarCompacted,
    bool Checkpointed);
