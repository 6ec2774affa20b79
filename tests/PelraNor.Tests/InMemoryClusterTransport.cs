/*
 * Implements the Raft and transaction RPC transport inside one process: each send looks up the
 * target in a dictionary and calls the matching handler on that node's database or Raft peer
 * directly. A target that is not registered, or whose id is in Down, gets a coordination error
 * instead of a call. Tests change Down between calls to simulate outages, and Pump applies
 * committed Raft commands on every registered database.
 */
using PelraNor.Cluster;
using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Tests;

/// <summary>
/// The caller's side of a cluster in one process: routes each call to the target node's public
/// handlers. Nodes marked down are unreachable; a node registered without a database holds a Raft peer only.
/// </summary>
public sealed class InMemoryClusterTransport : IGraphRaftRpcTransport
{
    /// <summary>
    /// Either half of an entry may be null; the transaction sends use Db and the Raft sends use
    /// Peer.
    /// </summary>
    private readonly Dictionary<GraphNodeId, (PelraNorLiveDatabase? Db, GraphRaftPeerRuntime? Peer)> _nodes = [];

    public HashSet<GraphNodeId> Down { get; } = [];

    /// <summary>
    /// Registering the same node id again replaces its entry.
    /// </summary>
    public void Register(GraphNodeId nodeId, PelraNorLiveDatabase? db, GraphRaftPeerRuntime? peer) => _nodes[nodeId] = (db, peer);

    /// <summary>Applies committed Raft entries of every partition on every registered database.</summary>
    public void Pump(int partitionCount)
    {
        // OfType drops nodes that were registered without a database.
        foreach (var db in _nodes.Values.Select(n => n.Db).OfType<PelraNorLiveDatabase>())
        {
            for (var p = 0u; p < partitionCount; p++)
            {
                var applied = db.TryApplyRaftCommittedCommands(new GraphPartitionId(p));
                // A failed apply fails the test and shows the error message.
                Assert.True(applied.IsSuccess(), applied.IsError(out var e) ? e.Message : null);
            }
        }
    }

    public Result<GraphTxnPrepareResponse> TrySendPrepare(GraphNodeId target, GraphTxnPrepareRequest request) =>
        Reach(target, out var node) is { } down ? Result.Error<GraphTxnPrepareResponse>(down) : node.Db!.TryHandleTxnPrepare(request);

    public Result<GraphTxnCommitResponse> TrySendCommit(GraphNodeId target, GraphTxnCommitRequest request) =>
        Reach(target, out var node) is { } down ? Result.Error<GraphTxnCommitResponse>(down) : node.Db!.TryHandleTxnCommit(request);

    public Result<GraphTxnAbortResponse> TrySendAbort(GraphNodeId target, GraphTxnAbortRequest request) =>
        Reach(target, out var node) is { } down ? Result.Error<GraphTxnAbortResponse>(down) : node.Db!.TryHandleTxnAbort(request);

    public Result TrySendAppend(GraphNodeId target, GraphPartitionId partition, GraphRaftLogEntry entry) =>
        Reach(target, out var node) is { } down ? Result.Error(down) : node.Peer!.TryAcceptAppend(partition, entry);

    /// <summary>
    /// The transport passes itself along, so the leader's peer can make further calls through the
    /// same set of nodes.
    /// </summary>
    public Result<ulong> TryForwardProposal(GraphNodeId leader, GraphPartitionId partition, byte[] command) =>
        Reach(leader, out var node) is { } down ? Result.Error<ulong>(down) : node.Peer!.TryAcceptProposal(partition, command, this);

    /// <summary>
    /// Returns null when the target is registered and not down, and otherwise the error; each
    /// sender branches on this with the `is { } down` pattern.
    /// </summary>
    private Robotico.Result.Errors.IError? Reach(GraphNodeId target, out (PelraNorLiveDatabase? Db, GraphRaftPeerRuntime? Peer) node) =>
        _nodes.TryGetValue(target, out node) && !Down.Contains(target) ? null : GraphErrors.TxnCoord($"Node '{target.Value}' unreachable.");
}
