using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LorneLin.Core;

namespace LorneLin.Desktop;

/// <summary>
/// Measures the connection to the playlist's server: round trips to the server address, then a
/// timed read of one media stream. Owns its HTTP client, so the window disposes it on close.
/// </summary>
public sealed class ConnectionTest : IDisposable
{
    public const int LatencySamples = 5;
    public static readonly TimeSpan DownloadWindow = TimeSpan.FromSeconds(8);
    public const long DownloadLimit = 64L << 20;

    readonly HttpClient http;

    public ConnectionTest() : this(X3Transport.Media()) { }

    public ConnectionTest(HttpClient http) => this.http = http;

    public async Task<ConnectionMeasurement> RunAsync(SourceSession session, Uri media, Action<ConnectionProgress>? progress, CancellationToken token)
    {
        session.EnsureAuthorized();
        progress?.Invoke(new ConnectionProgress(false, 0));
        var latencies = new List<double>(LatencySamples);
        for (int i = 0; i < LatencySamples; i++)
        {
            long started = Stopwatch.GetTimestamp();
            using (var request = new HttpRequestMessage(HttpMethod.Head, session.Server))
            using (await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)) { }
            // Any answer counts: only the round trip is timed, not the status.
            latencies.Add(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }

        var samples = new List<ConnectionSample>();
        using var connection = await session.OpenMediaAsync(http, media, true, token);
        byte[] buffer = new byte[64 * 1024];
        long total = 0;
        long begin = Stopwatch.GetTimestamp(), last = begin;
        while (total < DownloadLimit && Stopwatch.GetElapsedTime(begin) < DownloadWindow)
        {
            token.ThrowIfCancellationRequested();
            int read = await connection.ReadAsync(buffer);
            if (read == 0) break;
            long now = Stopwatch.GetTimestamp();
            samples.Add(new ConnectionSample(read, Stopwatch.GetElapsedTime(last, now).TotalMilliseconds));
            last = now;
            total += read;
            progress?.Invoke(new ConnectionProgress(true, total));
        }
        return Measure(latencies, samples);
    }

    /// <summary>
    /// Throughput over all samples in megabits per second, mean latency, and jitter as the mean
    /// change between consecutive round trips.
    /// </summary>
    public static ConnectionMeasurement Measure(IReadOnlyList<double> latencies, IReadOnlyList<ConnectionSample> samples)
    {
        long bytes = samples.Sum(sample => sample.Bytes);
        double seconds = samples.Sum(sample => sample.Milliseconds) / 1000.0;
        double mbps = seconds > 0 ? bytes * 8 / seconds / 1e6 : 0;
        double latency = latencies.Count > 0 ? latencies.Average() : 0;
        double jitter = latencies.Count > 1 ? latencies.Zip(latencies.Skip(1), (a, b) => Math.Abs(b - a)).Average() : 0;
        return new ConnectionMeasurement(mbps, latency, jitter, bytes, seconds, samples.Count);
    }

    public void Dispose() => http.Dispose();
}
