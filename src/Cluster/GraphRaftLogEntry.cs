namespace PelraNor.Cluster;

/// <summary>One entry of a partition's Raft log; indexes start at 1 and an empty command carries no frames.</summary>
public readonly record struct GraphRaftLogEntry(ulong Index, ulong Term, byte[] Command);
