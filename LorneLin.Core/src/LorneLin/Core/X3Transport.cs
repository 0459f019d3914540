/*
 * Creates HttpClient instances for three kinds of traffic, each with redirects disabled and the
 * same User-Agent built from the edition version and id. The portal client keeps cookies and a
 * fixed base address, the provider client decompresses responses, and the media client bounds
 * connection setup.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using Common;
namespace LorneLin.Core;
public sealed record ConnectionSample(long Bytes, double Milliseconds);
public sealed record ConnectionMeasurement(double DownloadMbps, double LatencyMs, double JitterMs, long Bytes, double Seconds, int Samples);
public sealed record ConnectionProgress(bool Download, long Bytes);
public class PlayerException : Exception
{
    public PlayerException(string message) : base(message) { }
}
public static class X3Transport
{
    public static HttpClient Portal() => Http(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }, 48, new Uri(FieldLabels.BE()));
    public static HttpClient Provider(int timeoutSeconds = 25) => Http(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.All }, timeoutSeconds, null);
    /// <summary>
    /// Setting MaxResponseDrainSize to 0 means the handler does not read leftover response bytes
    /// when a response is released early. ConnectTimeout limits connection setup to 12 seconds
    /// within the 20-second overall timeout.
    /// </summary>
    public static HttpClient Media() => Http(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, MaxResponseDrainSize = 0, ConnectTimeout = TimeSpan.FromSeconds(12) }, 20);

    private static HttpClient Http(HttpMessageHandler handler, int seconds, Uri? address = null)
    {
        HttpClient client = new(handler) { Timeout = TimeSpan.FromSeconds(seconds) };
        if (address is not null) client.BaseAddress = address;
        // ParseAdd throws if the assembled text is not a valid User-Agent value.
        client.DefaultRequestHeaders.UserAgent.ParseAdd(FieldLabels.Be() + DesktopEdition.Version + FieldLabels.BF() + DesktopEdition.Id + FieldLabels.Bf());
        return client;
    }
}
