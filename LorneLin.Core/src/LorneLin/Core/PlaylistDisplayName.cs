/*
 * Turns a playlist name into a short display label and returns a fixed fallback for empty input or
 * for text resembling a URL, domain, IP address or credential. Only the first 1500 characters are
 * examined. Control and format characters are removed, whitespace runs become one space, and long
 * results are cut.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LorneLin.Core;

public static partial class PlaylistDisplayName {
    public static string Safe(string? value) {
        if (string.IsNullOrWhiteSpace(value)) return "Lista desconhecida";
        string cleaned = string.Concat(value.Take(1500).Where(static c => !char.IsControl(c) && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.Format)).Trim();
        if (UnsafeLabel().IsMatch(cleaned) || cleaned.Length == 0) return "Lista desconhecida";
        cleaned = Spaces().Replace(cleaned, " ");
        // Longer labels keep 57 characters plus three dots, so the result is exactly 60.
        return cleaned.Length > 60 ? cleaned[..57] + "..." : cleaned;
    }

    [GeneratedRegex(@"(?i)https?\s*[:%]|www\.|get\.php|player_api|[?=@/\\]|\b(?:user(?:name)?|password|passwd|senha|token|dns|chave)\s*[:=]|(?:[\p{L}\d-]+\.)+[\p{L}]{2,}|\b(?:\d{1,3}\.){3}\d{1,3}\b")]
    private static partial Regex UnsafeLabel();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
