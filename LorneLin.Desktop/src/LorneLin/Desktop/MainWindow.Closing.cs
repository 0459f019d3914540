/*
 * Runs the window's shutdown and several detail, clipboard and download handlers. The closing
 * handler cancels the first close request, awaits ShutdownAsync once, then sets IsShutdownComplete
 * and calls Close() again so that second request passes straight through. ShutdownCancel,
 * _session, SelectedDetails and PlayerGeneration are shared state: the async methods recheck them
 * after each await and stop or skip work when shutdown started, the session changed or a newer
 * playback began. Title details are shown at once, then enriched with public metadata and cast
 * photos, and cached.
 */
using App.Core;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window {
    /// <summary>
    /// The event cannot wait for async work, so the first close is always cancelled and the real
    /// close happens later through the Close() in finally.
    /// </summary>
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e) {
        if (IsShutdownComplete) {
            return;
        }

        // A user closing the window while in picture-in-picture only leaves that mode;
        // programmatic closes and other close reasons go on to shut down.
        if (IsPictureInPicture && e.CloseReason == WindowCloseReason.WindowClosing && !e.IsProgrammatic) {
            e.Cancel = true;
            Dispatcher.UIThread.Post(ClosePictureInPicture);
            return;
        }

        // Cancelled before the IsShuttingDown check so that close requests arriving during
        // shutdown are swallowed instead of closing the window early.
        e.Cancel = true;
        if (IsShuttingDown) {
            return;
        }

        IsShuttingDown = true;
        try {
            await ShutdownAsync();
        }
        finally {
            // This is set even if ShutdownAsync throws, so the repeated Close() always gets
            // through and the window cannot get stuck open.
            IsShutdownComplete = true;
            Close();
        }
    }

    /// <summary>
    /// The shutdown the closing handler waits for: cancels everything linked to ShutdownCancel,
    /// lets running downloads end (they clean their partial files), stops playback, which saves
    /// its progress, and saves the local state.
    /// </summary>
    private async Task ShutdownAsync() {
        // Timers stop first so no periodic work starts while everything else is being cancelled.
        _authorizationTimer.Stop();
        _updateTimer.Stop();
        _storageTimer.Stop();
        _pairingTimer.Stop();
        ConnectionCancel?.Cancel();
        ShutdownCancel.Cancel();
        // Jobs without a Completion source are dropped by OfType, so only running downloads are
        // awaited.
        Task[] downloads = Downloads.Select(job => job.Completion?.Task).OfType<Task>().ToArray();
        await Task.WhenAll(downloads);
        StopPlayer(false);
        // StopPlayer may leave an asynchronous stop in _playerStop; awaiting it lets playback
        // progress be saved before the local state is written.
        if (_playerStop is { } stopping) {
            await stopping;
        }
        SaveLocalState();
    }

    private async Task StopPlayerAndRefreshAsync() {
        StopPlayer(false);
        // Captured so that a playback started while waiting for the stop (a new generation) is not
        // overwritten by this refresh.
        long generation = PlayerGeneration;
        await _playerStop;
        if (generation != PlayerGeneration || ShutdownCancel.IsCancellationRequested) {
            return;
        }

        QueueNextSmartDownloadAsync(false);
        // Continue and Recent lists depend on watch progress, so they are re-rendered only when
        // one of them is showing.
        if (CatalogGrid.IsVisible && !IsFilmography && ActiveLibraryFilter is LibraryFilter.Continue or LibraryFilter.Recent) {
            RenderCatalog(false);
        }
        if (DetailPanelBorder.IsVisible) {
            UpdateEpisodeDetails();
        }
        ShowViewStatus();
    }

    /// <summary>
    /// The linked token source gives sign-out 3 seconds; network, timeout and disposal errors are
    /// ignored so the client is always disposed.
    /// </summary>
    private static async Task SignOutAndDisposeAsync(X3Portal portal, HttpClient client) {
        CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(3));
        try {
            await portal.SignOutAsync(cancellation.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or OperationCanceledException or ObjectDisposedException
        ) { }
        finally {
            client.Dispose();
            cancellation.Dispose();
        }
    }

    private async Task CompleteTitleDetailsAsync(
        SourceSession session,
        CatalogItem item,
        TitleDetails details,
        CancellationToken ct
    ) {
        ShowTitleDetails(session, details, ct);
        if (!CanLookupPublicly(session, item, details)) {
            return;
        }
        // && binds tighter than ||: return if checked under 3 minutes ago, or if there is a plot
        // and a non-empty cast where every member has a photo. A check 1 minute old returns even
        // with no plot.
        if (DateTimeOffset.UtcNow - details.MetadataCheckedAt < TimeSpan.FromMinutes(3) ||
            details.Plot.Length > 0 && details.Cast.Length != 0 && details.Cast.All(member => member.Photo is not null)) {
            return;
        }

        CastStatusText.Text = StringTable.CachedText1188();
        CastStatusText.IsVisible = true;
        if (details.Plot.Length == 0) {
            PlotText.Text = StringTable.CachedText1189();
        }

        using CancellationTokenSource lookup = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The lookup ends when ct is cancelled or after 27 seconds, whichever comes first.
        lookup.CancelAfter(TimeSpan.FromSeconds(27));
        try {
            // Public metadata is fetched only when plot or cast is empty; photo gaps alone go
            // straight to the portal step.
            if (details.Plot.Length == 0 || details.Cast.Length == 0) {
                details = await PublicMetadataClient.CompleteAsync(item, details, lookup.Token);
            }
            // The intermediate result is shown and cached before the portal call so the user sees
            // the new plot while photos load.
            if (!ct.IsCancellationRequested && details.Cast.Any(member => member.Photo is null)) {
                details = details with { Trailer = details.Trailer ?? SelectedDetails?.Trailer };
                SelectedDetails = details;
                CacheDetails(item, details);
                ShowTitleDetails(session, details, ct);
                CastMember[] members = await _portal.CastAsync(item, details, lookup.Token);
                // Members keep an existing photo; others take the portal entry whose folded name
                // matches, or stay unchanged when none matches.
                details = details with {
                    Cast = details.Cast.Select(member => member.Photo is not null
                        ? member
                        : members.FirstOrDefault(found =>
                            CatalogRules.Fold(found.Name) == CatalogRules.Fold(member.Name)) ?? member).ToArray()
                };
            }
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or JsonException or OperationCanceledException or PlayerException
        ) { }

        // Only the caller's token stops here; a 27-second lookup timeout still falls through and
        // stores whatever was gathered.
        if (ct.IsCancellationRequested) {
            return;
        }

        // Stamped even after a failed lookup, so the 3-minute guard above also holds back retries
        // of failures.
        details = details with {
            MetadataCheckedAt = DateTimeOffset.UtcNow,
            Trailer = details.Trailer ?? SelectedDetails?.Trailer
        };
        SelectedDetails = details;
        CacheDetails(item, details);
        ShowTitleDetails(session, details, ct);
    }

    private async void OnCopyDeviceIdClick(object? sender, RoutedEventArgs e) {
        if (_device is null || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) {
            return;
        }
        try {
            // The copied text joins table strings with the device's Mac and Key.
            await clipboard.SetTextAsync($"{StringTable.CachedText1190()}{_device.Mac}{StringTable.CachedString953()}{_device.Key}");
            CopyStatusText.Text = StringTable.CachedText1191();
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or System.Runtime.InteropServices.COMException
        ) {
            // Clipboard failures are reported in the status text rather than thrown from the async
            // void handler.
            CopyStatusText.Text = StringTable.CachedText1192();
        }
    }

    private async void OnCopyDiagnosticsClick(object? sender, RoutedEventArgs e) {
        string diagnostics = $"{DesktopEdition.Label}{Environment.NewLine}{PlaybackTelemetry.Summary()}";
        try {
            // Without a clipboard, or on any failure below, the diagnostics are shown in the
            // status line instead.
            if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) {
                Status(diagnostics);
                return;
            }
            await clipboard.SetTextAsync(diagnostics);
            Status(StringTable.CachedText1193());
        }
        catch (Exception) {
            Status(diagnostics);
        }
    }

    private async void QueueSelectedDownload() {
        if (_session is not { } session || SelectedItem is not { } item || SelectedDetails is not { } details) {
            return;
        }

        Episode? episode = SelectedEpisode();
        // A non-null restriction is shown in a dialog and no job is created.
        string? blocker = OfflineLibrary.Restriction(item, details, episode);
        if (blocker is not null) {
            await ShowConfirmationAsync(
                StringTable.CachedText1194(),
                item.Title + StringTable.CachedText1195() + blocker,
                StringTable.CachedText1196(),
                null,
                false);
            return;
        }
        // Adult flags from both the catalog item and its details are checked by the local
        // settings.
        if (!_local.Allows(item.Adult || details.Adult)) {
            return;
        }
        // An existing failed job is requeued; any other existing job is left alone so the same
        // selection is never queued twice.
        if (FindSelectedDownload() is { } existing) {
            if (existing.Failed) {
                RequeueDownload(existing);
            }
            return;
        }
        RequeueDownload(new DownloadJob(session, item, details, episode));
    }

    /// <summary>
    /// Each failed condition throws PlayerException with its own message.
    /// </summary>
    private async Task EnsureDownloadAllowedAsync(
        SourceSession sessionForJob,
        long requiredBytes,
        CancellationToken ct
    ) {
        ct.ThrowIfCancellationRequested();
        if (!_local.Preferences.SmartDownloads) {
            throw new PlayerException(StringTable.GetString359());
        }
        if (!ReferenceEquals(sessionForJob, _session)) {
            throw new PlayerException(StringTable.CachedText1197());
        }
        sessionForJob.EnsureAuthorized();
        if (IsUpdateDownloading) {
            throw new PlayerException(StringTable.CachedText1198());
        }
        // The disk probe and storage read run off the UI thread and honour ct.
        if (!await Task.Run(DiskProbe.IsReady, ct)) {
            throw new PlayerException(StringTable.CachedText1199());
        }

        DownloadStorageSnapshot? storage = await Task.Run(ReadDownloadStorageForPanel, ct);
        // Missing storage data counts as no space.
        if (storage is null || !SmartDownloads.HasSpace(
                storage.TotalBytes, storage.AvailableBytes, requiredBytes)) {
            throw new PlayerException(StringTable.CachedText1200());
        }

        // Rechecked because preferences, the session or an update download may have changed during
        // the awaits; this time it throws as cancellation rather than as an error.
        ct.ThrowIfCancellationRequested();
        if (IsUpdateDownloading || !_local.Preferences.SmartDownloads || !ReferenceEquals(sessionForJob, _session)) {
            throw new OperationCanceledException(ct);
        }
    }

    private async void OnCastMemberClick(object? sender, RoutedEventArgs e) {
        if (sender is not Button { Tag: CastMember member } || _session is not { IsAuthorized: true } session ||
            !DetailOverlayGrid.IsVisible) {
            return;
        }

        // Clicking the person whose filmography is already open closes it instead of reloading.
        if (CurrentFilmography is { } active && CatalogRules.Fold(active.Name) == CatalogRules.Fold(member.Name)) {
            OnDetailCloseClick(sender, e);
            return;
        }

        FilmographyState filmography = new(member.Name);
        // Set before loading so that a later click, which replaces CurrentFilmography, and the
        // check above see the current person.
        CurrentFilmography = filmography;
        ShowView(StringTable.GetString112());
        await LoadFilmographyAsync(filmography, session, false);
    }
}
