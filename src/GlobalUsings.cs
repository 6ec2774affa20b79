global using GraphPreparedTxnMutationFrame = (PelraNor.Wal.GraphWalPayloadKind Kind, byte[] Payload);
