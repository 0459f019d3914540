/*
 * Fetches JSON over HTTP under a byte cap and a timeout, and reads loosely typed fields from the
 * parsed elements without throwing on missing or mistyped values. GetJsonAsync wraps a GET around
 * SendJsonAsync. SendJsonAsync streams the body into memory, stops once it passes maxBytes, and
 * turns timeouts and HTTP failures into PlayerException messages carrying a numeric code. The
 * field readers build on GetPropertyOrDefault, whose default element lets callers test ValueKind
 * instead of catching exceptions. GetPositiveLong and GetFlag read their text through
 * GetTrimmedString.
 */
using System.Text.Json;
using Common;
using LorneLin.Core;

namespace App.Matching;

internal static class JsonFetcher
{
    public static async Task<JsonDocument?> GetJsonAsync(HttpClient client, Uri uri, int maxBytes, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        return await SendJsonAsync(client, request, maxBytes, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<JsonDocument?> SendJsonAsync(HttpClient client, HttpRequestMessage request, int maxBytes, CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // With headers read first, the client's own Timeout stops at the headers, so this linked
        // source applies the same limit to reading the body as well.
        timeout.CancelAfter(client.Timeout);
        try
        {
            using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            long? contentLength = response.Content.Headers.ContentLength;
            // A null ContentLength, as with chunked bodies, compares false here, so such bodies
            // are limited only by the loop below.
            if (contentLength > maxBytes)
            {
                throw new PlayerException(FieldLabels.Gc());
            }
            await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using MemoryStream buffer = new();
            // Rent may hand back a larger array; the whole array is used as the read window.
            byte[] array = System.Buffers.ArrayPool<byte>.Shared.Rent(32768);
            try
            {
                int read;
                while ((read = await stream.ReadAsync(array.AsMemory(), timeout.Token).ConfigureAwait(false)) > 0)
                {
                    // Checked before writing. With maxBytes 100 and 90 bytes buffered, a 20-byte
                    // read makes 110 and throws, while a total of exactly 100 passes.
                    if (buffer.Length + read > maxBytes)
                    {
                        throw new PlayerException(FieldLabels.Gc());
                    }
                    buffer.Write(array, 0, read);
                }
                JsonDocumentOptions options = new()
                {
                    MaxDepth = 32
                };
                // Nesting deeper than 32 makes Parse throw a JsonException, which neither catch
                // below translates.
                return JsonDocument.Parse(buffer.ToArray(), options);
            }
            finally
            {
                // Cleared so response bytes don't stay in the shared pool for the next renter.
                System.Buffers.ArrayPool<byte>.Shared.Return(array, clearArray: true);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the linked timeout fired; if the caller's own token was cancelled,
            // the filter fails and the exception propagates unchanged.
            throw new PlayerException(FieldLabels.Gd());
        }
        catch (HttpRequestException ex)
        {
            // Code 14 is the fallback. Error kinds are tested before status codes, and the first
            // match wins; an error status also carries the Unknown kind, so Unknown counts only
            // without a status code.
            long code = 14L;
            HttpRequestError error = ex.HttpRequestError;
            if (error == HttpRequestError.Unknown && ex.StatusCode is null)
            {
                code = 12L;
            }
            else if (error == HttpRequestError.SecureConnectionError)
            {
                code = 15L;
            }
            else if (error == HttpRequestError.ResponseEnded && ex.InnerException is OperationCanceledException)
            {
                code = 13L;
            }
            else if (error == HttpRequestError.ConfigurationLimitExceeded)
            {
                code = 17L;
            }
            else if (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized || ex.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                code = 19L;
            }
            else if (ex.StatusCode == System.Net.HttpStatusCode.NotFound || ex.StatusCode == System.Net.HttpStatusCode.Gone || ex.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                code = 16L;
            }
            else if (ex.StatusCode == System.Net.HttpStatusCode.TooManyRequests || ex.StatusCode == System.Net.HttpStatusCode.RequestTimeout || ex.StatusCode == System.Net.HttpStatusCode.BadGateway || ex.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable || ex.StatusCode == System.Net.HttpStatusCode.GatewayTimeout)
            {
                code = 18L;
            }
            else if (ex.StatusCode is (System.Net.HttpStatusCode)520 or (System.Net.HttpStatusCode)521 or (System.Net.HttpStatusCode)522 or (System.Net.HttpStatusCode)524)
            {
                code = 18L;
            }
            // The message is two labels around the chosen code; for example, a 503 response has a
            // status, so it skips the Unknown branch and ends as code 18.
            throw new PlayerException(FieldLabels.Ge() + code + FieldLabels.Gf());
        }
    }

    public static JsonElement GetPropertyOrDefault(JsonElement element, string propertyName)
    {
        JsonElement value;
        // TryGetProperty throws on non-objects, so the kind is tested first; the default element
        // returned has ValueKind Undefined.
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out value))
        {
            return value;
        }
        return default(JsonElement);
    }

    public static IEnumerable<JsonElement> GetArrayItems(JsonElement element, string? name = null)
    {
        if (name != null)
        {
            element = GetPropertyOrDefault(element, name);
        }
        if (element.ValueKind != JsonValueKind.Array)
        {
            return Enumerable.Empty<JsonElement>();
        }
        // Enumeration is lazy and reads from the owning JsonDocument, which must not be disposed
        // until callers finish.
        return element.EnumerateArray();
    }

    public static string GetTrimmedString(JsonElement element, string propertyName, int maxLength = 240)
    {
        JsonElement value = GetPropertyOrDefault(element, propertyName);
        string text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? FieldLabels.aI(),
            JsonValueKind.Number => value.GetRawText(),
            _ => FieldLabels.aI(),
        };
        // Cut before trimming: with maxLength 3, "  abc" becomes "  a" and then "a". Numbers keep
        // their raw JSON text, so 1e3 stays "1e3".
        return text.Substring(0, Math.Min(maxLength, text.Length)).Trim();
    }

    public static long GetPositiveLong(JsonElement element, string propertyName)
    {
        long value;
        // Twenty characters fit any long with its sign. "0042" gives 42, while "-5", "12.5" or an
        // overflowing value give 0, so 0 also stands for missing or invalid.
        if (!long.TryParse(GetTrimmedString(element, propertyName, 20), out value) || value <= 0)
        {
            return 0L;
        }
        return value;
    }

    public static string GetStringValue(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.String)
        {
            // Unlike GetTrimmedString, numbers are not converted and nothing is trimmed or
            // shortened.
            return FieldLabels.aI();
        }
        return element.GetString() ?? FieldLabels.aI();
    }

    public static bool GetFlag(JsonElement element, string propertyName)
    {
        bool flag = GetPropertyOrDefault(element, propertyName).ValueKind == JsonValueKind.True;
        if (!flag)
        {
            // Strings and numbers are compared as text, cut to 12 characters and lowercased with
            // the invariant culture.
            string text = GetTrimmedString(element, propertyName, 12).ToLowerInvariant();
            flag = text == FieldLabels.bD() || text == FieldLabels.bd() || text == FieldLabels.bE() || text == FieldLabels.be() || text == FieldLabels.v() || text == FieldLabels.bF();
        }
        return flag;
    }

    public static Uri? ParseArtworkUri(string value, SourceSession? session = null)
    {
        if (value.Length == 0)
        {
            return null;
        }
        if (value.StartsWith(FieldLabels.bf(), StringComparison.Ordinal))
        {
            value = FieldLabels.bG() + value;
        }
        bool valid = Uri.TryCreate(value, UriKind.Absolute, out Uri? result);
        if (valid)
        {
            string scheme = result!.Scheme;
            // An absolute URI passes only with one of these two schemes; anything else falls
            // through to the relative-path branch.
            valid = scheme == FieldLabels.af() || scheme == FieldLabels.aG();
        }
        if (!valid)
        {
            // Without a session, a value that failed above is rejected; with a session, only
            // values starting with '/' are resolved against session.Server.
            if (session == null || !value.StartsWith('/') || !Uri.TryCreate(session.Server, value, out result))
            {
                return null;
            }
        }
        // Without a session, the URI must be publicly routable and use the aG() scheme; with a
        // session, AllowsArtwork decides, so resolved relative paths are checked too.
        if (result == null || (session == null ? (!SourceSession.IsPubliclyRoutable(result) || result.Scheme != FieldLabels.aG()) : !session.AllowsArtwork(result)))
        {
            return null;
        }
        return result;
    }
}
