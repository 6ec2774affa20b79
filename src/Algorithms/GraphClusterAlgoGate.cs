using Robotico.Result;
using Robotico.Result.Errors;

using PelraNor.Topology;

namespace PelraNor.Algorithms;

/// <summary>
/// Guards multi-traversal algorithms until distributed execution exists: they run on the committed
/// live overlay only (ADR 0109).
/// </summary>
public static class GraphClusterAlgoGate
{
  /// <summary>
  /// Requires a single graph partition. Multi-partition stores surface algorithms as operator errors
  /// rather than silently returning partial results (ADR 0109).
  /// </summary>
  public static Result TryRequireSinglePartition(GraphPartitionMap partitionMap)
  {
    ArgumentNullException.ThrowIfNull(partitionMap);
    // A count of zero or one passes; anything above one is refused before any gather.
    if (partitionMap.PartitionCount > 1)
    {
      // The error tells the operator to run on a single-partition topology rather than returning a
      // partial answer.
      return Result.Error(GraphErrors.Algo(
        "Cluster-aware algorithm gather is not available for multi-partition stores (ADR 0109). "
        + "Run partition-local committed APIs on a single-partition topology."));
    }

    return Result.Success();
  }
}
