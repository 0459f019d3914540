using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorneLin.Core;

/// <summary>
/// Review and store markers are written only when set. Null strings and false flags are left out of
/// the JSON and read back as those same defaults, since the parameters default to them.
/// </summary>
public sealed record DownloadedTitle(
    string Id,
    string ProfileId,
    string Title,
    bool Adult,
    string FileName,
    long Bytes,
    DateTimeOffset CompletedAt,
    DownloadedEpisode? Series = null,
    bool Watched = false,
    string NextDownload = "",
    DateTimeOffset? LastEpisodeCheck = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ReviewedSource = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? StoreServerId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool StoreFamilyVerified = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool StoreFilteredVerified = false)
{
    /// <summary>The profile the title was downloaded under; not written separately.</summary>
    [JsonIgnore] public string UserId => ProfileId;

    /// <summary>
    /// The same download: the same id, or the same episode of the same series under the same profile.
    /// </summary>
    public bool Same(DownloadedTitle other) =>
        Id == other.Id || ProfileId == other.ProfileId && Series is { } series && other.Series is { } theirs
            && series.SeriesId == theirs.SeriesId && series.Episode.Id == theirs.Episode.Id;
}

public sealed record DownloadedEpisode(long SeriesId, string Name, string Category, Episode Episode);

public sealed record SavedSubscription(string ProfileId, string Label, string ProtectedLogin);
