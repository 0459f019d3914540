using System.Text.RegularExpressions;

namespace LorneLin.Core;

// Local answer to "does this catalog entry involve <actor>?": an inverted index
// over the actor's credits, keyed by exact provider ids and by normalized title.
// Matching cast metadata or agreeing ids confirm an entry; title matches are
// narrowed by release year and by ids that conflict with the entry's own.
public sealed class FilmographyIndex
{
    // Id keys are exact identities (TMDB digits, IMDb tt ids), paired with the
    // credit's kind.
    private readonly string actor;
    /// <summary>
    /// Keys pair the credit's kind with the value, so a movie and a series sharing a title or an id
    /// never share a bucket.
    /// </summary>
    private readonly Dictionary<(MediaKind Kind, string Value), List<ActingCredit>> byTitle = [];
    private readonly Dictionary<(MediaKind Kind, string Value), List<ActingCredit>> byIdentifier = [];

    public FilmographyIndex(string actor, IEnumerable<ActingCredit> credits)
    {
        // An actor name with no letters or digits gives an empty key, which turns off the cast
        // check in Match.
        this.actor = ToAlphanumericKey(actor);

        foreach (var credit in credits)
        {
            if (credit.TmdbId.Length > 0)
            {
                // The prefixes keep TMDB and IMDb ids apart within one dictionary.
                Add(byIdentifier, credit, "tmdb:" + credit.TmdbId);
            }

            if (credit.ImdbId.Length > 0)
            {
                Add(byIdentifier, credit, "imdb:" + credit.ImdbId);
            }

            // Distinct stops a credit whose titles normalize alike from landing twice in one
            // bucket.
            foreach (var title in credit.Titles.Select(NormalizeTitle).Where(t => t.Length > 0).Distinct())
            {
                Add(byTitle, credit, title);
            }
        }
    }

    public CreditMatch Match(CatalogItem item, TitleDetails? details)
    {
        if (actor.Length > 0)
        {
            // A cast match confirms before any id is weighed, so not even a conflicting id
            // overrides it.
            if (details?.Cast.Any(cast => ToAlphanumericKey(cast.Name) == actor) == true ||
                item.CastNames?.Any(name => ToAlphanumericKey(name) == actor) == true)
            {
                return CreditMatch.Confirmed;
            }
        }

        // The current TMDB catalog fields are stronger evidence than any stale
        // derived row: a conflicting row is excluded, and an agreeing row
        // confirms the same exact identity.
        var tmdbId = Coalesce(details?.TmdbId, item.TmdbId);
        var imdbId = Coalesce(details?.ImdbId, item.ImdbId);
        if (Matches(item.Kind, "tmdb:", tmdbId, tmdbId, imdbId) ||
            Matches(item.Kind, "imdb:", imdbId, tmdbId, imdbId))
        {
            return CreditMatch.Confirmed;
        }
        if (byTitle.Count == 0)
            return CreditMatch.None;

        // All three name sources, not whichever one exists: the raw feed title,
        // the lookup title and the original title.
        var keys = new[] { item.Title, item.LookupTitle, details?.OriginalTitle ?? "" }
            .Select(NormalizeTitle).Distinct();
        // Distinct counts a credit found under several keys only once, which the count in
        // IsUniquelyVerified relies on.
        var candidates = keys
            .SelectMany(key => byTitle.TryGetValue((item.Kind, key), out var credits) ? credits : new List<ActingCredit>())
            .Distinct().ToArray();
        // Precedence: the details year, then the item year, then a year parsed from the feed
        // title.
        var matchedYear = Coalesce(details?.Year, Coalesce(item.Year, ExtractYear(item.Title)));
        var dated = false;

        // Credits whose years include the matched year; only these can confirm.
        var verified = new List<ActingCredit>();
        foreach (var credit in candidates)
        {
            // A row whose ids conflict with the catalog identity belongs to a
            // different title with the same display name.
            if (Conflicts(credit, tmdbId, imdbId))
            {
                continue;
            }
            if (matchedYear.Length == 0 || credit.Years.Length == 0 || credit.Years.Contains(matchedYear))
            {
                dated = true;

                // A credit without years, or an item without a year, counts as dated but can never
                // verify, so it yields at most Candidate.
                if (matchedYear.Length > 0 && credit.Years.Contains(matchedYear))
                {
                    verified.Add(credit);
                }
            }
        }

        var uniquelyVerified = IsUniquelyVerified(verified);

        if (!uniquelyVerified && !dated)
        {
            return CreditMatch.None;
        }
        return uniquelyVerified ? CreditMatch.Confirmed : CreditMatch.Candidate;
    }

    // One verified credit confirms. Several confirm only when each carries an
    // id, they agree on at most one TMDB and one IMDb id, and, when both kinds
    // occur, some credit carries both to tie them together.
    private static bool IsUniquelyVerified(List<ActingCredit> verified)
    {
        if (verified.Count < 2)
        {
            return verified.Count == 1;
        }
        if (verified.Any(credit => credit.TmdbId.Length == 0 && credit.ImdbId.Length == 0))
        {
            return false;
        }

        // Take(2) is enough, since only whether more than one distinct id exists matters.
        var tmdbIds = verified.Select(credit => credit.TmdbId).Where(id => id.Length > 0).Distinct().Take(2).Count();
        var imdbIds = verified.Select(credit => credit.ImdbId).Where(id => id.Length > 0).Distinct().Take(2).Count();
        if (tmdbIds > 1 || imdbIds > 1)
        {
            return false;
        }
        // E.g. one credit with only TMDB "1" and one with only IMDb "tt0000001" fail; a third
        // credit carrying both ties them and passes.
        if (tmdbIds != 0 && imdbIds != 0)
        {
            return verified.Any(credit => credit.TmdbId.Length > 0 && credit.ImdbId.Length > 0);
        }
        return true;
    }

    private bool Matches(MediaKind kind, string prefix, string value, string tmdbId, string imdbId) =>
        value.Length > 0 && byIdentifier.TryGetValue((kind, prefix + value), out var credits) &&
        credits.Any(credit => !Conflicts(credit, tmdbId, imdbId));

    /// <summary>
    /// &amp;&amp; binds tighter than ||. An id missing on either side never conflicts.
    /// </summary>
    private static bool Conflicts(ActingCredit credit, string tmdbId, string imdbId) =>
        tmdbId.Length > 0 && credit.TmdbId.Length > 0 && tmdbId != credit.TmdbId ||
        imdbId.Length > 0 && credit.ImdbId.Length > 0 && imdbId != credit.ImdbId;

    private static void Add(
        Dictionary<(MediaKind Kind, string Value), List<ActingCredit>> index,
        ActingCredit credit,
        string key)
    {
        var identity = (credit.Kind, key);
        if (!index.TryGetValue(identity, out var credits))
        {
            index[identity] = credits = [];
        }
        credits.Add(credit);
    }

    private static string Coalesce(string? primary, string fallback) =>
        string.IsNullOrEmpty(primary) ? fallback : primary;

    internal static string ToAlphanumericKey(string value) =>
        string.Concat(CatalogRules.Fold(value).Where(char.IsLetterOrDigit));

    // Feed titles come dirtied with release noise: resolution (1080p, 2160p,
    // hdr10), codecs, edition tags (dual audio), bracketed tags and release
    // years. A title key must be built from the bare title.
    //
    // The strip list is deliberately about release NOISE (quality, codec,
    // audio, years), not a universal grammar of broadcast titles: stripping
    // "tv"/"movie"/"vod" naively would merge legitimate distinct titles.
    private static readonly Regex ReleaseNoise =
        new(@"\[[^\]]*\]|\((?:19|20)\d{2}\)|\b(?:2160p|1080p|720p|4k|uhd|fhd|hd|sd|hdr\d*|h26[45]|hevc|dublado|legendado|dual\s*audio)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Spaces = new(@"\s+");
    /// <summary>
    /// One to eleven digits without a leading zero; "0" and "007" fail.
    /// </summary>
    private static readonly Regex NumericId = new(@"^[1-9]\d{0,10}$");
    /// <summary>
    /// Matching is case-insensitive; EnsureImdbId lowercases, so "TT01234" and "tt01234" key alike.
    /// </summary>
    private static readonly Regex ImdbOnly = new(@"^tt\d{5,12}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Noise is stripped first so that a trailing year hidden behind it still goes: "Heat - 1995
    /// 1080p" becomes "Heat".
    /// </summary>
    internal static string CleanTitle(string value) =>
        Spaces.Replace(TrailingDashYear.Replace(ReleaseNoise.Replace(value, " "), " "), " ").Trim(' ', '-', '|');

    internal static string NormalizeTitle(string value) => ToAlphanumericKey(CleanTitle(value));

    // A release year is a parenthesized year, else a year trailing after a
    // dash or bar once the release noise is stripped.
    private static readonly Regex Parenthesized = new(@"\(((?:19|20)\d{2})\)");
    /// <summary>
    /// Whitespace must precede the separator, so in "Area-2019" the year stays part of the title.
    /// </summary>
    private static readonly Regex TrailingDashYear = new(@"\s[-–—|]\s*((?:19|20)\d{2})\s*$");
    private static readonly Regex AnyYear = new(@"\b(?:19|20)\d{2}\b");

    internal static string ExtractYear(string value)
    {
        // Read from the raw value because ReleaseNoise deletes parenthesized years.
        var intrinsic = Parenthesized.Match(value).Groups[1].Value;
        // With no match the group is empty, so a title without a year yields "".
        return intrinsic.Length > 0 ? intrinsic : TrailingDashYear.Match(ReleaseNoise.Replace(value, " ")).Groups[1].Value;
    }

    internal static string EnsureNumericId(string value) => NumericId.IsMatch(value) ? value : "";

    // Only well-formed IMDb ids pass; anything else becomes empty.
    internal static string EnsureImdbId(string value) => ImdbOnly.IsMatch(value) ? value.ToLowerInvariant() : "";

    internal static string FindYear(string value) => AnyYear.Match(value).Value;
}
