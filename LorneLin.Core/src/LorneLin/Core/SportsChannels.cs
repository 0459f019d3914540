/*
 * Matches a sports event's broadcast channels to live catalog items by comparing normalized
 * titles, trying the channels in the event's order.
 */
using Common;
namespace LorneLin.Core;

public static class SportsChannels
{
    private static readonly HashSet<string> Noise = new(StringComparer.Ordinal) {
        FieldLabels.HN(), FieldLabels.Hn(), FieldLabels.HO(), FieldLabels.Ho(), FieldLabels.HP(), FieldLabels.Hp(),
        FieldLabels.HQ(), FieldLabels.Hq(), FieldLabels.HR(), FieldLabels.Hr(), FieldLabels.HS(), FieldLabels.Hs()
    };

    public static CatalogItem? Find(SportsEvent item, IReadOnlyList<CatalogItem> live)
    {
        if (item.Finished) return null;
        foreach (var channel in item.Channels)
        {
            var words = Words(channel);
            if (words.Length == 0) continue;
            CatalogItem? close = null;
            foreach (var match in live)
            {
                // An exact case-insensitive title match returns at once. Otherwise the first live
                // item whose normalized title matches is kept for this channel.
                if (match.Kind != MediaKind.Live || Words(match.Title) != words) continue;
                if (string.Equals(channel, match.Title, StringComparison.OrdinalIgnoreCase)) return match;
                close ??= match;
            }
            if (close is not null) return close;
        }
        return null;
    }

    /// <summary>
    /// Normalization joins the letters and digits of the non-noise words, so titles that differ
    /// only in spacing or in the listed punctuation compare equal.
    /// </summary>
    private static string Words(string value) => string.Concat(CatalogRules.Fold(value)
            .Replace("+", "mais").Split([' ', '|', '-', '(', ')', '[', ']', ':'], StringSplitOptions.RemoveEmptyEntries)
            .Where(word => !Noise.Contains(word))
            .SelectMany(word => word.Where(char.IsLetterOrDigit)));
}
