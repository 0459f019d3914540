// Stands in for an IPTV (Xtream-Codes-style) server: answers the player_api.php actions from
// catalog.json and the live/movie/series stream paths with generated media bytes, with Range support.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Xtream;

public sealed class XtreamStandIn : HttpStandIn
{
    readonly JsonObject data;
    readonly Dictionary<string, byte[]> media = new(StringComparer.Ordinal);

    public XtreamStandIn()
    {
        using var stream = typeof(XtreamStandIn).Assembly.GetManifestResourceStream("catalog.json")!;
        data = JsonNode.Parse(stream)!.AsObject();
        Username = (string)data["username"]!;
        Password = (string)data["password"]!;
    }

    public string Username { get; }
    public string Password { get; }

    /// <summary>Listens on the host and port given; port 0 takes a free one.</summary>
    public XtreamStandIn Start(string host = "127.0.0.1", int port = 0)
    {
        Listen(host, port);
        return this;
    }

    protected override void Serve(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (path is ["player_api.php"]) Api(context);
        else if (path is ["live" or "movie" or "series", var user, var pass, var file] && user == Username && pass == Password) Stream(context, path[0], file);
        else context.Response.StatusCode = 404;
    }

    void Api(HttpListenerContext context)
    {
        var query = context.Request.QueryString;
        if (query["username"] != Username || query["password"] != Password)
        {
            Json(context.Response, new JsonObject { ["user_info"] = new JsonObject { ["auth"] = 0 } }, 401);
            return;
        }
        string action = query["action"] ?? "";
        JsonNode? answer = action switch
        {
            "" => new JsonObject
            {
                ["user_info"] = Copy(data["user_info"]),
                ["server_info"] = new JsonObject
                {
                    ["url"] = BaseUri.Host, ["port"] = BaseUri.Port.ToString(CultureInfo.InvariantCulture), ["server_protocol"] = "http",
                    ["timezone"] = "UTC", ["timestamp_now"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["time_now"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                }
            },
            "get_live_categories" or "get_vod_categories" or "get_series_categories" => Copy(data[action]),
            "get_live_streams" or "get_vod_streams" or "get_series" => new JsonArray([.. data[action]!.AsArray()
                .Where(item => query["category_id"] is not { } category || (string?)item!["category_id"] == category).Select(Copy)]),
            "get_vod_info" => Copy(data[action]![query["vod_id"] ?? ""]),
            "get_series_info" => Copy(data[action]![query["series_id"] ?? ""]),
            "get_short_epg" => Guide(query["stream_id"] ?? "", int.TryParse(query["limit"], out int limit) ? limit : 4),
            _ => null
        };
        // Like the real servers, unknown actions and ids answer an empty list.
        Json(context.Response, answer ?? new JsonArray(), 200);
    }

    /// <summary>Guide times are placed around the current half hour, titles base64-encoded.</summary>
    JsonObject Guide(string streamId, int limit)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), origin = now - now % 1800;
        static string Base64(JsonNode? text) => Convert.ToBase64String(Encoding.UTF8.GetBytes((string?)text ?? ""));
        static string Clock(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var listings = (data["epg"]![streamId]?.AsArray() ?? []).Select((entry, index) =>
        {
            long start = origin + (long)entry!["start"]! * 60, stop = start + (long)entry["minutes"]! * 60;
            return (JsonNode)new JsonObject
            {
                ["id"] = (index + 1).ToString(CultureInfo.InvariantCulture), ["epg_id"] = streamId, ["title"] = Base64(entry["title"]), ["lang"] = "en",
                ["start"] = Clock(start), ["end"] = Clock(stop), ["description"] = Base64(entry["description"]), ["channel_id"] = streamId,
                ["start_timestamp"] = start.ToString(CultureInfo.InvariantCulture), ["stop_timestamp"] = stop.ToString(CultureInfo.InvariantCulture)
            };
        }).Where(entry => long.Parse((string)entry["stop_timestamp"]!, CultureInfo.InvariantCulture) > now).Take(limit);
        return new JsonObject { ["epg_listings"] = new JsonArray([.. listings]) };
    }

    static JsonNode? Copy(JsonNode? node) => node?.DeepClone();

    /// <summary>Serves a known stream id in the extension asked, honouring one byte range.</summary>
    void Stream(HttpListenerContext context, string kind, string file)
    {
        var response = context.Response;
        string id = Path.GetFileNameWithoutExtension(file), extension = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
        byte[]? body = null;
        if (Known(kind, id))
            lock (media)
                if (!media.TryGetValue(file, out body) && MediaBytes.Create(extension, id) is { } made) media[file] = body = made;
        if (body is null) { response.StatusCode = 404; return; }
        response.ContentType = MediaBytes.ContentType(extension);
        response.AddHeader("Accept-Ranges", "bytes");
        long from = 0, to = body.Length - 1;
        if (context.Request.Headers["Range"] is { } range)
        {
            // A list of ranges such as bytes=0-1,5-6 gets 416 here, while HTTP lets a server
            // answer it with a multipart body or ignore the Range header and send the whole body
            // with 200.
            if (!TryRange(range, body.Length, out from, out to))
            {
                response.StatusCode = 416;
                response.AddHeader("Content-Range", $"bytes */{body.Length}");
                return;
            }
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {from}-{to}/{body.Length}");
        }
        response.ContentLength64 = to - from + 1;
        if (context.Request.HttpMethod != "HEAD") response.OutputStream.Write(body, (int)from, (int)(to - from + 1));
    }

    /// <summary>One range: "bytes=a-b", "bytes=a-" or "bytes=-n" (the last n bytes).</summary>
    static bool TryRange(string header, long length, out long from, out long to)
    {
        from = 0; to = length - 1;
        var parts = header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) && !header.Contains(',') ? header[6..].Split('-', 2) : [];
        if (parts.Length != 2) return false;
        bool hasFrom = long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out long a);
        bool hasTo = long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long b);
        if (hasFrom) { from = a; if (hasTo) to = Math.Min(b, length - 1); }
        else if (hasTo && b > 0) from = Math.Max(0, length - b);
        else return false;
        return from < length && from <= to;
    }

    bool Known(string kind, string id) => kind switch
    {
        "live" => data["get_live_streams"]!.AsArray().Any(item => item!["stream_id"]!.ToString() == id),
        "movie" => data["get_vod_streams"]!.AsArray().Any(item => item!["stream_id"]!.ToString() == id),
        _ => data["get_series_info"]!.AsObject().Any(series => series.Value!["episodes"]!.AsObject()
            .Any(season => season.Value!.AsArray().Any(episode => episode!["id"]!.ToString() == id)))
    };
}
