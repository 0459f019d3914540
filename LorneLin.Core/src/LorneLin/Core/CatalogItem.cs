/*
 * Immutable records describe catalog entries, their episodes and their cast, and derive a
 * kind-qualified key, a display kind label and an episode label from their fields.
 */
using System;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;

namespace LorneLin.Core
{
    public sealed record CatalogItem(long Id, MediaKind Kind, string Title, string Category, Uri Cover, bool Adult, string Extension, string Plot = "", string TmdbId = "", string ImdbId = "", string Year = "", string LookupTitle = "", bool? Downloadable = null, string[]? CastNames = null, Uri? Trailer = null, DateTimeOffset? AddedAt = null, decimal? Rating = null, DateOnly? ReleaseDate = null, VideoResolution? Resolution = null)
    {
        /// <summary>
        /// Joins the enum name and the Id, so a Movie with Id 42 gives "Movie:42" and a series that
        /// shares the same Id keeps a distinct key.
        /// </summary>
        public string Key => $"{Kind}:{Id}";
        /// <summary>
        /// The title folded the way search queries are (CatalogRules.Fold), for ordinal substring
        /// matching.
        /// </summary>
        public string HaystackFolded => CatalogRules.Fold(Title);
        /// <summary>
        /// Any kind other than Series or Movie is shown as "Other".
        /// </summary>
        public string KindLabel => Kind switch
        {
            MediaKind.Series => "TV",
            MediaKind.Movie => "Movie",
            _ => "Other"
        };
    }

    public sealed record Episode(long Id, int Season, int Number, string Title, string Extension, bool? Downloadable, string Duration = "", string Plot = "", Uri? Thumbnail = null, VideoResolution? Resolution = null)
    {
        /// <summary>
        /// Season and number are padded to at least two digits, so season 1, episode 5 gives
        /// "S01E05 · Title", while 100 prints in full.
        /// </summary>
        public string Label => $"S{Season:00}E{Number:00} · {Title}";
    }

    public sealed record CastMember(string Name, Uri? Photo = null, string Character = "", Uri? PhotoCredit = null, string PhotoAttribution = "");
}
