/*
 * Value passed between the codec and the materializer: counters and creation time recorded with
 * the backup, plus paths relative to the bundle root that the materializer joins onto that root.
 */
namespace PelraNor.Backup;

/// <summary>Describes a standalone full-file graph backup bundle.</summary>
public sealed record GraphBackupManifest(
    ushort FormatVersion,
    ulong LastCommittedTxnId,
    ulong WalNextSequence,
    long CreatedUnixMilliseconds,
    string PrimaryRelativePath,
    string WalRelativePath,
    string? PreparedTxnRelativePath = null)
{
    public ushort FormatVersion { get; init; } = FormatVersion;
    public ulong LastCommittedTxnId { get; init; } = LastCommittedTxnId;
    public ulong WalNextSequence { get; init; } = WalNextSequence;
    public long CreatedUnixMilliseconds { get; init; } = CreatedUnixMilliseconds;
    public string PrimaryRelativePath { get; init; } = PrimaryRelativePath;
    public string WalRelativePath { get; init; } = WalRelativePath;
    /// <summary>
    /// Null or blank means the bundle has no prepared-transaction sidecar.
    /// </summary>
    public string? PreparedTxnRelativePath { get; init; } = PreparedTxnRelativePath;
}
