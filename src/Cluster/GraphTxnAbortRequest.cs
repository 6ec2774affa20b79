using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>Tells a participant to drop the branch it prepared for a coordinator's transaction.</summary>
public sealed record GraphTxnAbortRequest(GraphNodeId CoordinatorNodeId, ulong CoordinatorTxnId);
