// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
using Robotico.Result;

namespace LorrovexWire.IO;

/// <summary>Opens files for reading as error results instead of exceptions.</summary>
public interface IReadOnlyFileStreamPort
{
    Result<FileStream> TryOpenReadStream(string path);
}
