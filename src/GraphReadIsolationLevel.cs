namespace PelraNor;

/// <summary>
/// What a read view sees: the live committed state (ReadCommitted), a frozen committed root
/// (Snapshot), or a frozen root that fails once a newer commit exists (Serializable).
/// </summary>
public enum GraphReadIsolationLevel : byte
{
    ReadCommitted = 0,
    Snapshot = 1,
    Serializable = 2
}
