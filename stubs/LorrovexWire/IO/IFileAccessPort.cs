// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
namespace LorrovexWire.IO;

/// <summary>Whole-file access used by the store, WAL and sidecars; failures throw IO exceptions.</summary>
public interface IFileAccessPort
{
    bool FileExists(string path);

    long GetFileLengthBytes(string path);

    byte[] ReadAllBytes(string path);

    void WriteAllBytesAtomic(string path, byte[] bytes);

    void AppendAllBytes(string path, byte[] bytes);

    void DeleteFileIfExists(string path);
}
