/*
 * Builds a CastMember from one JSON cast entry, or returns null when the entry cannot be credited.
 * It requires a valid name and https image and source URLs, then chooses a credit line by checking
 * the provider field against fixed host pairs for the image and source. The third provider case
 * also needs an author user page, license text and a Creative Commons rights URL.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Common;
using static App.Matching.JsonFetcher;
namespace LorneLin.Core;
public static class CastPortraits
{
    public static CastMember? Parse(JsonElement entry)
    {
        var name = GetTrimmedString(entry, "name", 120);
        if (!PublicMetadata.IsValidTitle(name)) return null;
        var image = Url(GetTrimmedString(entry, FieldLabels.aR(), 1000));
        var source = Url(GetTrimmedString(entry, "sourceUrl", 1000));
        if (image is null || source is null) return null;
        var provider = GetTrimmedString(entry, "provider", 240);
        // An empty credit means no provider case matched, and the final return turns that into
        // null.
        var credit = "";
        if (provider == FieldLabels.@as() && image.IdnHost == FieldLabels.aT() && source.IdnHost == ". wikipedia.org".Replace(". ", "")) credit = "Portrait: Wikipedia";
        else if (provider == FieldLabels.au() && image.IdnHost == FieldLabels.aV() && source.IdnHost == FieldLabels.av()) credit = "Portrait: Wikimedia Commons";
        else if (provider == FieldLabels.aw() && (image.IdnHost == FieldLabels.aX() || image.IdnHost == FieldLabels.ax()) && image.AbsolutePath.StartsWith(FieldLabels.aY(), StringComparison.Ordinal) && source.IdnHost == FieldLabels.ay() && source.AbsolutePath.StartsWith("/wiki/File:", StringComparison.Ordinal))
        {
            var author = Url(GetTrimmedString(entry, FieldLabels.az(), 200));
            var license = GetTrimmedString(entry, "license", 300);
            var rights = GetTrimmedString(entry, "rights", 60);
            // Any single failure rejects the whole entry. This includes a missing author URL, a
            // path not starting with /wiki/User: in any letter case, empty license text or license
            // text with control characters, and a rights value outside the Creative Commons
            // licenses path.
            if (author?.IdnHost != FieldLabels.BB() || !Regex.IsMatch(author.AbsolutePath, "^/wiki/User:", RegexOptions.IgnoreCase) || license.Length == 0 || license.Any(char.IsControl) || !rights.StartsWith("http://creativecommons.org/licenses/", StringComparison.Ordinal)) return null;
            credit = license + " on Wikimedia Commons: " + rights + FieldLabels.BD();
        }
        return credit.Length != 0 ? new CastMember(name, image, GetTrimmedString(entry, "role", 160), source, credit) : null;
    }
    static Uri? Url(string value) => Uri.TryCreate(value, UriKind.Absolute, out var u) && u.Scheme == "https" && u.IsDefaultPort && u.UserInfo.Length == 0 && u.Query.Length == 0 && u.Fragment.Length == 0 ? u : null;
}
