// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
using Robotico.Result;
using Robotico.Result.Errors;

namespace LorrovexWire.IO;

/// <summary>
/// Opens local files read-only with shared reading; errors carry the codes MW_PATH, MW_NOT_FOUND,
/// MW_ACCESS and MW_IO. The caller disposes the stream.
/// </summary>
public sealed class PhysicalReadOnlyFileStreamPort : IReadOnlyFileStreamPort
{
    private PhysicalReadOnlyFileStreamPort()
    {
    }

    public static PhysicalReadOnlyFileStreamPort Instance { get; } = new();

    public Result<FileStream> TryOpenReadStream(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0'))
        {
            return Result.Error<FileStream>(new SimpleError($"Invalid file path: '{path}'.", "MW_PATH"));
        }

        try
        {
            if (!File.Exists(path))
            {
                return Result.Error<FileStream>(new SimpleError("File not found: " + path, "MW_NOT_FOUND"));
            }

            return Result.Success(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Result.Error<FileStream>(new SimpleError($"Invalid file path: '{path}'.", "MW_PATH"));
        }
        catch (FileNotFoundException)
        {
            return Result.Error<FileStream>(new SimpleError("File not found: " + path, "MW_NOT_FOUND"));
        }
        catch (UnauthorizedAccessException ex)
        {
            return Result.Error<FileStream>(new SimpleError(ex.Message, "MW_ACCESS"));
        }
        catch (IOException ex)
        {
            return Result.Error<FileStream>(new SimpleError(ex.Message, "MW_IO"));
        }
    }
}
