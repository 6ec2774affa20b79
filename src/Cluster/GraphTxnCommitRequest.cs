using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>Tells a participant to commit the branch it prepared for a coordinator's transaction.</summary>
public sealed record GraphTxnCommitRequest(GraphNodeId CoordinatorNodeId, ulong CoordinatorTxnId);
