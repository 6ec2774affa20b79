/*
 * Each factory wraps a message in a SimpleError with its own fixed code string, all prefixed
 * "MGR_". Callers pick the factory for the failing area. For example, the vector region codec
 * reports layout problems through Format, and schema migration reports rejected changes through
 * Schema. Of covers any code without a dedicated factory.
 */
using Robotico.Result.Errors;

namespace PelraNor;

/// <summary>
/// Error factories of the graph store, one per error code. <see cref="Of"/> builds an error with a
/// code that has no factory of its own.
/// </summary>
public static class GraphErrors
{
    public static IError Path(string message) => new SimpleError(message, "MGR_PATH");

    /// <summary>
    /// Used for malformed or inconsistent binary regions, such as a vector region with trailing
    /// bytes or an embedding of the wrong length.
    /// </summary>
    public static IError Format(string message) => new SimpleError(message, "MGR_FORMAT");

    public static IError Io(string message) => new SimpleError(message, "MGR_IO");

    public static IError FileExists(string message) => new SimpleError(message, "MGR_FILE_EXISTS");

    public static IError Backup(string message) => new SimpleError(message, "MGR_BACKUP");

    public static IError Restore(string message) => new SimpleError(message, "MGR_RESTORE");

    /// <summary>
    /// Used when a schema migration is rejected, for instance a migration that removes or changes
    /// an existing field.
    /// </summary>
    public static IError Schema(string message) => new SimpleError(message, "MGR_SCHEMA");

    public static IError Query(string message) => new SimpleError(message, "MGR_QUERY");

    public static IError Internal(string message) => new SimpleError(message, "MGR_INTERNAL");

    public static IError Serialization(string message) => new SimpleError(message, "MGR_SERIALIZATION");

    public static IError Txn(string message) => new SimpleError(message, "MGR_TXN");

    public static IError TxnCoord(string message) => new SimpleError(message, "MGR_TXN_COORD");

    public static IError TxnPrep(string message) => new SimpleError(message, "MGR_TXN_PREP");

    public static IError Index(string message) => new SimpleError(message, "MGR_INDEX");

    public static IError IndexHydrate(string message) => new SimpleError(message, "MGR_INDEX_HYDRATE");

    public static IError Unique(string message) => new SimpleError(message, "MGR_UNIQUE");

    public static IError Vector(string message) => new SimpleError(message, "MGR_VECTOR");

    public static IError Fts(string message) => new SimpleError(message, "MGR_FTS");

    public static IError Geo(string message) => new SimpleError(message, "MGR_GEO");

    public static IError Algo(string message) => new SimpleError(message, "MGR_ALGO");

    public static IError Csv(string message) => new SimpleError(message, "MGR_CSV");

    /// <summary>
    /// The WAL factories each get a separate code for header, magic, version, truncation, frame,
    /// size, CRC, order, I/O and payload problems, so callers can tell these cases apart by code
    /// alone.
    /// </summary>
    public static IError WalHeader(string message) => new SimpleError(message, "MGR_WAL_HEADER");

    public static IError WalMagic(string message) => new SimpleError(message, "MGR_WAL_MAGIC");

    public static IError WalVersion(string message) => new SimpleError(message, "MGR_WAL_VERSION");

    public static IError WalTrunc(string message) => new SimpleError(message, "MGR_WAL_TRUNC");

    public static IError WalFrame(string message) => new SimpleError(message, "MGR_WAL_FRAME");

    public static IError WalSize(string message) => new SimpleError(message, "MGR_WAL_SIZE");

    public static IError WalCrc(string message) => new SimpleError(message, "MGR_WAL_CRC");

    public static IError WalOrder(string message) => new SimpleError(message, "MGR_WAL_ORDER");

    public static IError WalIo(string message) => new SimpleError(message, "MGR_WAL_IO");

    public static IError WalPayload(string message) => new SimpleError(message, "MGR_WAL_PAYLOAD");

    /// <summary>An error with the given code (first) and message.</summary>
    public static IError Of(string code, string message) => new SimpleError(message, code);
}
