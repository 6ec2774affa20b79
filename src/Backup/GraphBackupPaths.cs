/*
 * Joins a root and a relative name with one forward slash after trimming trailing slashes or
 * backslashes from the root, so "bk/" plus "a" gives "bk/a".
 */
namespace PelraNor.Backup;

internal static class GraphBackupPaths
{
    internal static string Combine(string root, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        return root.TrimEnd('/', '\\') + '/' + fileName;
    }
}
