/*
 * Writes text to one named file in an existing data folder. It writes a uniquely named temporary
 * file beside the target and then moves it over the target. It returns false instead of throwing
 * for rejected names, linked folders or files, and I/O or access failures.
 */
namespace DraviLin.Bridge.Services;

/// <summary>Replaces one known file inside the data folder, without exposing a path surface.</summary>
internal static class BridgeDataFolderFile
{
    internal static bool TryReplace(string directory, string fileName, string text)
    {
        // Null or blank arguments throw, unlike the later rejections, which return false.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(text);
        // Rejecting invalid name characters and ".." keeps the combined path inside the folder.
        if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || fileName.Contains("..", StringComparison.Ordinal))
            return false;
        var folder = new DirectoryInfo(directory);
        if (!folder.Exists || folder.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
        var destination = new FileInfo(Path.Combine(folder.FullName, fileName));
        if (destination.Exists && destination.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
        // A fresh GUID together with CreateNew keeps this write from opening another writer's
        // temporary file.
        var path = Path.Combine(folder.FullName, $"{fileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream)) writer.Write(text);
            File.Move(path, destination.FullName, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Cleanup is best effort, so a failed delete still returns false.
            try { File.Delete(path); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }
}
