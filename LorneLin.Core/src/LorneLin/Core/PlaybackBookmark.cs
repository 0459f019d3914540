using Common;

namespace LorneLin.Core;

public sealed record PlaybackBookmark(string ProfileId, string ItemKey, long? EpisodeId = null, int? Season = null, int? EpisodeNumber = null, bool Adult = false)
{
    /// <summary>
    /// Season, EpisodeNumber and Adult are not hashed. A null EpisodeId adds nothing after the last
    /// separator.
    /// </summary>
    public string StorageKey()
    {
        return CatalogRules.KeyHash(ProfileId + FieldLabels.bg() + ItemKey + FieldLabels.bg() + EpisodeId);
    }
}

public sealed record ProgressPoint(long Milliseconds, DateTimeOffset UpdatedAt, long Duration = 0L, PlaybackBookmark? Bookmark = null)
{
    /// <summary>The profile of the bookmark this point was saved under; null for a point without one.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? ProfileId => Bookmark?.ProfileId;

    /// <summary>The catalogue key (e.g. "Movie:42") of the bookmarked title; null without a bookmark.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Key => Bookmark?.ItemKey;
}
