/*
 * Builds read-only sessions by opening the file through a file port, reading the whole file into
 * memory, parsing the header from those bytes and handing path, header and bytes to
 * ReadonlyGraphStore. Most failures come back as error results; null arguments and files too large
 * for one array throw instead.
 */
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor.Format;
using PelraNor.Storage;
using LorrovexWire.IO;

namespace PelraNor;

/// <summary>
/// Factory methods for PelraNor sessions.
/// </summary>
public static class PelraNorDatabase
{
    /// <summary>Opens an existing graph file as a read-only session (LorrovexWire <c>PhysicalReadOnlyFileStreamPort</c>).</summary>
    public static Result<IPelraNorDatabase> TryOpenGraphReadOnly(string path)
        => TryOpenGraphReadOnly(path, PhysicalReadOnlyFileStreamPort.Instance);

    /// <summary>Opens an existing graph file as a read-only session through the given file port.</summary>
    public static Result<IPelraNorDatabase> TryOpenGraphReadOnly(string path, IReadOnlyFileStreamPort filePort)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(filePort);

        // Null throws above, while empty or whitespace returns a Path error result.
        if (string.IsNullOrWhiteSpace(path))
            return Result.Error<IPelraNorDatabase>(GraphErrors.Path("Graph path is required."));

        Result<FileStream> streamResult = IO.LorrovexWireIoErrorMap.Remap(filePort.TryOpenReadStream(path));
        if (!streamResult.IsSuccess(out FileStream? fileStream, out IError? streamError))
            return Result.Error<IPelraNorDatabase>(streamError);

        // The stream is disposed on every return path; only the byte array outlives this block.
        using (fileStream)
        {
            // A file shorter than the fixed header length is rejected before any buffer is
            // allocated.
            if (fileStream.Length < GraphFileHeader.ByteLength)
                return Result.Error<IPelraNorDatabase>(GraphErrors.Format("Graph store truncated (header)."));

            // checked makes a file longer than int.MaxValue bytes throw OverflowException instead
            // of wrapping to a wrong size.
            byte[] file = new byte[checked((int)fileStream.Length)];
            fileStream.Position = 0;
            // A single Read call must fill the whole buffer; a short read is reported as an Io
            // error rather than retried.
            if (fileStream.Read(file, 0, file.Length) != file.Length)
                return Result.Error<IPelraNorDatabase>(GraphErrors.Io("Could not read graph store."));

            Result<GraphFileHeader> headerParse = GraphFileHeader.TryParse(file);
            if (!headerParse.IsSuccess(out GraphFileHeader? header, out IError? headerError))
                return Result.Error<IPelraNorDatabase>(headerError);

            Result<ReadonlyGraphStore> store = ReadonlyGraphStore.TryCreate(path, header, file);
            if (!store.IsSuccess(out ReadonlyGraphStore? session, out IError? storeError))
                return Result.Error<IPelraNorDatabase>(storeError);

            return Result.Success<IPelraNorDatabase>(session);
        }
    }
}
