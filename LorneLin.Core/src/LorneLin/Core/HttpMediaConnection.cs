/*
 * Presents an HTTP media resource as a byte source that can be read forward and, when the server
 * allows, seeked, by sending ranged requests through a session. Connect opens at offset 0,
 * optionally capped to the first 2 MiB, and from that first reply learns the total length and
 * whether seeking is possible. Later reads and seeks reopen the last resolved address at the
 * current position when the body is missing or the current range is used up. Every reply is
 * checked so that its range and total length match what was asked for and what was learned first.
 * Two linked cancellation sources are shared: one stops everything, and the other adds a per-read
 * inactivity timeout.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

namespace LorneLin.Core;

public sealed partial class HttpMediaConnection : IDisposable {
    private readonly SourceSession _session;
    private readonly HttpClient _httpClient;
    private readonly Uri _openAt;
    private readonly bool _noRange;
    private readonly CancellationTokenSource _abortCts;
    /// <summary>
    /// Linked to the abort source, so Cancel also stops a pending read; its own timer is armed only
    /// while a read is pending.
    /// </summary>
    private readonly CancellationTokenSource _readCts;
    /// <summary>
    /// Address reported by the session for the last opened reply; reopens go here rather than to
    /// the address passed to Connect.
    /// </summary>
    private Uri _responseUri;
    private HttpResponseMessage? _responseMessage;
    private Stream? _stream;
    private long _position;
    /// <summary>
    /// Exclusive end position of the current body, or null when no end is tracked.
    /// </summary>
    private long? _rangeLimit;
    private bool _disposed;

    /// <summary>
    /// Set only by the first open and only when ranges are used; null when the server reports no
    /// length.
    /// </summary>
    public long? Length { get; private set; }
    public bool CanSeek { get; private set; }

    private HttpMediaConnection(
        SourceSession session,
        HttpClient httpClient,
        Uri openAt,
        bool noRange,
        CancellationToken abortToken) {

        _session = session;
        _httpClient = httpClient;

        _responseUri = _openAt = openAt;
        _noRange = noRange;

        // Both CTS are linked to abortToken to properly chain the cancellation
        _abortCts = CancellationTokenSource.CreateLinkedTokenSource(abortToken);
        _readCts = CancellationTokenSource.CreateLinkedTokenSource(_abortCts.Token);
    }

    /// <summary>
    /// Opens the connection at offset 0 and learns the length. With useDefaultEnd the request asks
    /// for bytes 0-2097151, which is 2 MiB. If anything fails, the connection is disposed before
    /// the exception is rethrown, so the reply and token sources are released.
    /// </summary>
    internal static async Task<HttpMediaConnection> Connect(
        SourceSession session,
        HttpClient httpClient,
        Uri uri,
        bool noRange,
        CancellationToken cancellationToken,
        bool useDefaultEnd) {
        var con = new HttpMediaConnection(
            session,
            httpClient,
            uri,
            noRange,
            cancellationToken);

        try {
            await con.OpenPositionAsync(
                uri,
                0,
                cancellationToken,
                true,
                useDefaultEnd
                    ? 2 * 1024 * 1024 - 1
                    : null)
                .ConfigureAwait(false);
            // Keeps a connection from being returned if cancellation arrived while the open was
            // finishing.
            cancellationToken.ThrowIfCancellationRequested();
            return con;
        }
        catch {
            con.Dispose();
            throw;
        }
    }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer) {
        _abortCts.Token.ThrowIfCancellationRequested();

        // When Length is null the end test never matches, so the end is detected by the stream
        // instead.
        if (buffer.IsEmpty || _position == Length) {
            return 0;
        }

        // We need to (re)open the stream when there is none or the current chunk is exhausted.
        if (CanSeek && (_stream == null || _position == _rangeLimit)) {
            await OpenPositionAsync(_position).ConfigureAwait(false);
        }

        // A connection that can't seek has no way to reopen, so a closed body simply reads as end
        // of data.
        if (_stream == null) {
            return 0;
        }

        // Never read beyond the current range
        if (_rangeLimit is { } rangeLimit) {
            // Example: limit 2097152, position 2097000 and a 4096-byte buffer give a 152-byte
            // read; the cast cannot overflow because the result is at most buffer.Length.
            buffer = buffer[..(int)Math.Min(buffer.Length, rangeLimit - _position)];
        }

        // Cancel after 20 seconds of no data
        _readCts.CancelAfter(TimeSpan.FromSeconds(20));
        try {
            var received = await _stream.ReadAsync(
                    buffer,
                    _readCts.Token)
                .ConfigureAwait(false);

            // When no limit is tracked, a zero-byte read is a normal end of data.
            if (received == 0 && _rangeLimit is { } expectedEnd && _position < expectedEnd) {
                // The body ended before the end of the range
                throw new IOException(XText.StreamEndedEarly);
            }

            _position += received;
            return received;
        }
        finally {
            // Disarm the timeout
            _readCts.CancelAfter(Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Rejects offsets past Length; since CanSeek needs a positive length, Length is known here.
    /// Nothing is sent when the position already matches and a body is open.
    /// </summary>
    public async Task SeekAsync(long offset) {
        _abortCts.Token.ThrowIfCancellationRequested();

        if (!CanSeek || offset < 0 || offset > Length) {
            throw new PlayerException(XText.CannotSeek);
        }

        if (_position != offset || _stream == null) {
            if (Length is { } len && offset == len) {
                // Instead of open the last available range, just fake a
                // clean EOF without any HTTP traffic since we know the
                // file length already.
                CloseBody();
                // The next read then returns 0, because _position equals Length.
                _position = offset;
            }
            else {
                await OpenPositionAsync(offset).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Reopens the resolved address at a byte position, keeping the length learned first.</summary>
    private Task OpenPositionAsync(long position) {
        // Disposes the old reply before the new request is sent.
        CloseBody();
        return OpenPositionAsync(_responseUri, position, _abortCts.Token, false);
    }

    /// <summary>
    /// Sends one request, with no Range header in noRange mode, validates the reply, then installs
    /// its stream, range limit and position. resetLength is true only for the first open from
    /// Connect, which is when Length and CanSeek are set.
    /// </summary>
    private async Task OpenPositionAsync(
        Uri uri,
        long rangeStart,
        CancellationToken cancellationToken,
        bool resetLength,
        long? rangeEnd = null) {

        var (uriOpen, responseMessage, seekable) = await _session
            .FetchMediaResponseAsync(
                _httpClient,
                uri,
                _noRange
                    ? null
                    : new RangeHeaderValue(rangeStart, rangeEnd),
                cancellationToken,
                !resetLength)
            .ConfigureAwait(false);

        try {
            var headers = responseMessage.Content.Headers;
            var contentRange = headers.ContentRange;

            var isPartial = responseMessage.StatusCode == HttpStatusCode.PartialContent;

            if (!_noRange) {
                if (isPartial) {
                    // A 206 reply is accepted only if it uses byte units, starts at the requested
                    // offset, and has a known end and total with the end inside the total. Its
                    // Content-Length must also match the span, e.g. "bytes 0-2097151/10000000"
                    // with 2097152. When not seekable, the range must reach the last byte.
                    if (contentRange?.Unit != "bytes" ||
                        contentRange.From != rangeStart ||
                        contentRange.To is not { } to ||
                        contentRange.Length is not { } len ||
                        to < rangeStart || to >= len ||
                        headers.ContentLength is { } clen && clen != to - rangeStart + 1 ||
                        !seekable && to != len - 1) {

                        throw new PlayerException(XText.InvalidRange);
                    }
                }

                // A 200 reply to a request that starts past 0 would restart the body at byte 0, so
                // it is refused.
                if (rangeStart > 0 && !isPartial) {
                    throw new PlayerException(XText.InvalidRange);
                }
            }

            // Total length of the resource
            var contentLength = isPartial
                ? contentRange?.Length
                : headers.ContentLength;

            // A different total length on a reopen means the resource changed; two unknown lengths
            // count as equal.
            if (!_noRange && !resetLength) {
                if (contentLength != Length) {
                    throw new PlayerException(XText.MediaChanged);
                }
            }

            // Now read the content
            var stream = await responseMessage.Content
                .ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);

            if (resetLength && !_noRange) {
                Length = contentLength;

                // Seeking needs a positive length, the session's seekable flag, and either a 206
                // reply or "Accept-Ranges: bytes".
                CanSeek = (contentLength > 0) &&
                          seekable &&
                          (isPartial || responseMessage.Headers.AcceptRanges.Contains("bytes", StringComparer.OrdinalIgnoreCase));
            }

            // A 200 reply is limited by the total length, which may be null; a 206 reply with
            // "bytes 0-2097151/…" gives 2097152.
            _rangeLimit = _noRange
                ? null
                : !isPartial
                    ? contentLength
                    : contentRange!.To + 1;

            _responseUri = uriOpen;
            _responseMessage = responseMessage;

            _stream = stream;
            _position = rangeStart;
        }
        catch {
            // On any rejection the reply is disposed, leaving the connection without an open body.
            responseMessage.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Cancelling the abort source also cancels the linked read source, so a pending read stops and
    /// later reads and seeks throw.
    /// </summary>
    public void Cancel() {
        _abortCts.Cancel();
    }

    /// <summary>
    /// Keeps _position, so a seekable connection reopens there on its next read.
    /// </summary>
    public void CloseBody() {
        _responseMessage?.Dispose();
        _responseMessage = null;
        _stream = null;
        _rangeLimit = null;
    }

    /// <summary>
    /// The _disposed flag makes repeat calls do nothing; cancelling before closing stops pending
    /// work before the reply is released.
    /// </summary>
    public void Dispose() {
        if (_disposed) {
            return;
        }
        _disposed = true;

        Cancel();
        CloseBody();

        _readCts.Dispose();
        _abortCts.Dispose();
    }
}
