/*
 * Handles user actions on the main window: opening a trailer, cancelling downloads before a
 * restart, starting playback of downloaded files, catalog titles, live channels and the next
 * episode, and refreshing the storage panel. Playback paths get a stream from the current session
 * and pass it, with a bookmark key, to StartPlaybackCoreAsync or StartPlaybackAsync. Failures
 * become status text instead of propagating. Several methods capture _session or the section token
 * before awaiting and check it again afterwards, so a result that arrives after the user has moved
 * on is dropped. IsStartingNextEpisode and _readingStorage stop overlapping runs.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using App.Resources;
using LorneLin.Core;
namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private async void PlayPreviewTrailerAsync()
    {
        // Returns silently when nothing is selected, the button is disabled, local rules forbid
        // adult content flagged on either the item or its details, or the store policy is on and
        // no trailer link is known yet.
        if (SelectedItem is not CatalogItem item || SelectedDetails is not TitleDetails detail || SectionCancel is null
            || !TrailerButton.IsEnabled || !_local.Allows(item.Adult || detail.Adult)
            || (StoreContentPolicy.Enabled && detail.Trailer is null)) return;
        var session = _session;
        if (session is null || !CanLookupPublicly(session, item, detail)) { Status(Received.PreviewNoLongerAvailable); return; }
        var sectionToken = SectionCancel.Token;
        // LookupTitle is used for the search text when it is non-empty; otherwise the display
        // title is used.
        var searchTitle = item.LookupTitle.Length > 0 ? item.LookupTitle : item.Title;
        Uri? preview = detail.Trailer;
        // The remote lookup runs only when no trailer is cached and the button does not already
        // read WatchPreview. A failed lookup sets that text, so a second click skips the lookup
        // and opens the search-page fallback below.
        if (preview is null && !Equals(TrailerButton.Content, Received.WatchPreview))
        {
            TrailerButton.IsEnabled = false;
            TrailerButton.Content = Received.Loading;
            // The linked source stops the lookup when the section is cancelled or after eight
            // seconds, whichever comes first.
            using var previewSearch = CancellationTokenSource.CreateLinkedTokenSource(sectionToken);
            previewSearch.CancelAfter(TimeSpan.FromSeconds(8));
            try
            {
                preview = await _portal.TrailerAsync(item, detail, previewSearch.Token);
            }
            catch (Exception error) when (error is HttpRequestException or IOException or JsonException
                or OperationCanceledException or PlayerException)
            {
            }
            // If the section changed while waiting, the button is left as it is, because it now
            // belongs to another selection.
            if (sectionToken.IsCancellationRequested) return;
            TrailerButton.IsEnabled = true;
            // A found link is written into the details and the cache, so later clicks skip the
            // lookup.
            if (preview is not null && SelectedDetails is not null) { SelectedDetails = SelectedDetails with { Trailer = preview }; CacheDetails(item, SelectedDetails); }
            TrailerButton.Content = preview is null ? Received.WatchPreview : Received.PreviewTilde;
            if (preview is null) { Status(Received.PreviewNotFound); return; }
        }
        if (sectionToken.IsCancellationRequested) return;
        // Example: title "Heat" with year "1995" becomes the escaped query "Heat 1995 trailer
        // official". The year is added only when it has four characters and is not already in the
        // title.
        preview ??= new Uri("https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(searchTitle
            + (detail.Year.Length == 4 && !searchTitle.Contains(detail.Year, StringComparison.Ordinal) ? Received.Space + detail.Year : Received.Empty)
            + " " + Received.Trailer + Received.Space + Received.Official));
        // The link is opened only if the session's AllowsArtwork accepts it; otherwise the method
        // returns without a message.
        if (!session.AllowsArtwork(preview)) return;
        try { await TopLevel.GetTopLevel(this)!.Launcher.LaunchUriAsync(preview); }
        catch (Exception) { Status(Received.PreviewNotStarted); }
    }

    /// <summary>
    /// Cancels the smart-download run and every unfinished download, marks each one failed, then
    /// waits only for those that expose a Completion source.
    /// </summary>
    private async Task PrepareApplicationRestartAsync()
    {
        SmartDownloadCancel?.Cancel();
        var drains = new List<Task>();
        foreach (var download in Downloads.Where(download => !download.Finished))
        {
            download.Failed = true;
            download.Note = Received.CancellingBeforeRestart;
            download.Request?.Cancel();
            if (download.Completion is not null) drains.Add(download.Completion.Task);
        }
        // A faulted or cancelled completion makes this await throw to the caller.
        await Task.WhenAll(drains);
    }

    private async void PlayDownloadedTitleAsync()
    {
        if (DownloadedList.SelectedItem is not DownloadedTitle entry || !_local.Allows(entry.Adult)) return;
        // A null path means the downloaded file can no longer be found locally.
        var file = _offline.LocalPath(entry);
        if (file is null) { Status(Received.DownloadUnavailable); return; }
        try { await StartPlaybackAsync(entry.Title, new Uri(file), entry.Id, false); }
        catch (Exception error) { Status(Friendly(error, Received.CouldNotPlay)); }
    }

    private async void PlayNextRecentChannelAsync() { var item = FindNextRecentChannel(); if (item is not null) await PlayLiveChannelAsync(item, false); }

    /// <summary>
    /// Wraps the Task-returning method so it can be called where a void method is needed.
    /// </summary>
    private async void PlayNextEpisode() { await PlayNextEpisodeAsync(); }

    private async Task PlayNextEpisodeAsync()
    {
        // IsStartingNextEpisode is the re-entry guard. It is set before the first await and cleared in
        // finally.
        if (IsStartingNextEpisode || FindNextEpisode() is not { } episode || NextEpisodeSeries is not { } item
            || NextEpisodeSession is not { } session) return;
        IsStartingNextEpisode = true;
        // The countdown is stopped and the buttons are refreshed so they reflect the start already
        // in progress.
        StopNextEpisodeCountdown();
        UpdateNextEpisodeButtons();
        try
        {
            try
            {
                var stream = session.Play(item, _local.Preferences.LiveFormat, episode);
                if (SeasonCombo.ItemsSource is SeasonGroup[] seasons)
                {
                    var season = seasons.FirstOrDefault(group => group.Number == episode.Season);
                    if (season is not null)
                    {
                        // The flag is raised only around this assignment, marking the season
                        // change as made by this code rather than by the user.
                        IsSettingSeason = true;
                        SeasonCombo.SelectedItem = season;
                        IsSettingSeason = false;
                        // Passes the episode id along with the season, so the list opens on the
                        // episode being started.
                        ShowSeason(season, episode.Id);
                    }
                }
                // Keeps the adult flag of the bookmark being replaced, or false when there is
                // none.
                var bookmark = CreateBookmark(session.ProfileId, item, episode, _playbackBookmark?.Adult ?? false);
                await StartPlaybackCoreAsync(item.Title + Received.TitleSeparator + episode.Label, stream, bookmark.StorageKey(),
                    false, false, 0L, bookmark, null, true);
            }
            catch (Exception error)
            {
                // The error is shown only if the session is unchanged; otherwise it is discarded.
                if (session == _session) ResetPlaybackView(Friendly(error, Received.NextEpisodeFailed), false);
            }
        }
        finally
        {
            // Cleared in finally so a failed start does not block later attempts.
            IsStartingNextEpisode = false;
            UpdateNextEpisodeButtons();
        }
    }

    private async Task PlayCatalogItemAsync(CatalogItem item, Episode? episode, long? startOffset = null)
    {
        var session = _session;
        // Adult content is checked against both the item and the selected details, where a null
        // details value counts as not adult.
        if (session is null || !_local.Allows(item.Adult || (SelectedDetails?.Adult ?? false))) return;
        try
        {
            var stream = session.Play(item, _local.Preferences.LiveFormat, episode);
            var bookmark = CreateBookmark(session.ProfileId, item, episode, SelectedDetails?.Adult ?? false);
            // Episodes are titled as the series title, the separator, then the episode label.
            var title = episode is null ? item.Title : item.Title + Received.TitleSeparator + episode.Label;
            // startOffset is passed on unchanged, so it stays null when the caller gives no resume
            // point.
            await StartPlaybackCoreAsync(title, stream, bookmark.StorageKey(), false, false, startOffset, bookmark, null, false);
        }
        catch (Exception error) { Status(Friendly(error, Received.TitleCouldNotPlay)); }
    }

    /// <summary>
    /// Same path as PlayNextRecentChannelAsync, but passes true where that method passes false.
    /// </summary>
    private async void ReplayLiveChannel() { var item = LiveChannel; if (item is not null) await PlayLiveChannelAsync(item, true); }

    private async Task RefreshStorageAsync()
    {
        // Runs only while the storage view is shown, no read is in progress, and shutdown has not
        // begun.
        if (CurrentView != Received.StorageSection || _readingStorage || ShutdownCancel.IsCancellationRequested) return;
        _readingStorage = true;
        StorageRefreshButton.IsEnabled = false;
        try
        {
            // Waits for pending download cleanup so the sizes are read after any deletions.
            await DownloadCleanupTask;
            // Disk reading runs on the thread pool; a null snapshot means it could not be read.
            var snapshot = await Task.Run(ReadDownloadStorage);
            // Shutdown may have started during the read, so controls are not touched then.
            if (ShutdownCancel.IsCancellationRequested) return;
            StorageGrid.IsVisible = StorageUsedBar.IsVisible = snapshot is not null;
            StorageReserveText.IsVisible = snapshot?.BelowRecommendedReserve ?? false;
            if (snapshot is null)
            {
                StorageAvailableText.Text = Received.StorageUnreadable;
                return;
            }
            StorageTotalText.Text = FormatByteSize(snapshot.TotalBytes);
            StorageUsedText.Text = FormatByteSize(snapshot.UsedBytes);
            StorageFreeText.Text = FormatByteSize(snapshot.FreeBytes);
            // Prefixes "at least " while download sizes are still incomplete.
            StorageDownloadsText.Text = (snapshot.DownloadSizeComplete ? Received.Empty : Received.AtLeast) + FormatByteSize(snapshot.DownloadBytes);
            StorageUsedBar.Value = snapshot.UsedPercent;
            // Example: AvailablePercent 42.6 with format "0" gives "43% free". When usable bytes
            // differ from free bytes, " (X usable)" is appended, and the counting note follows if
            // the sizes are incomplete.
            StorageAvailableText.Text = Received.AvailablePrefix + snapshot.AvailablePercent.ToString(Received.PercentFormat, _culture) + Received.AvailableSuffix
                + (snapshot.AvailableBytes != snapshot.FreeBytes ? Received.UsableOpen + FormatByteSize(snapshot.AvailableBytes) + Received.UsableClose : Received.Empty)
                + (snapshot.DownloadSizeComplete ? Received.Empty : Received.SizeStillCounting);
            // Always set; whether it shows depends on the visibility set earlier.
            StorageReserveText.Text = Received.BelowReserve;
        }
        finally
        {
            // Runs on the early return for an unreadable snapshot as well, so the button is
            // re-enabled in every case.
            _readingStorage = false;
            StorageRefreshButton.IsEnabled = true;
        }
    }
}

/// <summary>
/// Plain texts of the trailer, restart, downloaded-title, next-episode and storage actions. The
/// storage section is the downloads view, so it is the same value ShowView receives for it.
/// </summary>
static class Received
{
    public const string Empty = "";
    public const string Space = " ";
    public const string TitleSeparator = " · ";
    public const string Loading = "Loading…";
    public const string WatchPreview = "Watch trailer";
    public const string PreviewTilde = "Trailer ~";
    public const string PreviewNoLongerAvailable = "The trailer is no longer available.";
    public const string PreviewNotFound = "No trailer was found.";
    public const string PreviewNotStarted = "The trailer could not be opened.";
    public const string Trailer = "trailer";
    public const string Official = "official";
    public const string CancellingBeforeRestart = "Cancelled for the restart.";
    public const string DownloadUnavailable = "The downloaded file is no longer available.";
    public const string CouldNotPlay = "The download could not be played.";
    public const string TitleCouldNotPlay = "The title could not be played.";
    public const string NextEpisodeFailed = "The next episode could not be played.";
    /// <summary>
    /// Computed on each access and compared with CurrentView to decide whether the storage refresh
    /// runs.
    /// </summary>
    public static string StorageSection => StringTable.GetString110();
    public const string StorageUnreadable = "The storage could not be read.";
    public const string AtLeast = "at least ";
    /// <summary>
    /// Empty, so the available line starts directly with the percentage.
    /// </summary>
    public const string AvailablePrefix = "";
    public const string PercentFormat = "0";
    public const string AvailableSuffix = "% free";
    public const string UsableOpen = " (";
    public const string UsableClose = " usable)";
    public const string SizeStillCounting = " · downloads still being counted";
    public const string BelowReserve = "Free space is below the recommended reserve.";
}
