using System.Globalization;
using System.Text;
using System.Text.Json;
using App.Matching;
using static App.Matching.JsonFetcher;

namespace LorneLin.Core;

/// <summary>
/// Reads the catalogue of an Xtream-Codes-style server through its player_api.php actions:
/// sections with their categories, title details with episodes, the short guide and the account.
/// </summary>
public sealed class XtreamCatalog(HttpClient http)
{
    const int ListBytes = 64 << 20, PartBytes = 16 << 20, DetailBytes = 4 << 20, SmallBytes = 1 << 20;

    /// <summary>
    /// Loads one section in a single request. When that request fails (too large, too slow or
    /// refused), the section is read category by category instead, reporting each step; the load
    /// is complete only if every category arrived. Items the store policy or the filter refuse
    /// are left out.
    /// </summary>
    public async Task<CatalogLoad> LoadSectionAsync(SourceSession session, MediaKind kind, CancellationToken token, IProgress<CatalogLoad>? progress = null, Func<CatalogItem, bool>? visible = null)
    {
        var (categoriesAction, itemsAction) = kind switch
        {
            MediaKind.Live => ("get_live_categories", "get_live_streams"),
            MediaKind.Movie => ("get_vod_categories", "get_vod_streams"),
            _ => ("get_series_categories", "get_series")
        };
        var categories = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var document = await GetAsync(session, categoriesAction, PartBytes, token).ConfigureAwait(false))
            foreach (var category in GetArrayItems(document.RootElement))
                if (Text(category, 20, "category_id") is { Length: > 0 } id) categories.TryAdd(id, Text(category, 240, "category_name"));

        var items = new List<CatalogItem>();
        var seen = new HashSet<long>();
        void Add(JsonElement root)
        {
            foreach (var entry in GetArrayItems(root))
                if (Item(session, kind, entry, categories) is { } item && seen.Add(item.Id) && session.StoreAllows(item) && (visible?.Invoke(item) ?? true)) items.Add(item);
        }
        try
        {
            using var all = await GetAsync(session, itemsAction, ListBytes, token).ConfigureAwait(false);
            Add(all.RootElement);
            return new CatalogLoad(items, true, "");
        }
        catch (PlayerException error) when (error is not AccessRevokedException && !token.IsCancellationRequested && categories.Count > 0) { }

        int done = 0, failed = 0;
        foreach (var id in categories.Keys)
        {
            try
            {
                using var part = await GetAsync(session, itemsAction, PartBytes, token, ("category_id", id)).ConfigureAwait(false);
                Add(part.RootElement);
            }
            catch (PlayerException error) when (error is not AccessRevokedException && !token.IsCancellationRequested) { failed++; }
            progress?.Report(new CatalogLoad(items.ToArray(), false, $"Loaded {++done} of {categories.Count} categories."));
        }
        return new CatalogLoad(items, failed == 0, failed == 0 ? "" : $"{failed} of {categories.Count} categories could not be loaded.");
    }

    /// <summary>
    /// Live channels have no details request and keep what their item holds. An adult rating marks
    /// the title adult and records it as blocked for the store policy.
    /// </summary>
    public async Task<TitleDetails> DetailsAsync(SourceSession session, CatalogItem item, CancellationToken token)
    {
        if (item.Kind == MediaKind.Live) return new TitleDetails(item.Plot, [], item.Trailer, [], item.Adult, item.Downloadable);
        bool series = item.Kind == MediaKind.Series;
        using var document = await GetAsync(session, series ? "get_series_info" : "get_vod_info", DetailBytes, token,
            (series ? "series_id" : "vod_id", item.Id.ToString(CultureInfo.InvariantCulture))).ConfigureAwait(false);
        var root = document.RootElement;
        var info = GetPropertyOrDefault(root, "info");
        bool adult = item.Adult || CatalogRules.IsAdultRating(Text(info, 12, "mpaa_rating")) || CatalogRules.IsAdultRating(Text(info, 12, "age"));
        if (adult) session.RecordTitleBlock(item.Kind, item.Id);
        string release = Text(info, 40, "releasedate", "releaseDate", "release_date");
        var backdrop = GetPropertyOrDefault(info, "backdrop_path");
        return new TitleDetails(
            Text(info, 5000, "plot", "description") is { Length: > 0 } plot ? plot : item.Plot,
            [.. Names(Text(info, 2000, "cast", "actors")).Select(name => new CastMember(name))],
            JsonFetcher.ParseArtworkUri(Text(info, 240, "youtube_trailer")) ?? item.Trailer,
            series ? Episodes(session, item, root) : [],
            adult,
            item.Downloadable,
            FilmographyIndex.EnsureNumericId(Text(info, 20, "tmdb_id", "tmdb")) is { Length: > 0 } tmdb ? tmdb : item.TmdbId,
            FilmographyIndex.EnsureImdbId(Text(info, 20, "imdb_id")) is { Length: > 0 } imdb ? imdb : item.ImdbId,
            FilmographyIndex.FindYear(release) is { Length: > 0 } year ? year : item.Year,
            Text(info, 240, "o_name"),
            Backdrop: JsonFetcher.ParseArtworkUri(backdrop.ValueKind == JsonValueKind.Array
                ? GetArrayItems(backdrop).Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).FirstOrDefault() ?? ""
                : Text(info, 2000, "backdrop_path"), session),
            Rating: Rating(info) ?? item.Rating,
            ReleaseDate: Date(release) ?? item.ReleaseDate,
            AddedAt: Unix(GetPositiveLong(GetPropertyOrDefault(root, "movie_data"), "added")) ?? item.AddedAt,
            Resolution: Resolution(info) ?? item.Resolution,
            Duration: Text(info, 16, "duration"),
            Genre: Text(info, 240, "genre"));
    }

    /// <summary>
    /// The server lists episodes by season, either as an object keyed by season number or as an
    /// array of arrays. Episodes without an id or refused by the store policy are dropped.
    /// </summary>
    static Episode[] Episodes(SourceSession session, CatalogItem item, JsonElement root)
    {
        var episodes = GetPropertyOrDefault(root, "episodes");
        var entries = episodes.ValueKind == JsonValueKind.Object
            ? episodes.EnumerateObject().SelectMany(season => GetArrayItems(season.Value).Select(entry => (Season: int.TryParse(season.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int number) ? number : 0, Entry: entry)))
            : GetArrayItems(episodes).SelectMany(entry => entry.ValueKind == JsonValueKind.Array ? GetArrayItems(entry) : [entry]).Select(entry => (Season: 0, Entry: entry));
        return [.. entries.Select(pair =>
            {
                var (season, entry) = pair;
                var info = GetPropertyOrDefault(entry, "info");
                return new Episode(GetPositiveLong(entry, "id"), (int)Math.Min(GetPositiveLong(entry, "season") is > 0 and var s ? s : season, 9999),
                    (int)Math.Min(GetPositiveLong(entry, "episode_num"), 99999), Text(entry, 240, "title"), Text(entry, 8, "container_extension"), null,
                    Text(info, 16, "duration"), Text(info, 5000, "plot"), JsonFetcher.ParseArtworkUri(Text(info, 2000, "movie_image"), session), Resolution(info));
            })
            .Where(episode => episode.Id > 0 && session.StoreAllows(item, episode))
            .DistinctBy(episode => episode.Id)
            .OrderBy(episode => episode.Season).ThenBy(episode => episode.Number)];
    }

    /// <summary>
    /// Guide titles arrive base64-encoded; start and stop are Unix seconds. Only live channels
    /// have a guide.
    /// </summary>
    public async Task<IReadOnlyList<Programme>> GuideAsync(SourceSession session, CatalogItem item, CancellationToken token, int limit = 8)
    {
        if (item.Kind != MediaKind.Live) return [];
        using var document = await GetAsync(session, "get_short_epg", SmallBytes, token,
            ("stream_id", item.Id.ToString(CultureInfo.InvariantCulture)), ("limit", limit.ToString(CultureInfo.InvariantCulture))).ConfigureAwait(false);
        return [.. GetArrayItems(document.RootElement, "epg_listings")
            .Select(entry =>
            {
                var starts = Unix(GetPositiveLong(entry, "start_timestamp"));
                string title = Decode(Text(entry, 4000, "title"));
                return new Programme(title[..Math.Min(title.Length, 240)].Trim(), starts?.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture) ?? "",
                    starts, Unix(GetPositiveLong(entry, "stop_timestamp")));
            })
            .Where(programme => programme.Title.Length > 0)
            .OrderBy(programme => programme.StartsAt)
            .Take(limit)];
    }

    /// <summary>A missing or zero expiry date means the subscription does not expire.</summary>
    public async Task<DateTimeOffset?> SubscriptionExpiryAsync(SourceSession session, CancellationToken token)
    {
        using var document = await GetAsync(session, "", SmallBytes, token).ConfigureAwait(false);
        return Unix(GetPositiveLong(GetPropertyOrDefault(document.RootElement, "user_info"), "exp_date"));
    }

    /// <summary>True when the account has a connection free beside the ones in use.</summary>
    public async Task<bool> SmartConnectionAvailableAsync(SourceSession session, CancellationToken token)
    {
        using var document = await GetAsync(session, "", SmallBytes, token).ConfigureAwait(false);
        var user = GetPropertyOrDefault(document.RootElement, "user_info");
        return SmartDownloads.HasConnection(Text(user, 12, "max_connections"), Text(user, 12, "active_cons"));
    }

    /// <summary>
    /// Servers answer refused credentials with a user_info whose auth is 0 instead of an HTTP
    /// error, so that answer is turned into one.
    /// </summary>
    async Task<JsonDocument> GetAsync(SourceSession session, string action, int maxBytes, CancellationToken token, params (string Name, string Value)[] values)
    {
        var document = (await JsonFetcher.GetJsonAsync(http, session.BuildRequestUri(action, values), maxBytes, token).ConfigureAwait(false))!;
        var root = document.RootElement;
        if ((action.Length == 0 || root.ValueKind == JsonValueKind.Object && root.TryGetProperty("user_info", out _)) && GetPositiveLong(GetPropertyOrDefault(root, "user_info"), "auth") == 0)
        {
            document.Dispose();
            throw new PlayerException("The server refused these credentials.");
        }
        return document;
    }

    static CatalogItem? Item(SourceSession session, MediaKind kind, JsonElement entry, Dictionary<string, string> categories)
    {
        long id = GetPositiveLong(entry, kind == MediaKind.Series ? "series_id" : "stream_id");
        string title = Text(entry, 240, "name"), category = categories.GetValueOrDefault(Text(entry, 20, "category_id"), "");
        if (id == 0 || title.Length == 0) return null;
        string release = Text(entry, 40, "releaseDate", "releasedate");
        return new CatalogItem(id, kind, title, category,
            JsonFetcher.ParseArtworkUri(Text(entry, 2000, kind == MediaKind.Series ? "cover" : "stream_icon"), session),
            GetFlag(entry, "is_adult") || CatalogRules.IsAdult(title, category),
            kind == MediaKind.Movie ? Text(entry, 8, "container_extension") : "",
            Plot: Text(entry, 5000, "plot"),
            TmdbId: FilmographyIndex.EnsureNumericId(Text(entry, 20, "tmdb", "tmdb_id")),
            Year: FilmographyIndex.FindYear(Text(entry, 40, "year") + " " + release),
            CastNames: Names(Text(entry, 2000, "cast")),
            Trailer: JsonFetcher.ParseArtworkUri(Text(entry, 240, "youtube_trailer")),
            AddedAt: Unix(GetPositiveLong(entry, kind == MediaKind.Series ? "last_modified" : "added")),
            Rating: Rating(entry),
            ReleaseDate: Date(release));
    }

    /// <summary>
    /// The first of the named fields holding text or a number; absent fields give "" rather than
    /// a placeholder, so fallbacks can be chained.
    /// </summary>
    static string Text(JsonElement element, int maxLength, params string[] names)
    {
        foreach (string name in names)
            if (GetPropertyOrDefault(element, name).ValueKind is JsonValueKind.String or JsonValueKind.Number && GetTrimmedString(element, name, maxLength) is { Length: > 0 } text) return text;
        return "";
    }

    static string[] Names(string list) => [.. list.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Where(PublicMetadata.IsValidTitle).Distinct().Take(20)];

    static DateTimeOffset? Unix(long seconds) => seconds is > 0 and < 253402300800 ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;

    /// <summary>Ratings are on a 0–10 scale; anything else is ignored.</summary>
    static decimal? Rating(JsonElement element) =>
        decimal.TryParse(Text(element, 16, "rating"), NumberStyles.Number, CultureInfo.InvariantCulture, out var rating) && rating is > 0 and <= 10 ? rating : null;

    static DateOnly? Date(string value) =>
        value.Length >= 10 && DateOnly.TryParseExact(value[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    static VideoResolution? Resolution(JsonElement info)
    {
        var video = GetPropertyOrDefault(info, "video");
        return VideoResolution.FromDimensions(GetPositiveLong(video, "width"), GetPositiveLong(video, "height"));
    }

    /// <summary>Text that is not valid base64 UTF-8 is kept as it came.</summary>
    static string Decode(string value)
    {
        var bytes = new byte[value.Length];
        try { return Convert.TryFromBase64String(value, bytes, out int length) ? new UTF8Encoding(false, true).GetString(bytes, 0, length) : value; }
        catch (DecoderFallbackException) { return value; }
    }
}
