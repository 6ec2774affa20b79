using System.Collections.Immutable;
using PelraNor.Topology;

namespace PelraNor.Storage;

/// <summary>A recorded commit decision of a distributed transaction, kept until every remote leader acknowledged it.</summary>
internal sealed record GraphCoordinatorCommitDecision(ulong TxnId, ImmutableArray<GraphPreparedTxnMutationFrame> LocalFrames, ImmutableArray<GraphNodeId> RemoteLeaders);
