namespace LorneLin.Core;

/// <summary>Reads the figures of the volume that holds the download folder.</summary>
public static class DownloadStorage
{
    /// <summary>Null when the volume can't be read. The download sum is marked incomplete when a file can't be read.</summary>
    public static DownloadStorageSnapshot? Read(string directory)
    {
        try
        {
            string existing = Path.GetFullPath(directory);
            while (!Directory.Exists(existing)) existing = Path.GetDirectoryName(existing) ?? throw new DirectoryNotFoundException();
            var drive = new DriveInfo(existing);
            long bytes = 0;
            bool complete = true;
            if (Directory.Exists(directory))
            {
                try
                {
                    foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories)) bytes += file.Length;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { complete = false; }
            }
            return new(drive.TotalSize, drive.TotalFreeSpace, drive.AvailableFreeSpace, bytes, complete);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
