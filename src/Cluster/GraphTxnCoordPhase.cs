namespace PelraNor.Cluster;

/// <summary>The phase of an open transaction.</summary>
public enum GraphTxnCoordPhase : byte
{
    Active = 0,
    Preparing = 1
}
