/*
 * Holds one local profile's library state: match reminders, favourites, hidden categories,
 * dismissed continue entries and one recent list per media kind. The string sets compare
 * ordinally, so keys that differ only in case stay distinct.
 */
using Common;

namespace LorneLin.Core;

public sealed class LocalLibraryProfile
{
    public List<MatchReminder> MatchReminders { get; set; } = new();

    public HashSet<string> Favorites { get; set; } = new(StringComparer.Ordinal);

    public List<string> RecentChannels { get; set; } = new();

    public List<string> RecentMovies { get; set; } = new();

    public List<string> RecentSeries { get; set; } = new();

    public HashSet<string> HiddenCategories { get; set; } = new(StringComparer.Ordinal);

    public HashSet<string> DismissedContinue { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the stored list itself, so callers that add to it change the profile; any kind
    /// besides Live, Movie and Series throws.
    /// </summary>
    public List<string> Recent(MediaKind kind)
    {
        switch (kind)
        {
            case MediaKind.Live:
                return RecentChannels;
            case MediaKind.Movie:
                return RecentMovies;
            case MediaKind.Series:
                return RecentSeries;
            default:
                throw new ArgumentOutOfRangeException(FieldLabels.bN());
        }
    }
}
