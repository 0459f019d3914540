// Stands in for the player's portal server: answers every route X3Portal and the desktop's caption
// search send, from portal.json. Routes and JSON field names are the program's own accessors
// (Common.Constants.FieldLabels, App.Resources.StringTable), so both sides agree without their text.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Resources;
using static Common.Constants;

namespace Stubs.Portal;

public sealed class PortalStandIn : HttpStandIn
{
    const string SessionCookie = "portal_session";
    readonly JsonObject data;
    readonly Dictionary<(string Method, string Path), Action<HttpListenerContext>> routes;
    // Signed-in browser sessions: cookie value -> (account, the address the sign-in named).
    readonly ConcurrentDictionary<string, (JsonObject Account, string Dns)> sessions = new();

    public PortalStandIn()
    {
        using var stream = typeof(PortalStandIn).Assembly.GetManifestResourceStream("portal.json")!;
        data = JsonNode.Parse(stream, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
        routes = new()
        {
            [("POST", FieldLabels.fn())] = SignIn,
            [("GET", FieldLabels.fQ())] = SignedIn,
            [("POST", FieldLabels.fr())] = SignOut,
            [("GET", FieldLabels.fS())] = Sports,
            [("POST", FieldLabels.FY())] = Filmography,
            [("POST", FieldLabels.FX())] = Cast,
            [("POST", FieldLabels.fv())] = Trailer,
            [("POST", FieldLabels.fC() + FieldLabels.fc())] = SyncDevice,
            [("POST", FieldLabels.fC() + FieldLabels.fh())] = Contact,
            [("POST", FieldLabels.fC() + FieldLabels.fA())] = OpenPlaylist,
            [("POST", FieldLabels.fC() + "access")] = Access,
            [("POST", StringTable.CachedText1456())] = SubtitleSearch,
        };
    }

    /// <summary>Listens on the host and port given; port 0 takes a free one.</summary>
    public PortalStandIn Start(string host = "127.0.0.1", int port = 0)
    {
        Listen(host, port);
        return this;
    }

    protected override void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            string method = context.Request.HttpMethod, path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
            string vttHead = StringTable.CachedText1463(), vttTail = StringTable.CachedText1464();
            if (routes.TryGetValue((method, path), out var handler)) handler(context);
            else if (method == "GET" && path.Length > vttHead.Length + vttTail.Length && path.StartsWith(vttHead, StringComparison.Ordinal) && path.EndsWith(vttTail, StringComparison.Ordinal))
                SubtitleFile(context, path[vttHead.Length..^vttTail.Length]);
            else response.StatusCode = routes.Keys.Any(route => route.Path == path) ? 405 : 404;
        }
        catch (BadRequest) { response.StatusCode = 400; }
    }

    // ---- sign-in (cookie session), sign-out, the signed-in session ----

    void SignIn(HttpListenerContext context)
    {
        var body = Body(context.Request);
        string dns = Text(body, "dns"), username = Text(body, "username"), password = Text(body, "password");
        if (!Uri.TryCreate(dns, UriKind.Absolute, out _)) throw new BadRequest();
        var account = Items("accounts").FirstOrDefault(a => (string?)a["username"] == username && (string?)a["password"] == password);
        if (account is null) { context.Response.StatusCode = 401; return; }
        string id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        sessions[id] = (account, dns);
        context.Response.SetCookie(new Cookie(SessionCookie, id, "/") { HttpOnly = true });
        context.Response.StatusCode = 204;
    }

    void SignedIn(HttpListenerContext context)
    {
        if (context.Request.Cookies[SessionCookie] is not { } cookie || !sessions.TryGetValue(cookie.Value, out var signed))
        {
            context.Response.StatusCode = 401;
            return;
        }
        Json(context.Response, new JsonObject
        {
            [FieldLabels.fq()] = new JsonObject { [FieldLabels.DJ()] = (string?)signed.Account["id"], [FieldLabels.Dj()] = signed.Dns }
        });
    }

    void SignOut(HttpListenerContext context)
    {
        if (context.Request.Cookies[SessionCookie] is { } cookie) sessions.TryRemove(cookie.Value, out _);
        context.Response.SetCookie(new Cookie(SessionCookie, "", "/") { Expires = DateTime.UtcNow.AddDays(-1) });
        context.Response.StatusCode = 204;
    }

    /// <summary>Access renewal: {"nonce": 32 hex digits, "catalog": the session's server id}.</summary>
    void Access(HttpListenerContext context)
    {
        var body = Body(context.Request);
        string nonce = Text(body, "nonce"), catalog = Text(body, "catalog");
        if (nonce.Length != 32 || !nonce.All(char.IsAsciiHexDigit)) throw new BadRequest();
        var account = Items("accounts").FirstOrDefault(a => (string?)a["id"] == catalog);
        if (account is null) { context.Response.StatusCode = 403; return; }
        Json(context.Response, new JsonObject { ["user_info"] = account["user_info"]!.DeepClone(), ["profile"] = (string?)data["profile"] });
    }

    // ---- paired devices: playlists, contact, opening a playlist ----

    void SyncDevice(HttpListenerContext context)
    {
        // The program always names its edition in this header on a sync.
        if (context.Request.Headers[FieldLabels.fD()] is null) throw new BadRequest();
        var device = Device(context, withKey: true);
        if (device is null) return;
        var rows = new JsonArray();
        foreach (var playlist in device["playlists"]!.AsArray().OfType<JsonObject>())
            rows.Add(new JsonObject { [FieldLabels.Ee()] = (string?)playlist["id"], [FieldLabels.aq()] = (string?)playlist["name"], [FieldLabels.fV()] = (string?)playlist["host"] });
        Json(context.Response, new JsonObject { [FieldLabels.ft()] = rows, [FieldLabels.fh()] = device["contact"]!.DeepClone() });
    }

    void Contact(HttpListenerContext context)
    {
        if (Device(context, withKey: true) is { } device) Json(context.Response, new JsonObject { [FieldLabels.fh()] = device["contact"]!.DeepClone() });
    }

    void OpenPlaylist(HttpListenerContext context)
    {
        var body = Body(context.Request);
        if (!Guid.TryParse(Text(body, "id"), out var id)) throw new BadRequest();
        if (Device(context, withKey: false, body) is not { } device) return;
        var playlist = device["playlists"]!.AsArray().OfType<JsonObject>().FirstOrDefault(p => Guid.TryParse((string?)p["id"], out var g) && g == id);
        if (playlist is null) { context.Response.StatusCode = 404; return; }
        var answer = new JsonObject { [FieldLabels.Dj()] = (string?)playlist["dns"], [FieldLabels.y()] = (string?)playlist["username"], [FieldLabels.Z()] = (string?)playlist["password"] };
        if ((bool?)playlist["restricted"] == true) answer[FieldLabels.fa()] = FieldLabels.fB();
        Json(context.Response, answer);
    }

    /// <summary>The device named by {"mac","key","token"} (or {"mac","token"}); answers 403 and gives null when unknown.</summary>
    JsonObject? Device(HttpListenerContext context, bool withKey, JsonObject? body = null)
    {
        body ??= Body(context.Request);
        string mac = Text(body, "mac"), token = Text(body, "token"), key = withKey ? Text(body, "key") : "";
        var device = Items("devices").FirstOrDefault(d => string.Equals((string?)d["mac"], mac, StringComparison.OrdinalIgnoreCase) &&
            (string?)d["token"] == token && (!withKey || (string?)d["key"] == key));
        if (device is null) context.Response.StatusCode = 403;
        return device;
    }

    // ---- sports, filmography, cast portraits, trailers ----

    void Sports(HttpListenerContext context)
    {
        var sports = data["sports"]!;
        var events = new JsonArray();
        foreach (var e in sports["events"]!.AsArray().OfType<JsonObject>())
            events.Add(new JsonObject
            {
                [FieldLabels.FU()] = (string?)e["sport"], [FieldLabels.eD()] = (string?)e["title"], [FieldLabels.Fu()] = (string?)e["subtitle"],
                [FieldLabels.FV()] = (string?)e["time"], [FieldLabels.Fv()] = e["channels"]!.DeepClone(), [FieldLabels.FW()] = (string?)e["starts"],
                [FieldLabels.Fw()] = (bool?)e["finished"], [FieldLabels.Ee()] = (string?)e["id"]
            });
        Json(context.Response, new JsonObject { [FieldLabels.fs()] = (string?)sports["date"], [FieldLabels.fT()] = events });
    }

    void Filmography(HttpListenerContext context)
    {
        string name = Text(Body(context.Request), "name");
        var found = Items("filmographies").FirstOrDefault(f => string.Equals((string?)f["name"], name, StringComparison.OrdinalIgnoreCase));
        var credits = new JsonArray();
        foreach (var c in found?["credits"]!.AsArray().OfType<JsonObject>() ?? [])
            credits.Add(new JsonObject
            {
                [FieldLabels.bN()] = Kind((string?)c["kind"]), [FieldLabels.FS()] = (string?)c["tmdbId"], [FieldLabels.Fs()] = (string?)c["imdbId"],
                [FieldLabels.FT()] = c["titles"]!.DeepClone(), [FieldLabels.Ft()] = c["years"]!.DeepClone()
            });
        Json(context.Response, new JsonObject
        {
            [FieldLabels.Fy()] = credits, [FieldLabels.FZ()] = found?["sources"]?.DeepClone() ?? new JsonArray(), [FieldLabels.Fz()] = (bool?)found?["partial"] ?? false
        });
    }

    void Cast(HttpListenerContext context)
    {
        var body = Body(context.Request);
        Text(body, "title");
        KindOf(body);
        if (body["cast"] is not JsonArray asked || asked.Count == 0 || asked.Any(n => n?.GetValueKind() != JsonValueKind.String)) throw new BadRequest();
        var names = asked.Select(n => (string)n!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var portraits = new JsonArray();
        foreach (var p in Items("cast").Where(p => names.Contains((string?)p["name"] ?? "")))
        {
            var entry = new JsonObject { ["name"] = (string?)p["name"], [FieldLabels.aR()] = (string?)p["image"], ["sourceUrl"] = (string?)p["sourceUrl"], ["provider"] = (string?)p["provider"], ["role"] = (string?)p["role"] };
            if (p["author"] is not null) { entry[FieldLabels.az()] = (string?)p["author"]; entry["license"] = (string?)p["license"]; entry["rights"] = (string?)p["rights"]; }
            portraits.Add(entry);
        }
        Json(context.Response, new JsonObject { [FieldLabels.Fx()] = portraits });
    }

    /// <summary>A known trailer answers {aS: au(), FH: url}; an unknown title answers an empty object.</summary>
    void Trailer(HttpListenerContext context)
    {
        var body = Body(context.Request);
        string title = Text(body, "title"), kind = KindOf(body);
        var found = Items("trailers").FirstOrDefault(t => string.Equals((string?)t["title"], title, StringComparison.OrdinalIgnoreCase) && Kind((string?)t["kind"]) == kind);
        Json(context.Response, found is null ? new JsonObject() : new JsonObject { [FieldLabels.aS()] = FieldLabels.au(), [FieldLabels.FH()] = (string?)found["url"] });
    }

    // ---- the desktop's caption search and subtitle download ----

    void SubtitleSearch(HttpListenerContext context)
    {
        var body = Body(context.Request);
        string title = Text(body, "title"), language = Text(body, "language");
        var entries = new JsonArray();
        foreach (var s in Items("subtitles").Where(s => string.Equals((string?)s["title"], title, StringComparison.OrdinalIgnoreCase) && (string?)s["language"] == language))
            entries.Add(new JsonObject
            {
                [StringTable.GetString159()] = (string?)s["id"], [StringTable.GetString160()] = (string?)s["label"], [StringTable.GetString161()] = (string?)s["credit"],
                [StringTable.GetString162()] = (string?)s["language"], [StringTable.GetString165()] = (bool?)s["hearingImpaired"] ?? false
            });
        Json(context.Response, new JsonObject { [StringTable.GetString158()] = entries });
    }

    void SubtitleFile(HttpListenerContext context, string id)
    {
        var found = Items("subtitles").FirstOrDefault(s => (string?)s["id"] == id);
        if (found is null) { context.Response.StatusCode = 404; return; }
        var bytes = Encoding.UTF8.GetBytes((string)found["vtt"]!);
        context.Response.ContentType = "text/vtt; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
    }

    // ---- helpers ----

    sealed class BadRequest : Exception;

    IEnumerable<JsonObject> Items(string name) => data[name]!.AsArray().OfType<JsonObject>();

    /// <summary>The program writes kinds as FieldLabels.Fr() (movie) and FieldLabels.ad() (series).</summary>
    static string Kind(string? plain) => plain == "movie" ? FieldLabels.Fr() : FieldLabels.ad();

    static string KindOf(JsonObject body)
    {
        string kind = Text(body, "kind");
        return kind == FieldLabels.Fr() || kind == FieldLabels.ad() ? kind : throw new BadRequest();
    }

    /// <summary>A JSON object body; anything else is a bad request.</summary>
    static JsonObject Body(HttpListenerRequest request)
    {
        try { return JsonNode.Parse(request.InputStream) as JsonObject ?? throw new BadRequest(); }
        catch (JsonException) { throw new BadRequest(); }
    }

    /// <summary>A required, non-empty string member.</summary>
    static string Text(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue(out string? text) && text.Trim().Length > 0 ? text : throw new BadRequest();
}
