namespace PelraNor.Cluster;

/// <summary>
/// How a transaction is coordinated: locally, or distributed with every participant led here or
/// with some led by other nodes.
/// </summary>
public enum GraphTxnCoordMode : byte
{
    Local = 0,
    DistributedLocalCoordinator = 1,
    DistributedSagaCoordinator = 2
}
