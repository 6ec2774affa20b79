/*
 * Cluster catalog constants: the format version, the catalog file name under the cluster root, the
 * shards subdirectory used in shard relative roots, the magic, and UTF-8 without a byte-order
 * mark.
 */
using System.Text;

namespace PelraNor.Backup;

internal static class GraphClusterBackupFormatConstants
{
    internal const ushort FormatVersion = 1;
    internal const string ManifestFileName = "cluster.manifest";
    internal const string ShardsDirectoryName = "shards";

    internal static ReadOnlySpan<byte> Magic => "MGRC"u8;

    internal static Encoding Utf8 { get; } = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
}
