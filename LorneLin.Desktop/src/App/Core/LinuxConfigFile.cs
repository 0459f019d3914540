/*
 * Finds the autostart entry under the XDG config home, falling back to ~/.config. It parses the
 * entry to check or rewrite its Exec line, and it writes or deletes the whole entry. An existing
 * file is only edited when it parses as this program's own entry, so a foreign file with the same
 * name is left alone. Every write goes to a uniquely named temporary file that is flushed, moved
 * over the target and followed by a directory sync. The entry path or its folder being a symbolic
 * link is rejected with an IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using App.Resources;

namespace App.Core;

/// <summary>
/// Maintains the user's autostart .desktop entry.
/// </summary>
[SupportedOSPlatform("linux")]
static class LinuxConfigFile
{
    /// <summary>
    /// Returns null unless the running executable's file name is exactly "X3".
    /// </summary>
    internal static string? GetExecutablePath() =>
        Environment.ProcessPath is { } process && Path.GetFileName(process) == "X3" ? QuoteExecutablePath(process) : null;

    /// <summary>
    /// Applies Desktop Entry Exec quoting and then key-file string escaping. Paths that are
    /// relative, or that contain control characters, '%' or '=', give null. For example,
    /// /opt/a$b/X3 first becomes /opt/a\$b/X3, then its backslash is doubled, giving
    /// "/opt/a\\$b/X3" in quotes.
    /// </summary>
    internal static string? QuoteExecutablePath(string value)
    {
        if (!Path.IsPathFullyQualified(value) || value.Any(character => char.IsControl(character) || character is '%' or '='))
            return null;
        string escaped = value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("$", "\\$", StringComparison.Ordinal).Replace("`", "\\`", StringComparison.Ordinal);
        return "\"" + escaped.Replace("\\", "\\\\", StringComparison.Ordinal) + "\"";
    }

    internal static string GetConfigPath()
    {
        string? configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Falls back to ~/.config when XDG_CONFIG_HOME is unset, blank or relative.
        if (string.IsNullOrWhiteSpace(configHome) || !Path.IsPathFullyQualified(configHome))
        {
            // Throws when the profile folder is blank or relative, so no relative autostart path
            // is ever produced.
            string? home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(home) || !Path.IsPathFullyQualified(home))
                throw new IOException("HOME does not identify an absolute autostart folder.");
            configHome = Path.Combine(home, ".config");
        }
        return Path.Combine(configHome, "autostart", "screen-x3.desktop");
    }

    internal static bool IsCurrentValue(string command)
    {
        // Gives false when the entry is missing, too large or not recognised as this program's, as
        // well as when Exec differs.
        var entry = ReadOwnEntry(GetConfigPath());
        return entry.HasValue && entry.Value.value == command;
    }

    /// <summary>
    /// Returns false only when no recognised entry exists. When Exec already matches, nothing is
    /// written but the result is still true. Otherwise only the Exec line is replaced, other lines
    /// keep their order, and the file is rejoined with '\n' and a trailing newline.
    /// </summary>
    internal static bool UpdateValue(string command)
    {
        string path = GetConfigPath();
        var entry = ReadOwnEntry(path);
        if (!entry.HasValue)
            return false;
        if (entry.Value.value != command)
        {
            entry.Value.lines[entry.Value.index] = "Exec=" + command;
            AtomicWrite(path, string.Join('\n', entry.Value.lines) + '\n');
        }
        return true;
    }

    /// <summary>
    /// Returns null for a missing file, a file over 8 KiB, a repeated [Desktop Entry] header, or a
    /// malformed or duplicate key inside that group. Keys in other groups are ignored. The returned
    /// index points into the untrimmed lines array, so callers replace the original line.
    /// </summary>
    static (string[] lines, int index, string value)? ReadOwnEntry(string path)
    {
        RejectSymlink(path);
        if (!File.Exists(path) || new FileInfo(path).Length > 8 * 1024)
            return null;
        string[] lines = File.ReadAllLines(path);
        var keys = new Dictionary<string, (int index, string value)>(StringComparer.Ordinal);
        bool main = false;
        bool seenMain = false;
        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index].Trim();
            if (line.StartsWith('[')) { main = line == "[Desktop Entry]"; if (main && seenMain) return null; seenMain |= main; continue; }
            if (!main || line.Length == 0 || line.StartsWith('#'))
                continue;
            int separator = line.IndexOf('=');
            // A separator at position 0 or -1 means an empty key or no '='. Keys are trimmed and
            // compared ordinally, so "Exec" and "exec" count as different keys.
            if (separator <= 0 || !keys.TryAdd(line[..separator].Trim(), (index, line[(separator + 1)..].Trim())))
                return null;
        }
        if (Single(keys, "Type") == "Application" &&
            Single(keys, "Version") == "1.5" &&
            (Single(keys, "Icon") is null or "screen-x3") &&
            (Single(keys, StringTable.GetString80()) is null or "1.5") &&
            keys.TryGetValue("Exec", out var entry) && !string.IsNullOrWhiteSpace(entry.value))
            return (lines, entry.index, entry.value);
        return null;
    }

    internal static void SetEnabled(string command, bool enabled)
    {
        string path = GetConfigPath();
        RejectSymlink(path);
        // Disabling deletes the entry regardless of its content. Enabling below overwrites it with
        // a fixed template rather than editing it.
        if (!enabled) { File.Delete(path); return; }

        string directory = System.IO.Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The folder is checked after CreateDirectory because it may already have existed as a
        // link.
        RejectSymlink(directory);
        string content = string.Join('\n',
        [
            "[Desktop Entry]",
            "Version=1.5",
            "Type=Application",
            "Name=Screen X3",
            "Exec=" + command,
            "Icon=screen-x3",
            "Terminal=false",
            "Categories=AudioVideo;Video;Audio;Player;GTK;Utility;",
            "Keywords=Screen;X3;Player;Streaming;Video;",
            "StartupNotify=true",
            "StartupWMClass=X3",
            ""
        ]);
        AtomicWrite(path, content);
    }

    static string? Single(Dictionary<string, (int index, string value)> keys, string name) =>
        keys.TryGetValue(name, out var value) ? value.value : null;

    static void RejectSymlink(string path)
    {
        // A path that does not exist has no link target and passes.
        if (new FileInfo(path).LinkTarget is not null)
            throw new IOException("The launcher entry must not be a symbolic link.");
    }

    static void AtomicWrite(string path, string content)
    {
        RejectSymlink(path);
        string directory = System.IO.Path.GetDirectoryName(path)!;
        RejectSymlink(directory);
        // The random suffix keeps concurrent writers from sharing one temporary file. After a
        // successful move the finally-block delete finds nothing to remove.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            using (var destination = KeyFileStore.CreateNewSecureFile(temporary))
            {
                destination.Write(System.Text.Encoding.UTF8.GetBytes(content));
                destination.Flush(true);
            }
            File.Move(temporary, path, true);
            KeyFileStore.SyncDirectory(directory);
        }
        finally { File.Delete(temporary); }
    }
}
