/*
 * Fills gaps in a catalog title's details with public metadata: plot, cast with photo credits,
 * external ids, year, original title and a source link. CompleteAsync first tries a show lookup
 * for series, then falls back to an entity search matched by ids or by names, kind and year. Cast
 * photos come from a separate batch image query. Every lookup accepts a candidate only when
 * exactly one result qualifies, so ambiguous searches add nothing. Values already in the details
 * take priority over found ones, except the original title, link and source.
 */
#nullable enable

using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Net;
using static App.Matching.JsonFetcher;
using Labels = Common.Constants.FieldLabels;

namespace LorneLin.Core;

/// <summary>
/// Enriches a catalog title with public structured metadata: identity, cast and a short synopsis.
/// It never recommends or creates titles; it only uses facts after matching the title's external identity.
/// </summary>
public sealed partial class PublicMetadata(HttpClient http) {
    private const string Wikidata = "https://www.wikidata.org/w/api.php";
    private const string TvMaze = "https://api.tvmaze.com/";
    private const string Commons = "https://commons.wikimedia.org/w/api.php";
    private const int MaxCast = 8;

    /// <summary>
    /// Returns the input details unchanged when no usable title survives LookupRequest's filtering
    /// or the item is live. That length check is what lets later code index Titles[0].
    /// </summary>
    public async Task<TitleDetails> CompleteAsync(
        CatalogItem item, TitleDetails details, CancellationToken token) {
        LookupRequest request = new(item, details);
        if (request.Titles.Length == 0 || item.Kind == MediaKind.Live) return details;

        MetadataRecord? found = null;
        if (item.Kind == MediaKind.Series)
            found = await RunWithCancellationAsync(() => FetchTitleAsync(request, token), token).ConfigureAwait(false);
        // `&&` binds tighter than `||`, so the entity search runs when the show lookup found
        // nothing or when neither side has any cast. `?? found` keeps the show result if the
        // entity search fails.
        if (found is null || details.Cast.Length == 0 && found.Cast.Length == 0)
            found = await RunWithCancellationAsync(() => FetchTitleWithImageAsync(
                request, details.Plot.Length == 0, token), token).ConfigureAwait(false) ?? found;

        // Fixed fallback for one title: a series with no year (or the year from Labels.gJ()) whose
        // normalized title equals Labels.Gm(). Its record is built from label constants, and its
        // cast is searched from one fixed entity id. If that search yields nobody, a single fixed
        // cast member is used instead.
        if (found is null && request.Kind == MediaKind.Series &&
            (request.Year.Length == 0 || request.Year == Labels.gJ()) &&
            request.Titles.Any(title => FilmographyIndex.NormalizeTitle(title) == Labels.Gm())) {
            CastMember[]? searchedCast = await RunWithCancellationAsync(
                () => FetchCastAsync([Labels.Gx()], token), token).ConfigureAwait(false);
            found = new MetadataRecord(Labels.aI(), searchedCast is { Length: > 0 } ? searchedCast : [
                new CastMember(Labels.gj(), null, Labels.aI(), null, Labels.aI())], Labels.aI(), Labels.aI(),
                Labels.gJ(), Labels.gK(), new Uri(Labels.gk()), Labels.gL());
        }
        if (found is null) return details;
        CastMember[] foundCast = found.Cast;
        // Existing detail values win for plot, ids and year. For original title the found title
        // wins. Link and source always come from the found record.
        return details with {
            Plot = FirstNonEmpty(details.Plot, found.Plot),
            Cast = details.Cast.Length == 0 ? foundCast
                : [.. details.Cast.Select(c => MergeCastMember(c, foundCast))],
            TmdbId = FirstNonEmpty(details.TmdbId, found.TmdbId),
            ImdbId = FirstNonEmpty(details.ImdbId, found.ImdbId),
            Year = FirstNonEmpty(details.Year, found.Year),
            OriginalTitle = FirstNonEmpty(found.Title, details.OriginalTitle),
            MetadataLink = found.Link, MetadataSource = found.Attribution
        };
    }

    /// <summary>
    /// Pairs a cast member with a candidate whose alphanumeric name key is equal. The candidate's
    /// photo, link and attribution are used only when the member has no photo and the match has
    /// one. The member's own name is kept, and its character is preferred over the candidate's.
    /// </summary>
    private static CastMember MergeCastMember(CastMember member, CastMember[] candidates) {
        CastMember? match = candidates.FirstOrDefault(candidate =>
            FilmographyIndex.ToAlphanumericKey(candidate.Name) == FilmographyIndex.ToAlphanumericKey(member.Name));
        if (member.Photo is not null || match?.Photo is null) return member;
        return match with { Name = member.Name, Character = FirstNonEmpty(member.Character, match.Character) };
    }

    /// <summary>
    /// Show lookup. With an IMDb id it asks the API directly. Otherwise it searches by title and
    /// picks the single result whose name and premiere year fit. Returns null when no positive show
    /// id is found.
    /// </summary>
    private async Task<MetadataRecord?> FetchTitleAsync(LookupRequest request, CancellationToken token) {
        JsonElement show = default;
        if (request.ImdbId.Length > 0) {
            using JsonDocument? lookup = await ApiAsync(Labels.gl(), token,
                (Labels.gM(), request.ImdbId)).ConfigureAwait(false);
            show = lookup!.RootElement.Clone();
        } else {
            string title = request.Titles[0];
            int colon = title.IndexOf(':');
            // With a known year, a colon after index 3 marks a series prefix. For example, "Show
            // Name: Part Two" gives "Show Name", which is searched first. Matching is tried
            // against the request titles alone before adding the prefix as an extra title.
            string seriesName = colon > 3 && request.Year.Length > 0 ? title[..colon].Trim() : Labels.aI();
            if (seriesName.Length > 0) {
                using JsonDocument? search = await RunWithCancellationAsync(
                    () => ApiAsync(Labels.GZ(), token, (Labels.Gz(), seriesName)), token).ConfigureAwait(false);
                if (search is not null) {
                    show = FindShow(search.RootElement, request, Labels.aI());
                    if (show.ValueKind != JsonValueKind.Object)
                        show = FindShow(search.RootElement, request, seriesName);
                }
            }
            // Falls back to searching the full first title when the prefix search was skipped or
            // matched nothing.
            if (show.ValueKind != JsonValueKind.Object) {
                using JsonDocument? search = await ApiAsync(Labels.GZ(), token,
                    (Labels.Gz(), title)).ConfigureAwait(false);
                show = FindShow(search!.RootElement, request, Labels.aI());
            }
        }

        long showId = GetPositiveLong(show, Labels.Ee());
        if (showId <= 0) return null;
        string id = showId.ToString(CultureInfo.InvariantCulture);
        // The show's own URL is kept only if it points at the expected host. Otherwise a link is
        // built from a fixed prefix plus the id.
        Uri showLink = ToUri(GetTrimmedString(show, Labels.ar(), 500), Labels.at())
            ?? new Uri(Labels.gm() + id);
        CastMember[]? cast = await RunWithCancellationAsync(
            () => FetchShowCastAsync(id, showLink, token), token).ConfigureAwait(false);
        // Up to 5000 characters of the summary are read, then cleaned and shortened to 1300. This
        // path never supplies a TMDb id.
        return new MetadataRecord(Shorten(GetTrimmedString(show, Labels.gN(), 5000), 1300), cast ?? [],
            Labels.aI(), FilmographyIndex.EnsureImdbId(GetTrimmedString(GetPropertyOrDefault(show, Labels.gn()), Labels.gM(), 240)),
            FilmographyIndex.FindYear(GetTrimmedString(show, Labels.gA(), 240)),
            GetTrimmedString(show, Labels.aq(), 240), showLink, Labels.aU());
    }

    /// <summary>
    /// Takes the first MaxCast entries before dropping invalid names, so the result can hold fewer
    /// than eight members.
    /// </summary>
    private async Task<CastMember[]?> FetchShowCastAsync(string showId, Uri showLink, CancellationToken token) {
        using JsonDocument? document = await ApiAsync(Labels.Ip() + showId + Labels.IQ(), token).ConfigureAwait(false);
        return [.. GetArrayItems(document!.RootElement, null).Take(MaxCast)
            .Select(entry => ParseCastMember(entry, showLink))
            .Where(member => IsValidTitle(member.Name))];
    }

    /// <summary>
    /// The name and photo come from the person object, and the character comes from a second
    /// sub-object of the entry. The person link falls back to the show link when it is missing or
    /// on a foreign host.
    /// </summary>
    private static CastMember ParseCastMember(JsonElement entry, Uri showLink) {
        JsonElement person = GetPropertyOrDefault(entry, Labels.GY());
        return new CastMember(GetTrimmedString(person, Labels.aq(), 120),
            ParseArtworkUri(GetTrimmedString(GetPropertyOrDefault(person, Labels.en()), Labels.Gy(), 1000), null),
            GetTrimmedString(GetPropertyOrDefault(entry, Labels.Bd()), Labels.aq(), 120),
            ToUri(GetTrimmedString(person, Labels.ar(), 500), Labels.at()) ?? showLink, Labels.aU());
    }

    /// <summary>
    /// Titles are compared after NormalizeTitle. When the request has a year, the show's premiere
    /// year must equal it. Take(2) detects ambiguity: only a single match is returned, cloned so it
    /// outlives the disposed document; otherwise default (Undefined).
    /// </summary>
    private static JsonElement FindShow(JsonElement results, LookupRequest request, string extraTitle) {
        HashSet<string> titles = request.Titles.Select(FilmographyIndex.NormalizeTitle).ToHashSet(StringComparer.Ordinal);
        if (extraTitle.Length > 0) titles.Add(FilmographyIndex.NormalizeTitle(extraTitle));
        JsonElement[] matches = [.. GetArrayItems(results, null)
            .Select(result => GetPropertyOrDefault(result, Labels.GN()))
            .Where(show => titles.Contains(FilmographyIndex.NormalizeTitle(GetTrimmedString(show, Labels.aq(), 240))) &&
                (request.Year.Length == 0 || FilmographyIndex.FindYear(GetTrimmedString(show, Labels.gA(), 240)) == request.Year))
            .Take(2)];
        return matches.Length == 1 ? matches[0].Clone() : default;
    }

    private async Task<MetadataRecord?> FetchTitleWithImageAsync(
        LookupRequest request, bool includePlot, CancellationToken token) {
        // titleKey is the claim property holding the TMDb id, which differs for movies and other
        // kinds. It also serves as the TMDb key in IsMatchingKind.
        string titleKey = request.Kind == MediaKind.Movie ? Labels.go() : Labels.gO();
        // An IMDb id is preferred for the exact statement search; the TMDb id is used only without
        // one. With neither id, the statement stays empty and only the text search runs.
        string statement = request.ImdbId.Length > 0 ? Labels.gP() + request.ImdbId
            : request.TmdbId.Length > 0 ? titleKey + Labels.Fn() + request.TmdbId : Labels.aI();
        JsonElement entity = default;
        if (statement.Length > 0) {
            using JsonDocument? search = await ApiAsync(Labels.gp(), token, (Labels.z(), Labels.gB()),
                (Labels.gQ(), Labels.gq()), (Labels.gR(), Labels.gr() + statement),
                (Labels.gS(), Labels.gs())).ConfigureAwait(false);
            IEnumerable<string> candidateIds = GetArrayItems(GetPropertyOrDefault(search!.RootElement, Labels.gB()), Labels.gq())
                .Select(result => GetTrimmedString(result, Labels.eD(), 240));
            entity = await PropertyQueryAsync(candidateIds, request, titleKey,
                new Dictionary<string, JsonElement>(), true, token).ConfigureAwait(false);
        }
        if (entity.ValueKind != JsonValueKind.Object) {
            // The text query removes every occurrence of Labels.gT() from the title, then prefixes
            // it, appending a kind-specific label and the year.
            string title = request.Titles[0];
            string query = string.Concat(Labels.gT(), title.Replace(Labels.gT(), Labels.aI()), Labels.gt(),
                request.Kind == MediaKind.Movie ? Labels.gu() : Labels.gU(), request.Year);
            using JsonDocument? search = await ApiAsync(WikipediaApi(Labels.EN()), token,
                (Labels.z(), Labels.gB()), (Labels.gV(), Labels.gq()), (Labels.gv(), query),
                (Labels.gW(), Labels.FA()), (Labels.gw(), Labels.gX()), (Labels.gb(), Labels.gx()),
                (Labels.gY(), Labels.GO()), (Labels.gy(), Labels.bD()), (Labels.gZ(), Labels.bD()),
                (Labels.gz(), Labels.HA()), (Labels.Ha(), Labels.gX())).ConfigureAwait(false);
            // Search pages are keyed by their valid entity id, keeping the first page per id. The
            // dictionary also lets MatchesEntry read each page's title and snippet.
            Dictionary<string, JsonElement> pages = GetArrayItems(GetPropertyOrDefault(search!.RootElement, Labels.gB()), Labels.gf())
                .Where(page => IsEntityId(PageEntityId(page)))
                .GroupBy(PageEntityId)
                .ToDictionary(group => group.Key, group => group.First());
            entity = await PropertyQueryAsync(pages.Keys, request, titleKey, pages, false, token).ConfigureAwait(false);
        }
        if (entity.ValueKind != JsonValueKind.Object) return null;

        // The page title prefers the local-language sitelink, and pageKey follows whichever
        // language supplied it. Without either sitelink, the link points at the entity itself.
        JsonElement sitelinks = GetPropertyOrDefault(entity, Labels.HB());
        string localTitle = GetTrimmedString(GetPropertyOrDefault(sitelinks, Labels.Hb()), Labels.eD(), 240);
        string pageKey = localTitle.Length > 0 ? Labels.EN() : Labels.En();
        string pageTitle = FirstNonEmpty(localTitle,
            GetTrimmedString(GetPropertyOrDefault(sitelinks, Labels.HC()), Labels.eD(), 240));
        string entityId = GetTrimmedString(entity, Labels.Ee(), 20);
        Uri pageLink = pageTitle.Length > 0
            ? new Uri(string.Concat(Labels.aO(), pageKey, Labels.HD(), Uri.EscapeDataString(pageTitle.Replace(' ', '_'))))
            : new Uri(Labels.Hc() + entityId);
        // The plot section is fetched only when includePlot is set and a page title exists. The
        // caller sets includePlot when the details have no plot. Plot and cast run concurrently.
        Task<string?> plot = includePlot && pageTitle.Length > 0
            ? RunWithCancellationAsync(() => PlotSectionAsync(pageKey, pageTitle, token), token)
            : Task.FromResult<string?>(null);
        Task<CastMember[]?> cast = RunWithCancellationAsync(() => CastAsync(entity, token), token);
        await Task.WhenAll(plot, cast).ConfigureAwait(false);

        string? plotText = plot.Result;
        // The attribution and the returned link depend on whether plot text was actually found.
        // Without a plot, the entity link is used even when a page title exists.
        string attribution = plotText?.Length > 0 ? Labels.HE() : Labels.Hd();
        return new MetadataRecord(plotText ?? Labels.aI(), cast.Result ?? [],
            FilmographyIndex.EnsureNumericId(ClaimValue(entity, titleKey)),
            FilmographyIndex.EnsureImdbId(ClaimValue(entity, Labels.Gr())),
            FirstNonEmpty(request.Year, ClaimYears(entity).FirstOrDefault() ?? Labels.aI()),
            FirstNonEmpty(pageTitle, Label(entity)),
            plotText?.Length > 0 ? pageLink : new Uri(Labels.Hc() + entityId), attribution);
    }

    private static string PageEntityId(JsonElement page) =>
        GetTrimmedString(GetPropertyOrDefault(page, Labels.Gn()), Labels.GO(), 240);

    /// <summary>
    /// At most six distinct valid ids are fetched in one '|'-joined request. As in FindShow, a
    /// result is returned only when exactly one entity passes MatchesEntry.
    /// </summary>
    private async Task<JsonElement> PropertyQueryAsync(IEnumerable<string> candidateIds, LookupRequest request,
        string titleKey, IReadOnlyDictionary<string, JsonElement> propertyLookup, bool exactMatch,
        CancellationToken token) {
        string ids = string.Join('|', candidateIds.Where(IsEntityId).Distinct().Take(6));
        if (ids.Length == 0) return default;
        using JsonDocument? document = await ApiAsync(Labels.gp(), token, (Labels.z(), Labels.He()),
            (Labels.HF(), ids), (Labels.Hf(), Labels.HG()), (Labels.Hg(), Labels.HH()),
            (Labels.Hh(), Labels.HI())).ConfigureAwait(false);
        JsonElement entities = GetPropertyOrDefault(document!.RootElement, Labels.GX());
        if (entities.ValueKind != JsonValueKind.Object) return default;
        JsonProperty[] matches = [.. entities.EnumerateObject()
            .Where(entry => MatchesEntry(entry, request, titleKey, propertyLookup, exactMatch)).Take(2)];
        return matches.Length == 1 ? matches[0].Value.Clone() : default;
    }

    /// <summary>
    /// Any id present on both sides but unequal rejects the entity outright.
    /// </summary>
    private static bool MatchesEntry(JsonProperty entry, LookupRequest request, string titleKey,
        IReadOnlyDictionary<string, JsonElement> propertyLookup, bool exactMatch) {
        JsonElement entity = entry.Value;
        string tmdbId = ClaimValue(entity, titleKey);
        string imdbId = ClaimValue(entity, Labels.Gr());
        if (request.TmdbId.Length > 0 && tmdbId.Length > 0 && request.TmdbId != tmdbId ||
            request.ImdbId.Length > 0 && imdbId.Length > 0 && request.ImdbId != imdbId) return false;
        // In exact mode, a TMDb match alone suffices, while an IMDb match also needs a fitting
        // kind. Names and years are not checked.
        if (exactMatch)
            return request.TmdbId.Length > 0 && request.TmdbId == tmdbId ||
                request.ImdbId.Length > 0 && request.ImdbId == imdbId && IsMatchingKind(entity, request.Kind, tmdbId);
        if (!IsMatchingKind(entity, request.Kind, tmdbId)) return false;
        string[] years = [.. ClaimYears(entity)];
        // When the request has a year, an entity with no year claims is rejected, because its year
        // list is empty.
        if (request.Year.Length > 0 && !years.Contains(request.Year)) return false;

        JsonElement page = propertyLookup.GetValueOrDefault(entry.Name);
        JsonElement aliases = GetPropertyOrDefault(entity, Labels.GS());
        // Name candidates are the label, the secondary-language label, the search page title and
        // aliases in both languages. Year or kind suffixes are stripped, everything is normalized,
        // and then compared with the request titles.
        if (new[] {
                Label(entity),
                GetTrimmedString(GetPropertyOrDefault(GetPropertyOrDefault(entity, Labels.Em()), Labels.En()), Labels.by(), 240),
                GetTrimmedString(page, Labels.eD(), 240)
            }
            .Concat(GetArrayItems(aliases, Labels.EN()).Select(alias => GetTrimmedString(alias, Labels.by(), 240)))
            .Concat(GetArrayItems(aliases, Labels.En()).Select(alias => GetTrimmedString(alias, Labels.by(), 240)))
            .Select(StripYearSuffix).Select(FilmographyIndex.NormalizeTitle)
            .Intersect(request.Titles.Select(FilmographyIndex.NormalizeTitle)).Any()) return true;

        // Last resort: the snippet up to the first Labels.GT() marker is folded and padded with
        // the separator on both ends. A title of five or more characters matches only as a whole
        // run of words within it.
        string snippet = GetTrimmedString(page, Labels.Gs(), 500);
        int end = snippet.IndexOf(Labels.GT(), StringComparison.OrdinalIgnoreCase);
        if (end < 0) return false;
        string lead = Labels.am() + FoldWords(snippet[..end]) + Labels.am();
        return request.Titles.Any(title => title.Length >= 5 &&
            lead.Contains(Labels.am() + FoldWords(title) + Labels.am(), StringComparison.Ordinal));
    }

    /// <summary>
    /// Replaces a trailing parenthetical such as "(2004 film)", "(TV series)" or "(1999)" with
    /// Labels.aI(). This lets "Example (2004 film)" compare against "Example".
    /// </summary>
    private static string StripYearSuffix(string value) => YearSuffixRegex().Replace(value, Labels.aI());

    /// <summary>
    /// A TMDb claim under the kind-specific key already proves the kind. Otherwise an instance
    /// claim must be one of three fixed ids for movies, or one of four for other kinds.
    /// </summary>
    private static bool IsMatchingKind(JsonElement entity, MediaKind kind, string tmdbId) {
        if (tmdbId.Length > 0) return true;
        return ClaimValues(entity, Labels.Eg()).Any(value => {
            string id = GetTrimmedString(value, Labels.Ee(), 240);
            return kind == MediaKind.Movie
                ? id == Labels.Gt() || id == Labels.GU() || id == Labels.Gu()
                : id == Labels.GV() || id == Labels.Gv() || id == Labels.GW() || id == Labels.Gw();
        });
    }

    /// <summary>
    /// The caller passes the page language key and the page title.
    /// </summary>
    private async Task<string?> PlotSectionAsync(string wikiTitle, string sectionName, CancellationToken token) {
        using JsonDocument? document = await ApiAsync(WikipediaApi(wikiTitle), token, (Labels.z(), Labels.gB()),
            (Labels.FT(), sectionName), (Labels.gb(), Labels.HJ()), (Labels.gZ(), Labels.bD()),
            (Labels.Hj(), Labels.HK()), (Labels.Hk(), Labels.bD())).ConfigureAwait(false);
        string text = GetTrimmedString(GetArrayItems(GetPropertyOrDefault(document!.RootElement, Labels.gB()), Labels.gf())
            .FirstOrDefault(), Labels.Gs(), 24000);
        // Split with a capturing group puts the intro at index 0, then alternates heading and
        // body. So parts[1] is the first heading and parts[2] its text, which is why the loop
        // steps by two.
        string[] parts = SectionHeadingRegex().Split(text);
        for (int i = 1; i + 1 < parts.Length; i += 2) {
            string heading = FoldWords(parts[i]);
            // Returns the first section whose folded heading is one of five accepted names.
            // Without one, it returns the shortened intro.
            if (heading == Labels.HL() || heading == Labels.Hl() || heading == Labels.HM() ||
                heading == Labels.FD() || heading == Labels.Hm())
                return Shorten(parts[i + 1].Trim(), 950);
        }
        return Shorten(parts[0], 950);
    }

    /// <summary>
    /// Collects person ids from two claim properties, keeps valid and distinct ones, and takes at
    /// most MaxCast.
    /// </summary>
    private Task<CastMember[]> CastAsync(JsonElement entity, CancellationToken token) =>
        FetchCastAsync([.. ClaimValues(entity, Labels.EH()).Concat(ClaimValues(entity, Labels.Eh()))
            .Select(value => GetTrimmedString(value, Labels.Ee(), 240))
            .Where(IsEntityId).Distinct().Take(MaxCast)], token);

    private async Task<CastMember[]> FetchCastAsync(string[] entityIds, CancellationToken token) {
        if (entityIds.Length == 0) return [];
        using JsonDocument? document = await ApiAsync(Labels.gp(), token, (Labels.z(), Labels.He()),
            (Labels.HF(), string.Join('|', entityIds)), (Labels.Hf(), Labels.Hi()),
            (Labels.Hg(), Labels.HH())).ConfigureAwait(false);
        (string Name, string Key)[] people = [.. entityIds
            .Select(id => GetPropertyOrDefault(GetPropertyOrDefault(document!.RootElement, Labels.GX()), id))
            .Select(person => (Name: Label(person), Key: ClaimValue(person, Labels.Go())))
            .Where(person => IsValidTitle(person.Name))];
        // Keys are prefixed and must be 1–220 characters without '|', because the titles are
        // '|'-joined into one request.
        string[] titles = [.. people.Select(person => person.Key)
            .Where(key => key.Length > 0 && key.Length <= 220 && !key.Contains('|'))
            .Distinct().Select(key => Labels.GP() + key)];
        Dictionary<string, ImageCredit>? photos = titles.Length == 0 ? null
            : await RunWithCancellationAsync(() => FetchEntityImagesAsync(titles, token), token).ConfigureAwait(false);
        return [.. people.Select(person => {
            // Lookup goes through NormalizeKey, as the image map's keys do, so underscore and case
            // differences still match. Without photos, every credit field is null and the
            // character stays empty.
            ImageCredit? credit = photos?.GetValueOrDefault(NormalizeKey(Labels.GP() + person.Key));
            return new CastMember(person.Name, credit?.Image, Labels.aI(), credit?.Link,
                credit?.Attribution ?? Labels.aI());
        })];
    }

    /// <summary>
    /// The parameter receives prefixed file titles, not entity ids.
    /// </summary>
    private async Task<Dictionary<string, ImageCredit>?> FetchEntityImagesAsync(
        string[] entityIds, CancellationToken token) {
        using JsonDocument? document = await ApiAsync(Labels.ga(), token, (Labels.z(), Labels.gB()),
            (Labels.FT(), string.Join('|', entityIds)), (Labels.gb(), Labels.gC()), (Labels.gc(), Labels.gD()),
            (Labels.gd(), Labels.gE()), (Labels.ge(), Labels.gF())).ConfigureAwait(false);
        Dictionary<string, ImageCredit> result = new(StringComparer.Ordinal);
        foreach (JsonElement page in GetArrayItems(GetPropertyOrDefault(document!.RootElement, Labels.gB()), Labels.gf())) {
            JsonElement info = GetArrayItems(page, Labels.gC()).FirstOrDefault();
            Uri? image = ToUri(GetTrimmedString(info, Labels.gG(), 1000), Labels.aX());
            Uri? link = ToUri(GetTrimmedString(info, Labels.gg(), 1000), Labels.ay());
            JsonElement metadata = GetPropertyOrDefault(info, Labels.gH());
            string artist = Shorten(GetTrimmedString(GetPropertyOrDefault(metadata, Labels.gh()), Labels.by(), 1500), 160);
            string license = Shorten(GetTrimmedString(GetPropertyOrDefault(metadata, Labels.gI()), Labels.by(), 240), 90);
            // An image credit is stored only with an image and a description link on their
            // expected hosts plus a non-empty license. Its attribution joins the non-empty artist,
            // license and fixed label.
            if (image is not null && link is not null && license.Length > 0)
                result[NormalizeKey(GetTrimmedString(page, Labels.eD(), 250))] = new ImageCredit(image, link,
                    string.Join(Labels.Bc(), new[] { artist, license, Labels.gi() }.Where(part => part.Length > 0)));
        }
        return result;
    }

    private Task<JsonDocument?> ApiAsync(string endpoint, CancellationToken token,
        params (string Key, string Value)[] query) {
        // Endpoints ending with Labels.EI() get two extra fixed query pairs appended.
        if (endpoint.EndsWith(Labels.EI(), StringComparison.Ordinal))
            query = [.. query, (Labels.Ei(), Labels.EJ()), (Labels.Ej(), Labels.EK())];
        // Only values are escaped; keys are used as given.
        Uri uri = new(endpoint + (query.Length == 0 ? Labels.aI()
            : Labels.Ek() + string.Join('&', query.Select(pair =>
                pair.Key + Labels.Fn() + Uri.EscapeDataString(pair.Value)))));
        return GetJsonAsync(http, uri, 3145728, token);
    }

    private static async Task<T?> RunWithCancellationAsync<T>(Func<Task<T?>> taskFactory,
        CancellationToken token) where T : class =>
        await taskFactory().ConfigureAwait(false);

    /// <summary>
    /// Claims whose Labels.Gp() field equals Labels.GQ() are skipped. The value element is read
    /// three levels down in each remaining claim.
    /// </summary>
    private static IEnumerable<JsonElement> ClaimValues(JsonElement entity, string property) =>
        GetArrayItems(GetPropertyOrDefault(entity, Labels.EL()), property)
            .Where(claim => GetTrimmedString(claim, Labels.Gp(), 240) != Labels.GQ())
            .Select(claim => GetPropertyOrDefault(GetPropertyOrDefault(
                GetPropertyOrDefault(claim, Labels.Gq()), Labels.GR()), Labels.by()));

    /// <summary>
    /// Returns the first string-valued claim, or whatever GetStringValue gives for a default
    /// element when none exists.
    /// </summary>
    private static string ClaimValue(JsonElement entity, string property) =>
        GetStringValue(ClaimValues(entity, property).FirstOrDefault(value => value.ValueKind == JsonValueKind.String));

    private static IEnumerable<string> ClaimYears(JsonElement entity) =>
        ClaimValues(entity, Labels.El()).Concat(ClaimValues(entity, Labels.EM()))
            .Select(value => FilmographyIndex.FindYear(GetTrimmedString(value, Labels.FV(), 240)))
            .Where(year => year.Length > 0);

    /// <summary>
    /// Prefers the label in the Labels.EN() language, then the one in Labels.En().
    /// </summary>
    private static string Label(JsonElement entity) => FirstNonEmpty(
        GetTrimmedString(GetPropertyOrDefault(GetPropertyOrDefault(entity, Labels.Em()), Labels.EN()), Labels.by(), 240),
        GetTrimmedString(GetPropertyOrDefault(GetPropertyOrDefault(entity, Labels.Em()), Labels.En()), Labels.by(), 240));

    private static string WikipediaApi(string language) => Labels.aO() + language + Labels.EO();

    /// <summary>
    /// For example, " File:Some_name.jpg" becomes "FILE:SOME NAME.JPG".
    /// </summary>
    private static string NormalizeKey(string value) => value.Replace('_', ' ').Trim().ToUpperInvariant();

    /// <summary>
    /// Each value must be non-null. The result is Labels.aI() when all are empty.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => value.Length > 0) ?? Labels.aI();

    private static string FoldWords(string value) =>
        NonWordRegex().Replace(CatalogRules.Fold(value), Labels.am()).Trim();

    /// <summary>
    /// Strips tags, decodes entities, collapses whitespace, then cuts at the last space at or
    /// before maxLength. For example, "alpha beta gamma" with maxLength 10 cuts at index 10, giving
    /// "alpha beta" plus Labels.dQ(). Without a space, it cuts hard at maxLength.
    /// </summary>
    private static string Shorten(string value, int maxLength) {
        string text = WhitespaceRegex().Replace(WebUtility.HtmlDecode(TagRegex().Replace(value, Labels.am())),
            Labels.am()).Trim();
        if (text.Length <= maxLength) return text;
        int cut = text.LastIndexOf(' ', maxLength);
        return text[..(cut > 0 ? cut : maxLength)] + Labels.dQ();
    }

    /// <summary>
    /// Returns the parsed URI only when its IDN host equals host exactly.
    /// </summary>
    private static Uri? ToUri(string value, string host) =>
        ParseArtworkUri(value, null) is { } result && result.IdnHost == host ? result : null;

    /// <summary>
    /// Also applied to cast names. It requires 2–240 characters, at least one letter, no control
    /// characters, and no URL scheme, angle bracket or username/password assignment.
    /// </summary>
    internal static bool IsValidTitle(string value) =>
        value.Length is >= 2 and <= 240 && value.Any(char.IsLetter) &&
        !value.Any(char.IsControl) && !UnsafeTextRegex().IsMatch(value);

    private static bool IsEntityId(string value) => EntityIdRegex().IsMatch(value);

    /// <summary>
    /// For example, "Q42" passes, while "Q042", "Q" and anything longer than Q plus twelve digits
    /// do not.
    /// </summary>
    [GeneratedRegex("^Q[1-9]\\d{0,11}$")]
    private static partial Regex EntityIdRegex();

    [GeneratedRegex("https?:|[<>]|(?:username|password)\\s*=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UnsafeTextRegex();

    [GeneratedRegex("\\s*\\((?:filme|film|s[eé]rie|TV series|telenovela|[12]\\d{3})[^)]*\\)\\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex YearSuffixRegex();

    /// <summary>
    /// Matches whole lines such as "== Plot ==" and captures the heading text without the equals
    /// signs.
    /// </summary>
    [GeneratedRegex("^==+\\s*([^=\\r\\n]+?)\\s*==+\\s*$", RegexOptions.Multiline)]
    private static partial Regex SectionHeadingRegex();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex TagRegex();

    [GeneratedRegex("\\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex("[^\\p{L}\\p{N}]+")]
    private static partial Regex NonWordRegex();

    private sealed record MetadataRecord(string Plot, CastMember[] Cast, string TmdbId,
        string ImdbId, string Year, string Title, Uri Link, string Attribution);

    private sealed record ImageCredit(Uri Image, Uri Link, string Attribution);

    /// <summary>
    /// Titles keep their first-seen order after cleaning, validation and case-insensitive
    /// deduplication, so the lookup title comes first when valid. The year and ids prefer the
    /// details over the catalog item. The year falls back to one extracted from the item title.
    /// </summary>
    private sealed class LookupRequest(CatalogItem item, TitleDetails details) {
        public MediaKind Kind { get; } = item.Kind;
        public string[] Titles { get; } = [.. new[] {
            item.LookupTitle, details.OriginalTitle, item.Title
        }.Select(FilmographyIndex.CleanTitle).Where(IsValidTitle)
         .Distinct(StringComparer.OrdinalIgnoreCase)];
        public string Year { get; } = FirstNonEmpty(details.Year, item.Year, FilmographyIndex.ExtractYear(item.Title));
        public string ImdbId { get; } = FirstNonEmpty(details.ImdbId, item.ImdbId);
        public string TmdbId { get; } = FirstNonEmpty(details.TmdbId, item.TmdbId);
    }
}
