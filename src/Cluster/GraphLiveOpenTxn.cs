using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Cluster;

/// <summary>The database's open transaction: its staged frames by partition, participants and prepared remote leaders.</summary>
internal sealed class GraphLiveOpenTxn
{
    internal GraphLiveOpenTxn(ulong txnId)
    {
        TxnId = txnId;
    }

    internal ulong TxnId { get; }

    internal GraphTxnCoordPhase Phase { get; set; } = GraphTxnCoordPhase.Active;

    internal List<(GraphPartitionId Partition, GraphWalPayloadKind Kind, byte[] Payload)> Frames { get; } = [];

    internal HashSet<GraphPartitionId> Participants { get; } = [];

    /// <summary>Remote leader nodes that voted yes on prepare.</summary>
    internal HashSet<GraphNodeId> PreparedRemoteLeaders { get; } = [];
}
