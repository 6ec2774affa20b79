/*
 * Fixed layout values for single-node backup bundles: the bundle file names, the manifest magic
 * and versions, the byte widths of header fields, and the text encoding for path strings.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Robotico.Result;

namespace PelraNor.Backup;

/// <summary>File layout constants for graph backup bundles and manifests.</summary>
internal static class GraphBackupFormatConstants
{
    internal const ushort FormatVersion = 2;
    internal const ushort FormatVersionV1 = 1;
    internal const string PrimaryFileName = "store.mishgraph";
    internal const string WalFileName = "store.mishgraph.wal";
    internal const string PreparedTxnFileName = "store.mishgraph.mishprep";
    internal const string ManifestFileName = "backup.manifest";

    internal const int MagicByteLength = 4;
    internal const int UInt16ByteLength = sizeof(ushort);
    internal const int UInt64ByteLength = sizeof(ulong);
    internal const int Int64ByteLength = sizeof(long);
    /// <summary>
    /// 4 magic + 2 version + 2 reserved + 8 + 8 + 8 gives 32 bytes before the path strings.
    /// </summary>
    internal const int FixedHeaderByteLength = MagicByteLength + UInt16ByteLength + UInt16ByteLength
                                              + UInt64ByteLength + UInt64ByteLength + Int64ByteLength;
    /// <summary>
    /// The 32 header bytes plus two 2-byte length prefixes for the required primary and WAL paths
    /// give 36, the shortest manifest TryRead accepts.
    /// </summary>
    internal const int MinimumManifestByteLength = FixedHeaderByteLength + UInt16ByteLength * 2;

    internal static ReadOnlySpan<byte> Magic => "MGRB"u8;

    internal static Encoding Utf8 { get; } = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
}
