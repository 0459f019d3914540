/*
 * Derives the desktop edition's id, label and install page from the store policy and the operating
 * system, and checks a release server for a newer player version. CheckAsync fetches latest.json
 * under DownloadPage and buffers the body with a 16 KB limit. It then hands the text to
 * ReadNewVersion, which accepts only a strict three-part numeric version that is newer than the
 * current one.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace LorneLin.Core;

public static class DesktopEdition {
    public static string Version => typeof(X3Transport).Assembly.GetName().Version?.ToString(3) ?? "Web 65";
    public static string Id => StoreContentPolicy.Enabled ? "org.example.lornelin.Daki" : OperatingSystem.IsLinux() ? "org.example.lornelin.Vree" : "org.example.lornelin.Kamal";
    /// <summary>
    /// Maps the id back to a channel word, so on Linux without the store policy this reads
    /// "AppImage 1.2.3".
    /// </summary>
    public static string Label => $"{(Id == "org.example.lornelin.Daki" ? "Store" : Id == "org.example.lornelin.Vree" ? "AppImage" : "Direct")} {Version}";
    public static Uri Manager => new($"https://lornelin.example/releases/install/{Id}");
}

public static class PlayerUpdates {
    /// <summary>
    /// Chooses only between the two non-store ids, unlike Manager. X3_UPDATE_URL, when set, stands
    /// for the release server's address (runs here point it at this machine).
    /// </summary>
    public static Uri DownloadPage { get; } = new($"{Environment.GetEnvironmentVariable("X3_UPDATE_URL")?.TrimEnd('/') ?? "https://lornelin.example"}/releases/install/{(OperatingSystem.IsLinux() ? "org.example.lornelin.Vree" : "org.example.lornelin.Kamal")}");

    /// <summary>Checks the published release version and returns a newer one, or null.</summary>
    public static async Task<Version?> CheckAsync(HttpClient http, Version current, CancellationToken token) {
        using HttpResponseMessage response = await http
            .GetAsync(DownloadPage.AbsoluteUri + "/latest.json", HttpCompletionOption.ResponseHeadersRead, token);
        // A non-success status throws instead of returning null, so callers can tell a failed
        // check from "no update".
        response.EnsureSuccessStatusCode();
        await response.Content.LoadIntoBufferAsync(16 * 1024, token);
        return ReadNewVersion(await response.Content.ReadAsStringAsync(token), current);
    }

    public static Version? ReadNewVersion(string json, Version current) {
        using JsonDocument document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("version", out JsonElement value) ||
            value.ValueKind != JsonValueKind.String) return null;

        string? text = value.GetString();
        // Overlong version text is rejected before splitting.
        if (text is null || text.Length > 32) return null;
        string[] parts = text.Split('.');
        // Each of the exactly three parts must be non-empty and all digits, so "1.2" and
        // "1.2.3-beta" both return null; TryParse then rejects parts that overflow int.
        if (parts.Length != 3 || parts.Any(static part => part.Length == 0 || part.Any(static c => c is < '0' or > '9')) ||
            !Version.TryParse(text, out Version? remote)) return null;

        Version baseline = new(current.Major, current.Minor, Math.Max(0, current.Build));
        return remote > baseline ? remote : null;
    }
}
