/*
 * Writes text by first writing a hidden temporary file in the target folder and then moving it
 * over the target, and deletes files while ignoring I/O and access errors.
 */
using System.Text;

namespace DeskInfo.Core.Config;

internal static class FileUtil
{
    /// <summary>Writes fully before moving, so a reader never sees a half written file.</summary>
    public static void WriteAtomic(string path, string content)
    {
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        // The leading dot makes preset listings skip the temporary file, and the GUID keeps
        // concurrent writes from sharing one name.
        var tmp = Path.Combine(dir, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        File.WriteAllText(tmp, content, new UTF8Encoding(false));
        try
        {
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            TryDelete(tmp);
            throw;
        }
    }

    public static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
