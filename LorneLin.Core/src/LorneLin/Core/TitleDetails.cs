namespace LorneLin.Core;

/// <summary>
/// Television/movie-specific details of a title: plot, cast, trailer, episodes and
/// metadata such as ids, year, rating, release date and resolution.
/// </summary>
public sealed record TitleDetails(
    string Plot,
    CastMember[] Cast,
    System.Uri? Trailer,
    Episode[] Episodes,
    bool Adult,
    bool? Downloadable,
    string TmdbId = "",
    string ImdbId = "",
    string Year = "",
    string OriginalTitle = "",
    System.Uri? MetadataLink = null,
    string MetadataSource = "",
    System.DateTimeOffset MetadataCheckedAt = default,
    System.Uri? Backdrop = null,
    decimal? Rating = null,
    System.DateOnly? ReleaseDate = null,
    System.DateTimeOffset? AddedAt = null,
    VideoResolution? Resolution = null,
    string Duration = "",
    string Genre = "");
