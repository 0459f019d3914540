/*
 * Runs the settings connection test against the playlist server and shows speed, latency and
 * jitter. ConnectionCancel holds the running test's token source, so a second click cancels
 * instead of starting another test. ConnectionTimer runs only while the test does, and
 * FormatConnection renders the result.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Settings: measures the playlist server with one channel's stream (a movie when there are
    /// no channels). A second click cancels, and so do ConnectionTimer's checks while the window
    /// leaves the settings view, loses focus, plays or downloads.
    /// </summary>
    private async void OnConnectionTestClicked(object? sender, RoutedEventArgs e)
    {
        if (ConnectionCancel is { } running)
        {
            running.Cancel();
            return;
        }
        if (_session is not { IsAuthorized: true } session || HasActivePlaybackOrDownload()) return;
        // A live channel is preferred; with neither channels nor movies the click does nothing.
        CatalogItem? item = GetCatalogItems(MediaKind.Live).FirstOrDefault() ?? GetCatalogItems(MediaKind.Movie).FirstOrDefault();
        if (item is null) return;
        // Linked to ShutdownCancel so closing the window also stops the test.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        ConnectionCancel = cancellation;
        var handler = new ConnectionProgressHandler { Owner = this, Cancellation = cancellation };
        ConnectionTestBar.IsVisible = true;
        ConnectionResultText.Text = string.Empty;
        ConnectionTimer.Start();
        try
        {
            ConnectionMeasurement result = await _connectionTest.RunAsync(session, session.Play(item, _local.Preferences.LiveFormat), handler.OnProgress, cancellation.Token);
            ConnectionResultText.Text = FormatConnection(result);
        }
        catch (Exception ex) when (ex is PlayerException or HttpRequestException or OperationCanceledException or System.IO.IOException)
        {
            // A cancelled test ends here too and shows the cancellation message.
            ConnectionResultText.Text = Friendly(ex, ex.Message);
        }
        finally
        {
            ConnectionTimer.Stop();
            ConnectionTestBar.IsVisible = false;
            // The field is cleared only while it still refers to this run's source, which is
            // disposed on return.
            if (ConnectionCancel == cancellation) ConnectionCancel = null;
        }
    }

    /// <summary>
    /// For 12.34 Mbps, 45.6 ms and 3.2 ms jitter this gives "12.3 Mbps · 46 ms ± 3 ms", using
    /// _culture's decimal separator.
    /// </summary>
    private static string FormatConnection(ConnectionMeasurement result) =>
        result.DownloadMbps.ToString("F1", _culture) + " Mbps · " + result.LatencyMs.ToString("F0", _culture) + " ms ± "
        + result.JitterMs.ToString("F0", _culture) + " ms";
}
