using LorrovexWire.IO;
using PelraNor.Diagnostics;
using PelraNor.Format;
using PelraNor.Rdf;
using PelraNor.Schema;
using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Storage;

/// <summary>Everything the open pipeline loaded, handed to the database constructor.</summary>
internal sealed record GraphLiveOpenContext(
    string DatabaseFilePath,
    string WalPath,
    IFileAccessPort Files,
    GraphWalAppender Wal,
    LiveGraphEngine Engine,
    GraphFileHeader Header,
    GraphSchemaRegistry Schema,
    RdfQuadStore Rdf,
    ISparqlServiceClient? SparqlServiceClient,
    ReadOnlyMemory<byte>? IndexPostings,
    bool PreferHydrateIndexes,
    GraphSlowQueryLogOptions SlowQueryLog,
    GraphPartitionMap PartitionMap,
    ulong LastCommittedTxnId,
    ReadOnlyMemory<byte>? VectorRegion,
    ReadOnlyMemory<byte>? FullTextRegion,
    ReadOnlyMemory<byte>? GeoRegion,
    GraphPreparedTxnStore PreparedStore,
    bool RebuildIndexesOnCorruptHydration,
    GraphCoordinatorTxnStore CoordinatorStore);
