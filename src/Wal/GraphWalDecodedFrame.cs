using System;

namespace PelraNor.Wal;

/// <summary>Owning decoded frame — payload is exposed as <see cref="ReadOnlyMemory{T}"/> for async safety.</summary>
public readonly record struct GraphWalDecodedFrame(
    ulong Sequence,
    GraphWalPayloadKind Kind,
    ReadOnlyMemory<byte> Payload);
