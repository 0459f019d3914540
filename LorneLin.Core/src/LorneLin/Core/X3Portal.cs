/*
 * Talks to a portal service through one shared HttpClient: it signs in to a playlist source,
 * fetches sports, filmography, cast and trailer metadata, and syncs or opens device-paired
 * playlists. Every request uses a relative path resolved against client.BaseAddress, and the
 * authority of that address is sent as a header, so BaseAddress must be set before any call.
 * Sign-in checks the address with NormalizeDns, posts the credentials, reads back a session id and
 * a signed address, builds a SourceSession and renews its access before returning it. Device
 * endpoints go through SendRequestAsync, which turns HTTP failure statuses into PlayerException
 * messages.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Matching;

namespace LorneLin.Core;

public sealed partial class X3Portal
{
    /// <summary>
    /// Set only by the constructor; BaseAddress is dereferenced directly in several methods, so a
    /// client without one fails with a NullReferenceException.
    /// </summary>
    HttpClient client;
    /// <summary>
    /// Passed to AccessGuard.Authorize on each access renewal.
    /// </summary>
    readonly string edition;
    public X3Portal(HttpClient http) { client = http; edition = Constants.FieldLabels.ai(); }
    /// <summary>
    /// Chains to the public constructor, which sets edition from FieldLabels, and then overwrites
    /// it with the given value.
    /// </summary>
    internal X3Portal(HttpClient http, string edition) : this(http) => this.edition = edition;
    public async Task<SourceSession> SignInAsync(string dns, string username, string password, CancellationToken token)
    {
        // NormalizeDns throws PlayerException on a bad address; the canonical form is sent without
        // a trailing slash.
        var normalized = NormalizeDns(dns);
        dns = normalized.AbsoluteUri.TrimEnd('/');
        username = username.Trim();
        // The username is trimmed and must be 1 to 128 characters; the password is not trimmed and
        // must be 1 to 256. Neither may equal either of two FieldLabels values or contain control
        // characters. A username of only spaces trims to empty and is rejected.
        if (username.Length is 0 or > 128 || password.Length is 0 or > 256 ||
            username == Constants.FieldLabels.BT() || username == Constants.FieldLabels.fm() ||
            password == Constants.FieldLabels.BT() || password == Constants.FieldLabels.fm() ||
            username.Any(char.IsControl) || password.Any(char.IsControl)) throw new PlayerException(Constants.FieldLabels.fN());
        using var request = new HttpRequestMessage(HttpMethod.Post, Constants.FieldLabels.fn());
        request.Content = JsonContent.Create(new ConnectionCredentials(dns, username, password), DeviceJsonContext.Default.PortalLoginRequest);
        request.Headers.TryAddWithoutValidation(Constants.FieldLabels.fH(), client.BaseAddress.GetLeftPart(UriPartial.Authority));
        // Only the status code is read here, so the body is not buffered before the response is
        // disposed.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode)
        {
            // Under the store content policy, a 400 becomes UnreviewedSourceException rather than
            // a message.
            if (StoreContentPolicy.Enabled && response.StatusCode == HttpStatusCode.BadRequest) throw new UnreviewedSourceException();
            string message = response.StatusCode switch
            {
                HttpStatusCode.BadRequest => Constants.FieldLabels.fO(),
                HttpStatusCode.Unauthorized => Constants.FieldLabels.fo(),
                HttpStatusCode.TooManyRequests => Constants.FieldLabels.fP(),
                _ => Constants.FieldLabels.fp()
            };
            throw new PlayerException(message);
        }
        // Session details come from a separate GET whose response is capped at 64 KiB.
        using var document = await JsonFetcher.GetJsonAsync(client, new Uri(client.BaseAddress, Constants.FieldLabels.fQ()), 65536, token);
        var root = JsonFetcher.GetPropertyOrDefault(document.RootElement, Constants.FieldLabels.fq());
        var sessionId = JsonFetcher.GetTrimmedString(root, Constants.FieldLabels.DJ(), 48);
        var signedDns = JsonFetcher.GetTrimmedString(root, Constants.FieldLabels.Dj(), 260);
        // An empty session id, or a signed address without the FieldLabels aO() prefix, fails the
        // sign-in.
        if (sessionId.Length == 0 || !signedDns.StartsWith(Constants.FieldLabels.aO(), StringComparison.OrdinalIgnoreCase)) throw new PlayerException(Constants.FieldLabels.fR());
        var session = new SourceSession(NormalizeDns(signedDns), sessionId, username, password);
        // Renewal runs before the session is returned, so if it throws, the caller gets the
        // exception and no session.
        await RenewAccessAsync(session, token);
        return session;
    }
    /// <summary>
    /// Turns a playlist link into a base address plus credentials and delegates to SignInAsync.
    /// </summary>
    public Task<SourceSession> SignInPlaylistAsync(string link, CancellationToken token)
    {
        string error = Constants.FieldLabels.aJ();
        // The 1500-character cap applies to the untrimmed link. The scheme must be one of two
        // allowed values, user info and fragments are refused, and the path must end with the aj()
        // suffix.
        if (link.Length > 1500 || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out var address) ||
            (address.Scheme != Constants.FieldLabels.aG() && address.Scheme != Constants.FieldLabels.af()) ||
            address.UserInfo.Length > 0 || address.Fragment.Length > 0 ||
            !address.AbsolutePath.EndsWith(Constants.FieldLabels.aj(), StringComparison.OrdinalIgnoreCase)) throw new PlayerException(error);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Empty entries such as those from "&&" are skipped. Each pair splits at its first '='
        // only, so "k=a=b" yields "a=b". A pair without '=' or a key repeated in any letter case
        // rejects the link. WebUtility.UrlDecode also turns '+' into a space.
        foreach (var pair in address.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length != 2 || !values.TryAdd(WebUtility.UrlDecode(parts[0]), WebUtility.UrlDecode(parts[1]))) throw new PlayerException(error);
        }
        // Both credential keys are required. Because the `is var` pattern always matches, a
        // missing type key is not skipped: it is compared as null against the two allowed values.
        if (!values.TryGetValue(Constants.FieldLabels.y(), out var username) || !values.TryGetValue(Constants.FieldLabels.Z(), out var password) ||
            values.GetValueOrDefault(Constants.FieldLabels.aK()) is var type &&
            type != Constants.FieldLabels.ak() && type != Constants.FieldLabels.aL()) throw new PlayerException(error);
        // Removes the aj() suffix from the path and replaces the query with aI(). A path of "/a/"
        // plus the suffix becomes "/a/".
        var baseBuilder = new UriBuilder(address)
        {
            Path = address.AbsolutePath[..^Constants.FieldLabels.aj().Length],
            Query = Constants.FieldLabels.aI()
        };
        return SignInAsync(baseBuilder.Uri.AbsoluteUri, username, password, token);
    }
    /// <summary>
    /// The response status is not checked, so only transport errors or cancellation surface from
    /// sign-out.
    /// </summary>
    public async Task SignOutAsync(CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Constants.FieldLabels.fr());
        request.Headers.TryAddWithoutValidation(Constants.FieldLabels.fH(), client.BaseAddress.GetLeftPart(UriPartial.Authority));
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
    }
    /// <summary>
    /// The response is capped at 2 MiB and each string field at 240 characters. Teams keep only
    /// non-empty trimmed strings, at most 12. Events without a title are dropped before the first
    /// 1000 are taken. FindSystemTimeZoneById uses a different FieldLabels id on Windows and throws
    /// if the zone is missing.
    /// </summary>
    public async Task<IReadOnlyList<SportsEvent>> SportsAsync(CancellationToken token)
    {
        using var document = await JsonFetcher.GetJsonAsync(client, new Uri(client.BaseAddress, Constants.FieldLabels.fS()), 2 * 1024 * 1024, token);
        var root = document.RootElement;
        string localDate = JsonFetcher.GetTrimmedString(root, Constants.FieldLabels.fs(), 10);
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? Constants.FieldLabels.eU() : Constants.FieldLabels.et());
        return JsonFetcher
            .GetArrayItems(root, Constants.FieldLabels.fT())
            .Select(item => new SportsEvent(JsonFetcher.GetTrimmedString(item, Constants.FieldLabels.FU(), 240),
                JsonFetcher.GetTrimmedString(item, Constants.FieldLabels.eD(), 240),
                JsonFetcher.GetTrimmedString(item, Constants.FieldLabels.Fu(), 240),
                JsonFetcher.GetTrimmedString(item, Constants.FieldLabels.FV(), 240),
                JsonFetcher.GetArrayItems(item, Constants.FieldLabels.Fv())
                    .Where(team => team.ValueKind == JsonValueKind.String)
                    .Select(team => team.GetString().Trim())
                    .Where(name => name.Length > 0)
                    .Take(12).ToArray(),
                ParseEventTime(JsonFetcher.GetTrimmedString(item, Constants.FieldLabels.FW(), 240), localDate,
                    JsonFetcher.GetTrimmedString(item, Constants.FieldLabels.FV(), 240), timeZone),
                JsonFetcher.GetFlag(item, Constants.FieldLabels.Fw()),
                JsonFetcher.GetTrimmedString(item, Constants.FieldLabels.Ee(), 240)))
            .Where(item => item.Title.Length > 0)
            .Take(1000)
            .ToArray();
    }
    /// <summary>
    /// An offset in the text wins. Otherwise date and time are read as wall-clock time in
    /// localZone, and null comes back if they don't parse.
    /// </summary>
    static DateTimeOffset? ParseEventTime(string source, string date, string time, TimeZoneInfo localZone)
    {
        // The text counts as carrying an offset only if it is at least 17 characters long and ends
        // with aM() or has '+' or '-' at index 16 or later. This skips the date hyphens at indices
        // 4 and 7. In "yyyy-MM-ddTHH:mm+02:00" the '+' sits at index 16.
        if (source.Length >= 17 && (source.EndsWith(Constants.FieldLabels.aM(), StringComparison.OrdinalIgnoreCase) ||
                source.LastIndexOf('+') >= 16 || source.LastIndexOf('-') >= 16) &&
            DateTimeOffset.TryParse(source, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var exact)) return exact;
        // Date, the am() separator and time are joined and must match the aN() format exactly
        // under the invariant culture.
        if (!System.DateTime.TryParseExact(date + Constants.FieldLabels.am() + time, Constants.FieldLabels.aN(),
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var local)) return null;
        // The parsed value has Unspecified kind, so the zone's UTC offset for that wall-clock time
        // is attached as is.
        return new DateTimeOffset(local, localZone.GetUtcOffset(local));
    }
    /// <summary>
    /// The response is capped at 2 MiB. Only items of kind Fr() or ad() pass, and the filter runs
    /// before the 2000-item cap. Ids are read with a 20-character limit and passed through the
    /// FilmographyIndex Ensure helpers.
    /// </summary>
    public async Task<Filmography> FilmographyAsync(string name, CancellationToken token)
    {
        using var document = await PostJsonAsync(Constants.FieldLabels.FY(), new { name }, 2 * 1024 * 1024, token).ConfigureAwait(false);
        var root = document.RootElement;
        return new Filmography(
            JsonFetcher.GetArrayItems(root, Constants.FieldLabels.Fy())
                .Where(item =>
                {
                    string kind = JsonFetcher.GetTrimmedString(item, Constants.FieldLabels.bN(), 240);
                    return kind == Constants.FieldLabels.Fr() || kind == Constants.FieldLabels.ad();
                })
                .Take(2000)
                .Select(item => new ActingCredit(
                    JsonFetcher.GetTrimmedString(item, Constants.FieldLabels.bN(), 240) == Constants.FieldLabels.Fr() ? MediaKind.Movie : MediaKind.Series,
                    FilmographyIndex.EnsureNumericId(JsonFetcher.GetTrimmedString(item, Constants.FieldLabels.FS(), 20)),
                    FilmographyIndex.EnsureImdbId(JsonFetcher.GetTrimmedString(item, Constants.FieldLabels.Fs(), 20)),
                    StringArray(item, Constants.FieldLabels.FT(), 40),
                    StringArray(item, Constants.FieldLabels.Ft(), 12)))
                .ToArray(),
            StringArray(root, Constants.FieldLabels.FZ(), 5), JsonFetcher.GetFlag(root, Constants.FieldLabels.Fz()));
    }
    /// <summary>
    /// Returns empty without a request for live items, for invalid titles, or when no cast member
    /// lacks a photo and has a valid name of at most 120 characters. At most 8 names are sent.
    /// Reply entries that CastPortraits.Parse does not turn into a CastMember are dropped, and at
    /// most 16 are read.
    /// </summary>
    public async Task<CastMember[]> CastAsync(CatalogItem item, TitleDetails details, CancellationToken token)
    {
        string name = FilmographyIndex.CleanTitle(item.LookupTitle.Length > 0 ? item.LookupTitle : item.Title);
        if (item.Kind == MediaKind.Live || !PublicMetadata.IsValidTitle(name)) return [];
        var names = details.Cast.Where(member => member.Photo == null && PublicMetadata.IsValidTitle(member.Name) && member.Name.Length <= 120)
            .Select(member => member.Name).Take(8).ToArray();
        if (names.Length == 0) return [];
        using var document = await PostJsonAsync(Constants.FieldLabels.FX(), new {
            title = name, kind = item.Kind == MediaKind.Movie ? Constants.FieldLabels.Fr() : Constants.FieldLabels.ad(),
            year = details.Year, tmdbId = details.TmdbId, cast = names
        }, 160 * 1024, token).ConfigureAwait(false);
        return JsonFetcher.GetArrayItems(document.RootElement, Constants.FieldLabels.Fx()).Take(16)
            .Select(CastPortraits.Parse).OfType<CastMember>().ToArray();
    }
    /// <summary>
    /// When details has no year, the year is extracted from the raw title. A URI is returned only
    /// when the reply's aS() field equals au(); otherwise the result is null.
    /// </summary>
    public async Task<Uri> TrailerAsync(CatalogItem item, TitleDetails details, CancellationToken token)
    {
        string name = FilmographyIndex.CleanTitle(item.LookupTitle.Length > 0 ? item.LookupTitle : item.Title);
        if (item.Kind == MediaKind.Live || !PublicMetadata.IsValidTitle(name)) return null;
        using var document = await PostJsonAsync(Constants.FieldLabels.fv(), new {
            title = name, kind = item.Kind == MediaKind.Movie ? Constants.FieldLabels.Fr() : Constants.FieldLabels.ad(),
            year = details.Year.Length > 0 ? details.Year : FilmographyIndex.ExtractYear(item.Title), tmdbId = details.TmdbId, imdbId = details.ImdbId
        }, 160 * 1024, token).ConfigureAwait(false);
        return JsonFetcher.GetTrimmedString(document.RootElement, Constants.FieldLabels.aS(), 240) == Constants.FieldLabels.au()
            ? JsonFetcher.ParseArtworkUri(JsonFetcher.GetTrimmedString(document.RootElement, Constants.FieldLabels.FH(), 240)) : null;
    }
    /// <summary>
    /// Unlike the device requests, the body is serialized from an anonymous object without the
    /// source-generated context. The response is capped by the caller's limit.
    /// </summary>
    async Task<JsonDocument> PostJsonAsync(string url, object body, int maxResponseBytes, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body)
        };
        request.Headers.TryAddWithoutValidation(Constants.FieldLabels.fH(), client.BaseAddress.GetLeftPart(UriPartial.Authority));
        return await JsonFetcher.SendJsonAsync(client, request, maxResponseBytes, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Keeps string entries of 1 to 240 characters, untrimmed. Longer entries are dropped rather
    /// than shortened, and at most limit entries are returned.
    /// </summary>
    static string[] StringArray(JsonElement element, string name, int limit) =>
        JsonFetcher.GetArrayItems(element, name)
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString())
            .Where(text => text.Length is > 0 and <= 240)
            .Take(limit)
            .ToArray();
    public async Task<PairedPlaylist[]> SyncDeviceAsync(string mac, string key, string token,
        CancellationToken cancellation, DeviceContactCache contactCache = null)
    {
        // The sequence number is taken before the request is sent and handed back to Update
        // together with the reply's contact record; without a cache it is 0 and unused.
        int generation = contactCache?.NextSequence() ?? 0;
        using var content = JsonContent.Create(new DeviceSyncRequest(mac, key, token), DeviceJsonContext.Default.DeviceSyncRequest);
        using var document = await SendRequestAsync(Constants.FieldLabels.fc(), content, cancellation).ConfigureAwait(false);
        var profiles = JsonFetcher.GetPropertyOrDefault(document.RootElement, Constants.FieldLabels.ft());
        if (profiles.ValueKind != JsonValueKind.Array) throw new PlayerException(Constants.FieldLabels.fU());
        var rows = new List<PairedPlaylist>();
        // Only the first 20 rows are read. Rows whose id fails the exact Guid format fu(), or
        // whose name or address is empty, are skipped. Duplicate ids keep the first row.
        foreach (var row in profiles.EnumerateArray().Take(20))
        {
            if (!Guid.TryParseExact(JsonFetcher.GetTrimmedString(row, Constants.FieldLabels.Ee(), 240), Constants.FieldLabels.fu(), out var id)) continue;
            string name = JsonFetcher.GetTrimmedString(row, Constants.FieldLabels.aq(), 60), normal = JsonFetcher.GetTrimmedString(row, Constants.FieldLabels.fV(), 260);
            if (name.Length > 0 && normal.Length > 0) rows.Add(new PairedPlaylist(id, name, normal));
        }
        // Checked after parsing, so a cancelled call never updates the contact cache.
        cancellation.ThrowIfCancellationRequested();
        contactCache?.Update(generation, JsonFetcher.GetPropertyOrDefault(document.RootElement, Constants.FieldLabels.fh()));
        return rows.DistinctBy(row => row.Id).ToArray();
    }
    public async Task<SubscriptionContact> RefreshContactAsync(string mac, string key, string token,
        DeviceContactCache cache, CancellationToken cancellation)
    {
        // The listed exception types are swallowed and the cached contact is returned anyway; any
        // other exception type propagates. The cache is updated only when the root is an object
        // with the fh() property.
        int generation = cache.NextSequence();
        try
        {
            using var content = JsonContent.Create(new DeviceSyncRequest(mac, key, token), DeviceJsonContext.Default.DeviceSyncRequest);
            using var document = await SendRequestAsync(Constants.FieldLabels.fh(), content, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(Constants.FieldLabels.fh(), out var record))
                cache.Update(generation, record);
        }
        catch (Exception exception) when (exception is PlayerException or IOException or JsonException or
            OperationCanceledException or ObjectDisposedException) { }
        return cache.Current;
    }
    public async Task<SourceSession> OpenPairedPlaylistAsync(string mac, string token, Guid id, CancellationToken cancellation)
    {
        using var request = JsonContent.Create(new DevicePlaylistRequest(mac, token, id),
            DeviceJsonContext.Default.DevicePlaylistRequest);
        using var document = await SendRequestAsync(Constants.FieldLabels.fA(), request, cancellation).ConfigureAwait(false);
        var root = document.RootElement;
        // The restricted flag can be true only when the store content policy is enabled.
        bool restricted = StoreContentPolicy.Enabled && JsonFetcher.GetTrimmedString(root, Constants.FieldLabels.fa(), 16) == Constants.FieldLabels.fB();
        string normal = JsonFetcher.GetStringValue(JsonFetcher.GetPropertyOrDefault(root, Constants.FieldLabels.Dj())),
            username = JsonFetcher.GetStringValue(JsonFetcher.GetPropertyOrDefault(root, Constants.FieldLabels.y())),
            password = JsonFetcher.GetStringValue(JsonFetcher.GetPropertyOrDefault(root, Constants.FieldLabels.Z()));
        // Credentials are read here without length limits; SignInAsync then applies its own
        // checks.
        if (!normal.StartsWith(Constants.FieldLabels.aO(), StringComparison.OrdinalIgnoreCase) || username.Length == 0 || password.Length == 0)
            throw new PlayerException(Constants.FieldLabels.fb());
        try
        {
            return await SignInAsync(normal, username, password, cancellation).ConfigureAwait(false);
        }
        catch (StoreFamilyProfileException exception) when (restricted && !exception.ConfirmedIncompatible)
        {
            throw new StoreAdultSectionException();
        }
    }
    /// <summary>
    /// Asks the portal for the session's account and renews the session for as long as the licence
    /// check allows; the check throws when it refuses.
    /// </summary>
    public async Task RenewAccessAsync(SourceSession session, CancellationToken token)
    {
        // The challenge pairs 16 random bytes, encoded as 32 lowercase hex characters, with
        // session.ServerId.
        using var content = JsonContent.Create(new AuthChallenge(Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)), session.ServerId),
            DeviceJsonContext.Default.AuthChallenge);
        using var document = await SendRequestAsync("access", content, token).ConfigureAwait(false);
        var root = document.RootElement;
        session.RenewAuthorization(AccessGuard.Authorize(JsonFetcher.GetPropertyOrDefault(root, "user_info"), session, edition,
            JsonFetcher.GetTrimmedString(root, "profile", 240)));
    }
    /// <summary>
    /// Prefixes the endpoint with fC() and caps the reply at 32 KiB. A header is added for the fc()
    /// endpoint, and for fA() only under the store policy; its value depends on that policy.
    /// </summary>
    async Task<JsonDocument> SendRequestAsync(string endpoint, HttpContent content, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Constants.FieldLabels.fC() + endpoint) { Content = content };
        if (endpoint == Constants.FieldLabels.fc() || StoreContentPolicy.Enabled && endpoint == Constants.FieldLabels.fA())
            request.Headers.Add(Constants.FieldLabels.fD(), StoreContentPolicy.Enabled ? Constants.FieldLabels.fE() : Constants.FieldLabels.fd());
        // A 404 is mapped specially only for fA(). 403, 409 and 429 each have their own message,
        // and any other HttpRequestException gets a generic one. Non-HTTP exceptions pass through
        // unchanged.
        try { return await JsonFetcher.SendJsonAsync(client, request, 32 * 1024, token).ConfigureAwait(false); }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound && endpoint == Constants.FieldLabels.fA())
        { throw new PlayerException(Constants.FieldLabels.fe()); }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden) { throw new PlayerException(Constants.FieldLabels.fF()); }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Conflict) { throw new PlayerException(Constants.FieldLabels.ff()); }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.TooManyRequests)
        { throw new PlayerException(Constants.FieldLabels.fG()); }
        catch (HttpRequestException) { throw new PlayerException(Constants.FieldLabels.fg()); }
    }
    /// <summary>
    /// The aO() prefix is added when the trimmed value lacks the an() marker. The 260-character
    /// limit applies before that prefix. The host, in IDN form, must contain a dot, and user info,
    /// queries and fragments are refused.
    /// </summary>
    public static Uri NormalizeDns(string value)
    {
        value = value.Trim();
        string candidate = value.Contains(Constants.FieldLabels.an(), StringComparison.Ordinal) ? value : Constants.FieldLabels.aO() + value;
        if (value.Length > 260 || value.Any(char.IsControl) || !Uri.TryCreate(candidate, UriKind.Absolute, out var address) ||
            (address.Scheme != Constants.FieldLabels.aG() && address.Scheme != Constants.FieldLabels.af()) || !address.IdnHost.Contains('.') ||
            address.UserInfo.Length > 0 || address.Query.Length > 0 || address.Fragment.Length > 0)
            throw new PlayerException(Constants.FieldLabels.ao());
        string path = address.AbsolutePath.TrimEnd('/');
        // Trailing slashes are removed first, and then one aP() suffix at most.
        if (path.EndsWith(Constants.FieldLabels.aP(), StringComparison.OrdinalIgnoreCase)) path = path[..^Constants.FieldLabels.aP().Length];
        if (!Validate().IsMatch(path)) throw new PlayerException(Constants.FieldLabels.ap());
        // The scheme is forced to aG(). The port is dropped when it was the default for the
        // input's own scheme, and the path gets aQ() appended.
        return new UriBuilder(address) { Scheme = Constants.FieldLabels.aG(), Port = address.IsDefaultPort ? -1 : address.Port, Path = path + Constants.FieldLabels.aQ() }.Uri;
    }
    /// <summary>
    /// An empty path passes. Dots and escaped characters such as %20 in AbsolutePath fail the
    /// match.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z0-9/_-]*$")]
    private static partial Regex Validate();
}
