/*
 * Filters and orders catalog items for the active library filter, and tracks saved progress,
 * favorites and recent plays per profile. It also drives the season and episode pickers, and on
 * Linux keeps a separate video window aligned with the main window and restores the normal window
 * placement after fullscreen. It also handles live-channel state and refreshes the programme
 * guide. SavedProgress is cleared in FilterCatalog, and in the Continue branch it is read after
 * MarkResumePoints. IsSettingSeason stops season changes from re-entering, and queued flags let
 * bursts of layout, move and resize events post only one dispatcher pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App.Resources;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using LorneLin.Core;

namespace LorneLin.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// With no session, the items come back unfiltered and unsorted. Recent and Continue return
    /// their own order and ignore the sort combo. Favorites narrows the items first and then falls
    /// through to the sort below.
    /// </summary>
    private IEnumerable<CatalogItem> FilterCatalog(IEnumerable<CatalogItem> items)
    {
        // Cleared on every call, so only the Continue branch leaves SavedProgress filled. Any
        // other filter leaves it empty.
        SavedProgress.Clear();
        var session = _session;
        if (session is null) return items;
        var library = _local.Library(session.ProfileId);
        if (ActiveLibraryFilter == LibraryFilter.Recent)
        {
            // DistinctBy keeps the first item for each key, since ToDictionary throws on a
            // duplicate key. The recent lists hold plain item keys (RememberRecentPlay,
            // FindNextRecentChannel), so the items are keyed the same way.
            var current = items.DistinctBy(item => item.Key)
                .ToDictionary(item => item.Key, StringComparer.Ordinal);
            // The result follows the order of the profile's recent list. A recent key with no
            // matching item in the current list is skipped, not returned as null.
            return library.Recent(CurrentKind).Where(current.ContainsKey).Select(key => current[key]);
        }
        if (ActiveLibraryFilter == LibraryFilter.Continue)
        {
            // Materialized because MarkResumePoints walks the items and the Where below walks them
            // again.
            var all = items.ToArray();
            MarkResumePoints(session.ProfileId, all);
            // The newest progress comes first. For example, an item updated today sorts ahead of
            // one updated last week.
            return all.Where(v => SavedProgress.ContainsKey(v.Key))
                .OrderByDescending(v => SavedProgress[v.Key].UpdatedAt);
        }
        if (ActiveLibraryFilter == LibraryFilter.Favorites)
            items = items.Where(v => library.Favorites.Contains(v.Key));
        // Index 1 sorts by title with the language comparer, and index 2 puts the newest AddedAt
        // first. Any other index, including 0 or -1, keeps the incoming order.
        return SortOrderCombo.SelectedIndex switch
        {
            1 => items.OrderBy(v => v.Title, _languageComparer),
            2 => items.OrderByDescending(v => v.AddedAt),
            _ => items
        };
    }

    /// <summary>
    /// Collects the profile's usable progress points and then offers each movie, and each episode
    /// of a series with cached and allowed details, to RestoreBookmark. A series missing from
    /// _knownDetails gets no episode bookmarks.
    /// </summary>
    private void MarkResumePoints(string profileId, CatalogItem[] items)
    {
        // Assigned field by field with no constructor, so ProgressIndex is a struct. It is passed
        // by ref so the helpers' changes land in this local.
        ProgressIndex progressPoints;
        progressPoints.ProgressPoints = new Dictionary<string, ProgressPoint>(StringComparer.Ordinal);
        progressPoints.ProfileId = profileId;
        foreach (var (key, point) in _local.Preferences.Progress)
        {
            // Points under 10000 ms (10 s) are ignored. A point at 9999 is skipped and one at
            // 10000 is kept. UpdateEpisodeDetails uses the same threshold.
            if (point.Milliseconds < 10000L) continue;
            if (point.Bookmark is { } bookmark)
            {
                // A bookmarked point counts only for this profile and only when its adult flag is
                // allowed. A point without a bookmark is kept under its raw key.
                if (bookmark.ProfileId == profileId && _local.Allows(bookmark.Adult)) RestoreBookmarkIfNewer(bookmark, point, ref progressPoints);
            }
            else progressPoints.ProgressPoints[key] = point;
        }
        if (progressPoints.ProgressPoints.Count == 0) return;

        foreach (var item in items)
        {
            // A movie's bookmark has no episode id, season or number and is not adult.
            if (item.Kind == MediaKind.Movie)
                RestoreBookmark(new PlaybackBookmark(profileId, item.Key, null, null, null, false), ref progressPoints);
            else if (_knownDetails.TryGetValue(item.Key, out var details) && _local.Allows(details.Adult))
                foreach (var episode in details.Episodes)
                    RestoreBookmark(CreateBookmark(profileId, item, episode), ref progressPoints);
        }
    }
    /// <summary>
    /// The bookmark is adult when either the item or expectedAdult says so. A null episode leaves
    /// all three episode fields null, as for movies.
    /// </summary>
    private static PlaybackBookmark CreateBookmark(string profileId, CatalogItem item, Episode? episode, bool expectedAdult = false) =>
        new(profileId, item.Key, episode?.Id, episode?.Season, episode?.Number, item.Adult || expectedAdult);
    private bool IsFavorite(CatalogItem item) => CurrentLibrary?.Favorites.Contains(item.Key) ?? false;
    private void UpdateFavoriteButton(Button button, CatalogItem item)
    {
        var favorite = IsFavorite(item);
        var label = favorite ? StringTable.GetString244() : StringTable.GetString243();
        // The detail button shows the label itself, while other buttons show a separate pair of
        // strings. The accessible name and the tooltip always use the label.
        button.Content = button == DetailFavoriteButton ? label : favorite ? StringTable.GetString246() : StringTable.GetString245();
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
    }
    private void OnFavoriteClick(object? sender, RoutedEventArgs e)
    {
        var item = SelectedItem;
        var details = SelectedDetails;
        // Needs both an item and its details. The adult check is passed when either one is marked
        // adult.
        if (item is not null && details is not null && _local.Allows(item.Adult || details.Adult))
            ToggleFavorite(item, DetailFavoriteButton);
    }
    private void ToggleFavorite(CatalogItem item, Button button)
    {
        if (CurrentLibrary is not { } library || !_local.Allows(item.Adult)) return;
        // Add returns false when the key is already present, so the key is then removed. After
        // this, added holds the new favorite state.
        var added = library.Favorites.Add(item.Key);
        if (!added) library.Favorites.Remove(item.Key);
        UpdateFavoriteButton(button, item);
        foreach (var card in CatalogCards.Where(c => c.Item.Key == item.Key)) card.IsFavorite = added;
        RestartHomeRenderTimer();
        // Re-renders only under the Favorites filter, so a removed item drops out of the list at
        // once.
        if (!IsFilmography && ActiveLibraryFilter == LibraryFilter.Favorites) RenderCatalog(resetScroll: false);
        Status(added ? StringTable.GetString248() : StringTable.GetString247());
        SaveLocalState();
    }
    private void RememberRecentPlay(MediaKind kind, string targetKey)
    {
        if (_session is not { } session) return;
        try
        {
            // The catalog is re-rendered only when a live channel was newly recorded while the
            // Recent filter is showing.
            if (_local.RememberRecent(session.ProfileId, kind, targetKey) && kind == MediaKind.Live && ActiveLibraryFilter == LibraryFilter.Recent)
                RenderCatalog(resetScroll: false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Status(StringTable.GetString249()); }
    }

    /// <summary>
    /// The key of a category of one kind in the profile's hidden categories.
    /// </summary>
    private static string HiddenCategoryKey(MediaKind kind, string targetKey) => $"{kind}{StringTable.GetString43()}{targetKey}";

    /// <summary>
    /// Hides the episode panel when there are no episodes. Otherwise it groups episodes by season,
    /// in order of first appearance, and picks the season holding selectEpisodeId, or else the
    /// first season.
    /// </summary>
    private void ShowEpisodes(Episode[] episodes, long? selectEpisodeId)
    {
        EpisodesPanel.IsVisible = episodes.Length > 0;
        MovePlotPanel(EpisodesPanel.IsVisible);
        if (episodes.Length == 0) { UpdateEpisodeDetails(); return; }
        var seasons = episodes.GroupBy(e => e.Season)
            .Select(g => new SeasonGroup(g.Key, g.ToArray()))
            .ToArray();
        var selected = seasons.FirstOrDefault(v => v.Episodes.Any(e => e.Id == selectEpisodeId))
            ?? seasons[0];
        // Reports a requested episode id that is not in the list. Display still falls back to the
        // first season.
        if (selectEpisodeId is not null && episodes.All(e => e.Id != selectEpisodeId)) Status(StringTable.GetString250());
        // IsSettingSeason keeps OnSeasonSelectionChanged from running ShowSeason a second time
        // for this change.
        IsSettingSeason = true;
        SeasonCombo.ItemsSource = seasons; SeasonCombo.SelectedItem = selected;
        IsSettingSeason = false;
        ShowSeason(selected, selectEpisodeId);
    }
    private void OnSeasonSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (IsSettingSeason) return;
        if (SeasonCombo.SelectedItem is SeasonGroup season) ShowSeason(season);
    }

    /// <summary>
    /// Seasons built in ShowEpisodes come from GroupBy, so they are never empty and EpisodeCards[0]
    /// exists. The resolution stored for the profile's bookmark wins over the episode's own.
    /// </summary>
    private void ShowSeason(SeasonGroup season, long? select = null)
    {
        IsSettingSeason = true;
        ClearEpisodeCards();
        EpisodeCards = [.. season.Episodes.Select(e => new EpisodeCard(e))];
        var session = _session;
        var item = SelectedItem;
        if (session is not null && item is not null)
            foreach (var card in EpisodeCards) card.SetResolution(_local.ResolutionAt(CreateBookmark(session.ProfileId, item, card.Episode)) ?? card.Episode.Resolution);
        // The episode token is linked to the section token, so cancelling the section also cancels
        // episode loading.
        if (SectionCancel is { } sectionCancel)
            EpisodeLoadCancel = CancellationTokenSource.CreateLinkedTokenSource(sectionCancel.Token);
        EpisodeListBox.ItemsSource = EpisodeCards;
        // Falls back to the first episode when select is null or not in this season.
        var first = EpisodeCards.FirstOrDefault(v => v.Episode.Id == select) ?? EpisodeCards[0];
        EpisodeListBox.SelectedItem = first;
        EpisodeListBox.ScrollIntoView(first);
        IsSettingSeason = false;
        UpdateEpisodeDetails();
    }

    private void UpdateEpisodeDetails()
    {
        var episode = SelectedEpisode();
        // Without an episode, the title and plot are empty-table text. The plot row is hidden
        // whenever its text has no characters.
        EpisodeTitleText.Text = episode is null
            ? StringTable.GetString17()
            : $"{StringTable.GetString23()}{episode.Season}{StringTable.GetString24()}{episode.Number}{StringTable.GetString47()}{episode.Title}";
        UpdateTitleInfo();
        EpisodePlotText.Text = episode?.Plot ?? StringTable.GetString17();
        EpisodePlotText.IsVisible = EpisodePlotText.Text.Length > 0;
        DetailNextEpisodeButton.IsVisible = GetNextEpisode() is not null;
        var session = _session;
        var item = SelectedItem;
        // The play button offers resume when the bookmark's stored position is at least 10000 ms.
        // A null episode gives a movie-style bookmark.
        var resuming = session is not null && item is not null &&
            _local.ResumeAt(CreateBookmark(session.ProfileId, item, episode).StorageKey()) >= 10000L;
        DetailPlayButton.Content = resuming ? StringTable.GetString233() : StringTable.GetString251();
        UpdateDownloadButton();
    }
    private Episode? GetNextEpisode()
    {
        if (SelectedDetails is not { } details || SelectedEpisode() is not { } current) return null;
        var index = Array.IndexOf(details.Episodes, current);
        // The next episode is the next one in the details array, so it can cross into the
        // following season. It returns null for the last episode or when the current one is not
        // found.
        return index < 0 || index >= details.Episodes.Length - 1 ? null : details.Episodes[index + 1];
    }
    private void OnNextEpisodeRequested(object? sender, RoutedEventArgs e)
    {
        if (GetNextEpisode() is not { } next || SeasonCombo.ItemsSource is not SeasonGroup[] seasons) return;
        var season = seasons.First(s => s.Number == next.Season);
        // The combo is set under IsSettingSeason so OnSeasonSelectionChanged does not run
        // ShowSeason before the call below selects the next episode.
        IsSettingSeason = true;
        SeasonCombo.SelectedItem = season;
        IsSettingSeason = false;
        ShowSeason(season, next.Id);
    }

    // Keeps the separate video window aligned with its placeholder and clipped to the main window.
    private void SubscribeLinuxPlacementEvents()
    {
        // Subscribes only on Linux. Closing the window removes all four handlers.
        if (!OperatingSystem.IsLinux()) return;
        VideoView.LayoutUpdated += ScheduleVideoAlignment;
        PlayerGrid.LayoutUpdated += ScheduleVideoAlignment;
        PositionChanged += OnVideoPositionChanged;
        Closed += UnsubscribeVideoAlignment;
    }

    private void OnVideoPositionChanged(object? sender, PixelPointEventArgs e) => ScheduleVideoAlignment(sender, EventArgs.Empty);

    private void ScheduleVideoAlignment(object? sender, EventArgs? e)
    {
        if (IsLinuxFullscreen || IsVideoAlignmentQueued || ShutdownCancel.IsCancellationRequested) return;
        // IsVideoAlignmentQueued marks a pass as already queued, so a burst of layout and move events posts
        // only one alignment, run at Loaded priority after layout has settled.
        IsVideoAlignmentQueued = true;
        Dispatcher.UIThread.Post(AlignVideoView, DispatcherPriority.Loaded);
    }

    private void AlignVideoView()
    {
        // Cleared first so later events can queue a new pass, even when this pass returns early.
        IsVideoAlignmentQueued = false;
        if (IsLinuxFullscreen || ShutdownCancel.IsCancellationRequested || !VideoView.IsEffectivelyVisible) return;
        // Acts only when the player grid sits in its own visible top-level window, separate from
        // this one.
        if (TopLevel.GetTopLevel(PlayerGrid) is not Window videoWindow || videoWindow == this || !videoWindow.IsVisible) return;
        if (VideoView.TranslatePoint(new Point(), this) is not { } hostOrigin) return;

        var size = VideoView.Bounds.Size;
        if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height) || size.Width <= 0 || size.Height <= 0) return;

        // Each property is written only when it differs, so a settled layout does not fire more
        // change events. SizeToContent goes to Manual so the explicit Width and Height take
        // effect.
        if (videoWindow.MaxWidth != size.Width) videoWindow.MaxWidth = size.Width;
        if (videoWindow.MaxHeight != size.Height) videoWindow.MaxHeight = size.Height;
        if (videoWindow.SizeToContent != SizeToContent.Manual) videoWindow.SizeToContent = SizeToContent.Manual;
        if (videoWindow.Width != size.Width) videoWindow.Width = size.Width;
        if (videoWindow.Height != size.Height) videoWindow.Height = size.Height;

        var screenOrigin = VideoView.PointToScreen(new Point());
        if (videoWindow.Position != screenOrigin) videoWindow.Position = screenOrigin;

        // The main client area is expressed in video-view coordinates. For example, an origin of
        // (100,50) and a 800x600 client give (-100,-50,800,600). A 900x400 video then clips to
        // (0,0,700,400).
        var visibleBounds = new Rect(-hostOrigin.X, -hostOrigin.Y, ClientSize.Width, ClientSize.Height);
        var clip = new Rect(size).Intersect(visibleBounds);
        if (PlayerGrid.Clip is not RectangleGeometry current || current.Rect != clip)
            PlayerGrid.Clip = new RectangleGeometry(clip);
    }

    private void UnsubscribeVideoAlignment(object? sender, EventArgs e)
    {
        // Setting IsLinuxFullscreen makes any pass already posted return at once after the window
        // closes.
        IsLinuxFullscreen = true;
        VideoView.LayoutUpdated -= ScheduleVideoAlignment;
        PlayerGrid.LayoutUpdated -= ScheduleVideoAlignment;
        PositionChanged -= OnVideoPositionChanged;
        Closed -= UnsubscribeVideoAlignment;
    }

    private bool HasLinuxNormalPlacementRestore => _linuxFullscreenPlacement is not null || _linuxNormalPlacementRestore is not null;

    private void SubscribeLinuxWindowEvents()
    {
        if (!OperatingSystem.IsLinux()) return;
        PropertyChanged += OnWindowStatePropertyChanged;
        Resized += OnWindowResized;
        PositionChanged += OnWindowPositionChanged;
        Closed += OnWindowClosedLinux;
    }

    private void CaptureFullscreenPlacement(WindowPlacement window, bool wasMaximized)
    {
        // Captures only on Linux, for a fullscreen placement entered from a normal or maximized
        // window, and only with a positive size.
        if (!OperatingSystem.IsLinux() || window.State != WindowState.FullScreen ||
            window.BeforeFullscreen is not (WindowState.Normal or WindowState.Maximized)) return;
        if (window.Size.Width <= 0 || window.Size.Height <= 0) return;
        _linuxFullscreenPlacement = window;
        // RestoreNormalPlacement acts only while IsFullscreenRestoreArmed is true, so a placement
        // captured from a maximized window is armed at once; otherwise
        // MarkFullscreenRestorePending arms it.
        IsFullscreenRestoreArmed = wasMaximized;
    }

    private void MarkFullscreenRestorePending()
    {
        if (_linuxFullscreenPlacement is null) return;
        IsFullscreenRestoreArmed = true;
    }

    private void OnWindowStatePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == WindowStateProperty) RestoreNormalPlacement();
    }

    private void RestoreNormalPlacement()
    {
        // Acts once per armed capture. It moves the captured placement into the restore slot,
        // raises the generation and resets the attempt count.
        if (!IsFullscreenRestoreArmed || WindowState != WindowState.Normal || IsPictureInPicture ||
            _linuxFullscreenPlacement is not { } placement) return;

        _linuxFullscreenPlacement = null;
        _linuxNormalPlacementRestore = placement;
        PlacementRestoreGeneration++;
        PlacementRestoreAttempts = 0;
        SchedulePlacementRestore();
    }

    private void OnWindowResized(object? sender, WindowResizedEventArgs e)
    {
        // Resizes and moves in normal state keep scheduling passes until the restore slot is
        // cleared.
        if (WindowState == WindowState.Normal && !IsPictureInPicture) SchedulePlacementRestore();
    }

    private void OnWindowPositionChanged(object? sender, PixelPointEventArgs e)
    {
        if (WindowState == WindowState.Normal && !IsPictureInPicture) SchedulePlacementRestore();
    }

    private void SchedulePlacementRestore()
    {
        // Does nothing when there is no placement to restore, when a pass is already queued, or
        // during shutdown.
        if (_linuxNormalPlacementRestore is null || IsPlacementRestoreQueued || ShutdownCancel.IsCancellationRequested) return;

        // IsPlacementRestoreQueued lets many resize and move events queue only one restore pass;
        // ResetLinuxPlacementState clears it.
        IsPlacementRestoreQueued = true;
        // PlacementRestoreGeneration is read when the pass is posted; RestoreNormalPlacement and
        // ResetLinuxPlacementState raise it afterwards.
        var version = PlacementRestoreGeneration;
        Dispatcher.UIThread.Post(() => ApplyLinuxNormalPlacement(version), DispatcherPriority.Loaded);
    }

    private void ResetLinuxPlacementState()
    {
        // Raising the generation and clearing the queued flag let a later restore queue a fresh
        // pass even if an older one is still posted.
        PlacementRestoreGeneration++;
        IsPlacementRestoreQueued = false;
        IsFullscreenRestoreArmed = false;
        _linuxFullscreenPlacement = null;
        _linuxNormalPlacementRestore = null;
    }

    private void OnWindowClosedLinux(object? sender, EventArgs e)
    {
        ResetLinuxPlacementState();

        PropertyChanged -= OnWindowStatePropertyChanged;
        Resized -= OnWindowResized;
        PositionChanged -= OnWindowPositionChanged;
        Closed -= OnWindowClosedLinux;
    }

    /// <summary>
    /// Built from the budget's minute setting. For example, 30 gives a 30-minute cache lifetime.
    /// </summary>
    private TimeSpan GuideCacheLifetime => TimeSpan.FromMinutes(_local.Budget.GuideLifetimeMinutes);

    /// <summary>
    /// True only while the current view name matches this table entry and a profile session exists.
    /// </summary>
    private bool IsLiveWorkspace => CurrentView == StringTable.GetString252() && _session is not null;

    private void SubscribeGuideTimer()
    {
        EpgRefreshTimer.Tick += OnLiveGuideTick;
    }

    /// <summary>
    /// Walks the recent channels in stored order and returns the first one that is not the current
    /// channel and is still in the live catalog.
    /// </summary>
    private CatalogItem? FindNextRecentChannel()
    {
        if (CurrentLibrary is not { } library) return null;
        var channels = GetCatalogItems(MediaKind.Live);
        foreach (var key in library.RecentChannels)
            if (key != LiveChannel?.Key && channels.FirstOrDefault(item => item.Key == key) is { } recent) return recent;
        return null;
    }

    private void OnLiveChannelClick(object? sender, RoutedEventArgs e)
    {
        if (LiveChannel is { } item) ToggleFavorite(item, LiveFavoriteButton);
    }

    private void RefreshLiveControls()
    {
        // Outside the live workspace the live controls are left as they are.
        if (!IsLiveWorkspace) return;
        LiveFavoriteButton.IsEnabled = LiveChannel is not null;
        if (LiveChannel is { } channel) UpdateFavoriteButton(LiveFavoriteButton, channel);
        NextRecentChannelButton.IsEnabled = FindNextRecentChannel() is not null;
        LiveStopButton.IsEnabled = _player is not null;
    }

    private void SetLiveChannel(CatalogItem? item)
    {
        LiveChannel = item;
        RefreshLiveControls();
        UpdateProgrammeGuide();
    }

    private void OnLivePlaybackStarted(MediaPlayer player)
    {
        // Playback is marked and recorded as a recent play first, so the refreshed controls and
        // the next-recent search see the new state.
        if (LiveChannel is not { } channel) return;
        _livePlaying = true;
        RememberRecentPlay(MediaKind.Live, channel.Key);
        UpdateSelectedCard();
        RefreshLiveControls();
        UpdateVideoSize(player);
        SyncLiveGuide();
    }

    private void UpdateVideoSize(MediaPlayer player)
    {
        // The size is read once per channel; StopLivePlayback resets LiveVideoSize so the next
        // channel is measured again.
        if (LiveChannel is null || LiveVideoSize.Length > 0) return;
        uint width = 0, height = 0;
        // Queries video output 0. A zero width or height means the size is not known yet, so the
        // next call tries again. For example, 1920 and 1080 are joined by a table separator.
        if (player.Size(0, ref width, ref height) && width > 0 && height > 0)
        {
            LiveVideoSize = $"{width}{StringTable.GetString253()}{height}";
            UpdateProgrammeGuide();
        }
    }

    private void SyncLiveGuide()
    {
        // With the guide disabled, refreshing stops and cached guides are dropped. With it enabled
        // but nothing playing, nothing changes.
        if (!_local.Preferences.TvGuideEnabled)
        {
            StopGuideRefresh();
            EpgCache.Clear();
            UpdateProgrammeGuide();
            return;
        }
        if (_livePlaying)
        {
            RefreshLiveGuide();
            EpgRefreshTimer.Start();
        }
    }

    private void StopGuideRefresh()
    {
        EpgRefreshTimer.Stop();
        // Nulling EpgCancel after cancelling lets RefreshLiveGuide start a new load later.
        EpgCancel?.Cancel();
        EpgCancel = null;
    }

    private void StopLivePlayback()
    {
        StopGuideRefresh();
        LiveChannel = null;
        _livePlaying = false;
        // Emptying LiveVideoSize makes UpdateVideoSize measure the next channel.
        LiveVideoSize = StringTable.GetString17();
        ReplayChannelButton.IsVisible = false;
        VideoInfoText.IsVisible = false;
        UpdateSelectedCard();
        RefreshLiveControls();
    }

    private void RefreshLiveGuide()
    {
        if (!_local.Preferences.TvGuideEnabled || !_livePlaying || LiveChannel is not { } channel) return;
        if (EpgCancel is null)
        {
            // Loads only when no load is in flight and the channel's cache is missing or expired.
            // For example, with a 30-minute lifetime, a fetch 31 minutes old reloads. The returned
            // task is discarded.
            if (!EpgCache.TryGetValue(channel.Key, out var cache) || DateTimeOffset.UtcNow - cache.FetchedAt >= GuideCacheLifetime)
                _ = LoadGuideAsync(channel);
        }
        UpdateProgrammeGuide();
    }
}
