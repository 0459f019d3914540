using System;
using System.IO;

namespace LorneLin.Desktop;

/// <summary>
/// Checks that the volume holding the user's application data, where the library and its
/// downloads live, is mounted and ready before a download starts.
/// </summary>
public static class DiskProbe
{
    public static bool IsReady() => IsReady(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify));

    public static bool IsReady(string directory)
    {
        try
        {
            if (string.IsNullOrEmpty(directory) || !Path.IsPathFullyQualified(directory)) return false;
            string? root = Path.GetPathRoot(directory);
            return root is not null && new DriveInfo(root).IsReady && Directory.Exists(root);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }
}
