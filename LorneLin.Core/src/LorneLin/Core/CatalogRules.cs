using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LorneLin.Core;

/// <summary>The catalog rules the desktop app relies on.</summary>
public static partial class CatalogRules
{
    /// <summary>Whether an item matches the search text, accents and width folded.</summary>
    public static bool Matches(CatalogItem item, string query) => Search(query)(item);

    /// <summary>Builds a filter that keeps items whose folded title holds every word of the query.</summary>
    public static Func<CatalogItem, bool> Search(string query) {
        if (string.IsNullOrWhiteSpace(query)) {
            // A null, empty or whitespace-only query keeps every item.
            return static _ => true;
        }

        // Terms are folded once here, so each filtered item only folds its title. Any whitespace
        // separates terms, and repeated terms change nothing.
        string[] terms = Fold(query.Trim()).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        return item => {
            string folded = Fold(item.Title);
            foreach (string term in terms) {
                // Ordinal is enough because both sides have already been folded.
                if (!folded.Contains(term, StringComparison.Ordinal)) {
                    return false;
                }
            }

            return true;
        };
    }

    /// <summary>Lower-cases a text and folds its accents and full-width forms, so "Ｃafé" gives "cafe".</summary>
    public static string Fold(string value) {
        string decomposed = value.Normalize(NormalizationForm.FormKD);
        var folded = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed) {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                folded.Append(char.ToLowerInvariant(c));
        }

        return folded.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Whether a title or its category carries an adult marker.</summary>
    public static bool IsAdult(string title, string category)
        => AdultMarker().IsMatch(Fold(title + ' ' + category));

    /// <summary>A rating the server itself marks as adult content.</summary>
    public static bool IsAdultRating(string rating) {
        string normal = rating.Trim().ToUpperInvariant();
        // Only these exact spellings count after trimming and upper-casing, so "r18" matches but
        // "18 +" does not.
        return normal is "18" or "X" or "18+" or "R18" or "NC-17";
    }

    /// <summary>Whether a channel belongs to a named provider brand.</summary>
    public static bool MatchesBrand(CatalogItem item, string brand) {
        // The brand name is lower-cased first, so "Sky" works. Unknown brands never match.
        return brand.ToLowerInvariant() switch {
            "sky" => Tagged(item.Category, "sky"),
            "skyit" => Tagged(item.Category, "sky", "cielo"),
            "rai" => Tagged(item.Category, "rai", "it-rai"),
            "pluto" => Tagged(item.Category, "pluto", "it-plu"),
            "amazon" => Tagged(item.Category, "amazon"),
            "mediaset" => Tagged(item.Category, "mediaset", "it-med"),
            "prime" => Tagged(item.Category, "prime", "primevideo"),
            "google" => Tagged(item.Category, "google"),
            "z5" => Tagged(item.Category, "z5", "it-z5"),
            _ => false
        };
    }

    private static bool Tagged(string s, params string[] tags) {
        // Each run of characters outside a-z and 0-9 becomes one space, in the tags too, so "it-med"
        // matches "IT-MED". Padding with spaces then makes a tag match only as a whole word: "sky"
        // matches "sky sport" but not "skyline".
        string normal = Sep().Replace(Fold(s), " ").Trim();
        return tags.Any(tag => (" " + normal + " ").Contains(" " + Sep().Replace(tag, " ") + " ", StringComparison.Ordinal));
    }

    /// <summary>The lowercase hex SHA-256 digest of a value.</summary>
    public static string KeyHash(string value)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    [GeneratedRegex(@"\badult\w*\b|\bxxx\b|\bporn\w*\b|\berotic\w*\b|sexo explicito|sex explicit|\bplayboy\b|sexy\s*hot|\b18\+|\+18\b")]
    private static partial Regex AdultMarker();

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex Sep();
}
