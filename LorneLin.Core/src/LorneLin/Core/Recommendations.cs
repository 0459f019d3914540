/*
 * Recommends up to 20 catalog items that resemble a set of seed keys. A first pass builds category
 * and cast weights from the seed items. A second pass scores every other non-live item by those
 * weights plus a small rating bonus. It skips any title whose Key matches a seed or an earlier
 * pick, and keeps the picks sorted by score, then by catalog position.
 */
namespace LorneLin.Core;
using System.Text.RegularExpressions;
using Common;

public static class Recommendations
{
    public static CatalogItem[] Rank(IEnumerable<CatalogItem> catalog, IEnumerable<string> seeds, CancellationToken token = default)
    {
        // The catalog is turned into an array once because both passes walk it.
        var catalogItems = catalog as CatalogItem[] ?? [.. catalog];
        // Only the first 40 seeds count and duplicates collapse; with no seeds the result is
        // empty.
        var selected = seeds.Take(40).ToHashSet(StringComparer.Ordinal);
        if (selected.Count == 0) return [];
        var categories = new Dictionary<string, int>();
        var cast = new Dictionary<string, int>();
        var seen = new HashSet<string>();
        foreach (var item in catalogItems)
        {
            token.ThrowIfCancellationRequested();
            if (item.Kind == MediaKind.Live || !selected.Contains(item.Key)) continue;
            var category = CatalogRules.Fold(item.Category).Trim();
            // Each seed adds 4 to its folded category and 3 to each of its first eight folded cast
            // names, so two drama seeds that share one actor give drama 8 and that actor 6; a
            // category equal to FieldLabels.Eo() adds nothing.
            if (category.Length > 0 && category != FieldLabels.Eo()) categories[category] = categories.GetValueOrDefault(category) + 4;
            foreach (var name in (item.CastNames ?? [])
                .Take(8)
                .Select(CatalogRules.Fold))
            {
                if (name.Length > 0)
                    cast[name] = cast.GetValueOrDefault(name) + 3;
            }

            seen.Add(Key(item));
        }

        var results = new List<(CatalogItem Item, decimal Score, int Order, string Key)>(21);
        for (var i = 0; i < catalogItems.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            var candidate = catalogItems[i];
            if (candidate.Kind == MediaKind.Live || selected.Contains(candidate.Key)) continue;
            var affinity = categories.GetValueOrDefault(CatalogRules.Fold(candidate.Category).Trim())
                + (candidate.CastNames ?? [])
                .Take(8)
                .Sum(name => cast.GetValueOrDefault(CatalogRules.Fold(name)));
            if (affinity == 0) continue;
            // Affinity is a whole number and the clamped rating adds at most 0.5, so rating only
            // orders candidates with equal affinity: affinity 11 with rating 8 scores 11.4.
            var score = affinity + Math.Clamp(candidate.Rating ?? 0M, 0M, 10M) / 20M;
            // Once 20 picks are held, a score no higher than the last is skipped, so on a tie the
            // earlier catalog item already kept wins.
            if (results.Count == 20 && score <= results[^1].Score) continue;
            var key = Key(candidate);
            if (seen.Contains(key) || results.Any(row => row.Key == key)) continue;
            results.Add((candidate, score, i, key));
            results.Sort((a, b) =>
            {
                var order = b.Score.CompareTo(a.Score);
                return order == 0 ? a.Order.CompareTo(b.Order) : order;
            });
            if (results.Count > 20) results.RemoveAt(20);
        }

        return [.. results.Select(row => row.Item)];
    }

    private static string Key(CatalogItem c) => c.Kind + FieldLabels.bg() + Regex.Replace(Regex.Replace(CatalogRules.Fold(c.Title), FieldLabels.EP(), FieldLabels.am()), FieldLabels.g(), FieldLabels.am()).Trim() +
        FieldLabels.bg() + (c.Year.Length > 0 ? c.Year : Regex.Match(c.Title, FieldLabels.e()).Value);
}
