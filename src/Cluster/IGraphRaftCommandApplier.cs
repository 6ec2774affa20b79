using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>Applies a partition's committed Raft entries to the local database.</summary>
public interface IGraphRaftCommandApplier
{
    Result TryApplyRaftCommittedCommands(GraphPartitionId partitionId);
}
