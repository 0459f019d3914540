/*
 * Drives several panels of the main window: the live programme guide lines, the audio and caption
 * track menu, sports match reminders, saved browse scroll state, search box labels, the
 * next-episode auto-play countdown and the device pairing controls. Match reminders are stored per
 * profile and playlist under a hashed key, and a 10-second timer claims one at a time and shows
 * it. The reminder panel moves between its original parent and the player grid as the video view's
 * visibility changes. The next-episode feature works in stages: PrepareNextEpisodes captures the
 * series and its sorted episode list, FindNextEpisode rechecks that the session, bookmark and
 * adult filter still hold, and the countdown timer starts the next episode when it reaches zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using App.Resources;
using LorneLin.Core;
namespace LorneLin.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// Fills the three guide slots and the video info line for the live channel from EpgCache,
    /// judging each programme against the same UTC time captured once in GuideContext.
    /// </summary>
    void UpdateProgrammeGuide()
    {
        var guide = new GuideContext();
        var selected = LiveChannel;
        var programmes = selected != null ? EpgCache.GetValueOrDefault(selected.Key).Programmes : null;
        guide.Time = DateTimeOffset.UtcNow;
        var current = programmes?.FirstOrDefault(guide.IsAiring);
        var upcoming = programmes?.Where(guide.StartsAfterTime).OrderBy(DelegateCache.Instance.StartsAt).Take(2).ToArray() ?? [];
        var openEnded = programmes?.Where(guide.IsOpenEndedAndStarted).Take(3).ToArray() ?? [];
        // Capacity 3 covers the current programme plus at most two upcoming ones, and the
        // open-ended fallback is also capped at three.
        var lines = new List<string>(3);
        if (current != null) lines.Add(StringTable.GetString254() + FormatProgramme(current));
        // The first upcoming programme gets one prefix and the second gets another, so the two
        // read as separate, ordered slots.
        for (var i = 0; i < upcoming.Length; i++) lines.Add((i == 0 ? StringTable.GetString256() : StringTable.GetString255()) + FormatProgramme(upcoming[i]));
        // Open-ended programmes that have started are shown only when there is neither a current
        // nor an upcoming programme.
        if (lines.Count == 0) lines.AddRange(openEnded.Select(FormatProgramme));
        // The first test that matches picks the fallback: guide turned off, then a guide load
        // still running (EpgCancel set), then nothing playing with the overlay hidden, and
        // otherwise the last message.
        var fallback = !_local.Preferences.TvGuideEnabled ? StringTable.GetString17() : EpgCancel != null ? StringTable.GetString259() : !_livePlaying && !VideoOverlayBorder.IsVisible ? StringTable.GetString258() : StringTable.GetString257();
        GuideNowText.Text = lines.Count > 0 ? lines[0] : fallback;
        GuideNextText.Text = lines.Count > 1 ? lines[1] : StringTable.GetString17();
        GuideLaterText.Text = lines.Count > 2 ? lines[2] : StringTable.GetString17();
        GuideNextText.IsVisible = lines.Count > 1; GuideLaterText.IsVisible = lines.Count > 2;
        // The video size label is included only when it is non-empty, followed by at most the
        // first two guide lines, all joined with one separator.
        VideoInfoText.Text = string.Join(StringTable.GetString260(), new[] { LiveVideoSize }.Where(label => label?.Length > 0).Concat(lines.Take(2)));
        VideoInfoText.IsVisible = VideoInfoText.Text.Length > 0;
    }
    /// <summary>
    /// When the programme has no time text, only its title is returned, so no separator is left
    /// dangling.
    /// </summary>
    static string FormatProgramme(Programme programme) => programme.Time.Length > 0 ? programme.Time + StringTable.GetString47() + programme.Title : programme.Title;
    /// <summary>
    /// Builds a new track flyout on each click and hides the previous one first, so only one track
    /// menu is open at a time.
    /// </summary>
    private void OnTracksButtonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || _player is not { } player) return;
        _tracksMenu?.Hide();
        var builder = new TrackMenuBuilder { Owner = this, Player = player, Flyout = new MenuFlyout() };
        BuildPlaybackMenu(builder.Flyout);
        var audio = new MenuItem { Header = StringTable.GetString261() }; var captions = new MenuItem { Header = StringTable.GetString262() };
        // Tracks with negative ids are skipped here; -1 is added separately below as the entry
        // that turns captions off.
        foreach (var track in player.AudioTrackDescription.Where(track => track.Id >= 0)) builder.AddTrackMenuItem(audio, track.Id, track.Name, player.AudioTrack, player.SetAudioTrack);
        foreach (var track in player.SpuDescription.Where(track => track.Id >= 0)) builder.AddTrackMenuItem(captions, track.Id, track.Name, player.Spu, player.SetSpu);
        // The captions-off entry is added only when at least one real caption track exists, so a
        // file without captions gets no lone off entry.
        if (captions.Items.Count > 0) builder.AddTrackMenuItem(captions, -1, StringTable.GetString263(), player.Spu, player.SetSpu);
        builder.AddSubmenu(audio, StringTable.GetString264());
        // Choosing an external caption file is offered only for non-live playback and only when
        // CaptionQuery is set.
        if (!IsLivePlayback && CaptionQuery != null) { var choose = new MenuItem { Header = StringTable.GetString265() }; choose.Click += OpenCaptions; captions.Items.Add(choose); }
        builder.AddSubmenu(captions, StringTable.GetString266());
        // The flyout is kept in _tracksMenu so the next click can hide it, and the builder's
        // Closed handler is attached before the flyout is shown.
        _tracksMenu = builder.Flyout; builder.Flyout.Closed += builder.OnTracksMenuClosed; builder.Flyout.ShowAt(button);
    }
    /// <summary>
    /// Reminders are stored per profile and per open playlist; switching either one gives a
    /// different key and so a different reminder list.
    /// </summary>
    string MatchListKey(SourceSession source) => CatalogRules.KeyHash(source.ProfileId + StringTable.GetString267() + OpenPlaylistId.ToString());
    /// <summary>
    /// Must run after the window's controls exist: it records ReminderBorder's original parent,
    /// which MoveReminderPanel returns the panel to whenever video is hidden.
    /// </summary>
    void InitializeOverlayPanel()
    {
        ReminderPanelHome = ReminderBorder.Parent as Panel;
        VideoView.PropertyChanged += (_, change) => { if (change.Property == Visual.IsVisibleProperty) MoveReminderPanel(); };
        // Reminders are polled every 10 seconds, so a due reminder can show up to about 10 seconds
        // late; the timer stops when the window closes.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        timer.Tick += (_, _) => CheckMatchReminders();
        Closed += (_, _) => timer.Stop();
        timer.Start();
    }
    private void OnMatchReminderClick(object? sender, RoutedEventArgs e)
    {
        // Acts only for an authorized session and a button whose Tag is a SportsRow; any other
        // sender is ignored.
        if (_session is not { IsAuthorized: true } source || sender is not Button { Tag: SportsRow row }) return;
        // The toggle is saved, the sports list is re-rendered to show the new state, and the check
        // runs at once so a due reminder appears without waiting for the next tick.
        try { MatchReminder.Toggle(_local.Library(MatchListKey(source)).MatchReminders, row.Event, DateTimeOffset.UtcNow); SaveLocalState(); RenderSports(); CheckMatchReminders(); }
        catch (PlayerException error) { Status(error.Message); }
    }
    /// <summary>
    /// Keeps at most one reminder on screen: a pending reminder is re-validated first, and a new
    /// one is claimed only when nothing is pending.
    /// </summary>
    private void CheckMatchReminders()
    {
        var source = _session;
        var now = DateTimeOffset.UtcNow;
        var reminders = source is { IsAuthorized: true } ? _local.Library(MatchListKey(source)).MatchReminders : null;
        if (PendingReminder is { } pending)
        {
            // reminders is non-null only when source is authorized, so source is not null here; a
            // reminder claimed under another profile or playlist key is dropped.
            var current = reminders != null && PendingReminderListKey == MatchListKey(source!) ? MatchReminder.Current(reminders, pending, now) : null;
            if (current == null)
                HideMatchReminder(null, null);
            else
            {
                // If the same game object is still current, only the panel position is refreshed
                // and the text is left as it is.
                if (ReferenceEquals(pending.Game, current.Game)) { MoveReminderPanel(); return; }
                PendingReminder = current;
            }
        }
        // Without an authorized session there is no list, so nothing new can be claimed.
        if (reminders == null) return;
        if (PendingReminder == null)
        {
            // State is saved right after a successful claim, along with the list key the claim
            // belongs to.
            PendingReminder = MatchReminder.Claim(reminders, now);
            if (PendingReminder == null) return;
            PendingReminderListKey = MatchListKey(source!);
            SaveLocalState();
        }
        ReminderText.Text = PendingReminder.Game.Title + StringTable.GetString47() + PendingReminder.Game.Time;
        // The Watch button shows only when a live catalog channel can be found for the game.
        ReminderWatchButton.IsVisible = SportsChannels.Find(PendingReminder.Game, GetCatalogItems(MediaKind.Live).ToArray()) != null;
        MoveReminderPanel();
        ReminderBorder.IsVisible = true;
    }
    void MoveReminderPanel()
    {
        // The panel sits in PlayerGrid while the video view is effectively visible and in its
        // original parent otherwise; it is removed from its current parent before being added,
        // because a control cannot sit in two panels at once.
        var host = VideoView.IsEffectivelyVisible ? PlayerGrid : ReminderPanelHome;
        if (host == null || ReminderBorder.Parent == host) return;
        (ReminderBorder.Parent as Panel)?.Children.Remove(ReminderBorder);
        host.Children.Add(ReminderBorder);
    }
    /// <summary>
    /// Serves both as a click handler and as a direct call with nulls; clearing the key along with
    /// the reminder keeps the two in step.
    /// </summary>
    private void HideMatchReminder(object? sender, RoutedEventArgs? e)
    {
        ReminderBorder.IsVisible = false;
        PendingReminder = null;
        PendingReminderListKey = null;
    }
    void SaveViewState()
    {
        // Nothing is stored unless a session exists and CurrentView parses as a MediaKind.
        if (_session == null || !Enum.TryParse<MediaKind>(CurrentView, out var kind)) return;
        // While a debounced search is pending with new text, the list is about to change, so the
        // scroll position is stored as 0.
        var searching = SearchDebounceTimer.IsEnabled && (SearchBox.Text ?? StringTable.GetString17()) != _renderedQuery;
        var offset = searching ? 0d : CatalogScroller.Offset.Y;
        // Rows are treated as 314 units tall: an offset of 700 gives row 2 and a RowOffset of 72.
        var row = (int)(offset / 314d);
        // The first visible card index is the row times ColumnCount, so row 2 with a value of
        // 4 points at card 8; live views store no first item.
        var firstItem = CurrentKind == MediaKind.Live ? null : CatalogCards.ElementAtOrDefault(row * ColumnCount)?.Item.Key;
        var state = new BrowseState((GroupCombo.SelectedItem as CategoryItem)?.Name, SearchBox.Text ?? StringTable.GetString17(), ActiveLibraryFilter, SortOrderCombo.SelectedIndex, ActiveBrand, offset, firstItem, offset % 314d);
        // Outside a search, the scroll fields of an already saved section view are kept, and only
        // the category, search, filter, sort and brand are taken fresh.
        if (!searching && CurrentSectionView is { } previous)
            state = state with { Offset = previous.Offset, FirstItem = previous.FirstItem, RowOffset = previous.RowOffset };
        // One state is kept per MediaKind, and each save replaces the previous one for that kind.
        SectionViews[kind] = state;
    }
    void PostRestoreViewState()
    {
        var request = CurrentSectionView;
        if (request == null) return;
        var scroller = new CardScroller { Owner = this, Request = request, Cards = CatalogCards, Kind = CurrentKind };
        // Posted at Loaded priority so the scroll runs after pending layout, when the cards it
        // targets exist.
        Dispatcher.UIThread.Post(scroller.ScheduleScroll, DispatcherPriority.Loaded);
    }
    /// <summary>
    /// In filmography mode the search box gets its own fixed labels; otherwise the label is built
    /// from the kind, category, brand and library filter.
    /// </summary>
    void UpdateSearchBoxLabels()
    {
        var filmography = CurrentFilmography;
        if (filmography != null)
        {
            SearchBox.Watermark = StringTable.GetString268();
            AutomationProperties.SetName(SearchBox, StringTable.GetString269() + filmography.Name);
            ToolTip.SetTip(SearchBox, StringTable.GetString270());
            return;
        }
        // With no selected category, a default category name is used so the label is never missing
        // its second part.
        var category = (GroupCombo.SelectedItem as CategoryItem)?.Name ?? StringTable.GetString271();
        var label = GetMediaKindTitle(CurrentKind) + StringTable.GetString47() + category;
        // The brand name is read from the automation name of the first brand button that matches
        // the current selection.
        if (ActiveBrand != null)
            label = label + StringTable.GetString47() + BrandPanel.Children.OfType<Button>().Where(IsTagMatchingSelection).Select(AutomationProperties.GetName).FirstOrDefault();
        // The library filter adds a suffix only for Favorites, Continue and Recent; any other
        // value adds the shared default string.
        label += ActiveLibraryFilter switch
        {
            LibraryFilter.Favorites => StringTable.GetString272(),
            LibraryFilter.Continue => StringTable.GetString273(),
            LibraryFilter.Recent => StringTable.GetString274(),
            _ => StringTable.GetString17()
        };
        SearchBox.Watermark = StringTable.GetString238();
        ToolTip.SetTip(SearchBox, label + StringTable.GetString275());
        AutomationProperties.SetName(SearchBox, StringTable.GetString276() + label);
    }
    /// <summary>
    /// Maps the current view name to a status message; two different views share the same message,
    /// and any unknown view gets the last default.
    /// </summary>
    void ShowViewStatus()
    {
        var status = CurrentView switch
        {
            var kind when kind == StringTable.GetString109() => StringTable.GetString279(),
            var kind when kind == StringTable.GetString252() => StringTable.GetString280(),
            var kind when kind == StringTable.GetString277() => StringTable.GetString281(),
            var kind when kind == StringTable.GetString112() => StringTable.GetString282(),
            var kind when kind == StringTable.GetString278() => StringTable.GetString281(),
            var kind when kind == StringTable.GetString113() => StringTable.GetString284(),
            var kind when kind == StringTable.GetString110() => StringTable.GetString119(),
            var kind when kind == StringTable.GetString111() => StringTable.GetString283(),
            _ => StringTable.GetString285()
        };
        Status(status);
    }
    /// <summary>
    /// Each call adds another handler, so calling this more than once would run each countdown tick
    /// more than once.
    /// </summary>
    void SubscribeCountdownTick()
    {
        NextEpisodeCountdownTimer.Tick += OnNextEpisodeTick;
    }
    /// <summary>
    /// Always clears the previous series first, so the next-episode buttons hide unless this
    /// bookmark matches the selected series.
    /// </summary>
    void PrepareNextEpisodes(SourceSession? source, PlaybackBookmark? bookmark)
    {
        NextEpisodeSession = null;
        NextEpisodeSeries = null;
        SeriesEpisodes = [];
        // All must hold: the bookmark has an episode, it belongs to this profile, the selected
        // item is the bookmarked series, its details are loaded and the adult filter allows it.
        if (source != null && bookmark != null && bookmark.EpisodeId.HasValue && bookmark.ProfileId == source.ProfileId && SelectedItem is { } item && item.Kind == MediaKind.Series && item.Key == bookmark.ItemKey && SelectedDetails is { } details && _local.Allows(item.Adult || details.Adult))
        {
            NextEpisodeSession = source;
            NextEpisodeSeries = item;
            // Sorting by season, then episode number, then id makes the next episode simply the
            // following array entry.
            SeriesEpisodes = details.Episodes.OrderBy(DelegateCache.Instance.SeasonNumber).ThenBy(DelegateCache.Instance.EpisodeNumber).ThenBy(DelegateCache.Instance.EpisodeId).ToArray();
        }
        UpdateNextEpisodeButtons();
    }
    Episode? FindNextEpisode()
    {
        var matcher = new EpisodeIdMatcher();
        // The session must be the same object as the current one, so a profile switch or sign-out
        // after preparing stops auto-play.
        if (_player == null || NextEpisodeSeries == null || NextEpisodeSession is not { IsAuthorized: true } source || !ReferenceEquals(source, _session) || _playbackBookmark is not { EpisodeId: { } episodeId } bookmark) return null;
        matcher.EpisodeId = episodeId;
        if (!_local.Allows(bookmark.Adult || NextEpisodeSeries.Adult)) return null;
        var index = Array.FindIndex(SeriesEpisodes, matcher.MatchesId);
        // With episodes sorted as S1E1, S1E2, S2E1, a bookmark on S1E2 (index 1) returns S2E1,
        // while one on S2E1 (index 2) gives 3 >= 3 and returns null.
        return index < 0 || index + 1 >= SeriesEpisodes.Length ? null : SeriesEpisodes[index + 1];
    }
    void UpdateNextEpisodeButtons()
    {
        var available = FindNextEpisode() != null;
        // The normal, fullscreen and picture-in-picture buttons are kept in sync, and they show
        // only when a next episode exists.
        NextEpisodeButton.IsVisible = FullscreenNextEpisodeButton.IsVisible = PipNextEpisodeButton.IsVisible = available;
        // While a next episode is starting, all three buttons stay visible but disabled, so a
        // second start cannot begin.
        NextEpisodeButton.IsEnabled = FullscreenNextEpisodeButton.IsEnabled = PipNextEpisodeButton.IsEnabled = !IsStartingNextEpisode;
    }
    /// <summary>
    /// Returns false without changing the UI when auto-play is off or there is no next episode;
    /// otherwise it shows the countdown and focuses the play-now button.
    /// </summary>
    bool TryShowNextEpisodeCountdown()
    {
        if (!_local.Preferences.AutoPlayNextEpisode || FindNextEpisode() is not { } next) return false;
        _nextEpisodeCountdownAt = Stopwatch.GetTimestamp();
        NextEpisodeTitleText.Text = next.Label;
        CountdownMessageText.Text = StringTable.GetString286();
        NextEpisodeCountdownBorder.IsVisible = true;
        // Play/pause and seeking are disabled while the countdown runs.
        PlayPauseButton.IsEnabled = PositionSlider.IsEnabled = false;
        NextEpisodeCountdownTimer.Start();
        RevealFullscreenControls();
        PlayNextNowButton.Focus();
        return true;
    }
    private void TickNextEpisode()
    {
        // A null start time means no countdown is active, so ticks that arrive after a stop are
        // ignored.
        if (_nextEpisodeCountdownAt is not { } startedAt) return;
        // Conditions are rechecked on every tick; if auto-play was turned off or the next episode
        // disappeared, the countdown is cancelled, which also closes the player.
        if (!_local.Preferences.AutoPlayNextEpisode || FindNextEpisode() == null)
        {
            OnNextEpisodeCancel(null, new RoutedEventArgs());
            return;
        }
        // Whole elapsed seconds are subtracted from 10: after 3.7 s it shows 7, and from 10 s on
        // it stays clamped at 0.
        var seconds = Math.Max(0, 10 - (int)Stopwatch.GetElapsedTime(startedAt).TotalSeconds);
        CountdownMessageText.Text = $"{StringTable.GetString287()}{seconds}{StringTable.GetString135()}" + (seconds == 1 ? StringTable.GetString289() : StringTable.GetString288());
        // The start is fire-and-forget, so the tick handler does not wait for it.
        if (seconds == 0) _ = PlayNextEpisodeAsync();
    }
    void StopNextEpisodeCountdown()
    {
        NextEpisodeCountdownTimer.Stop();
        // Clearing the start time is what makes any late tick a no-op.
        _nextEpisodeCountdownAt = null;
        NextEpisodeCountdownBorder.IsVisible = false;
    }
    /// <summary>
    /// Cancelling also closes the player instead of just hiding the countdown.
    /// </summary>
    private void OnNextEpisodeCancel(object? sender, RoutedEventArgs e)
    {
        StopNextEpisodeCountdown();
        ClosePlayer(null, e);
        Status(StringTable.GetString290());
    }
    /// <summary>
    /// The device identity is loaded before the Opened handler is attached, so the first pairing
    /// refresh can use it.
    /// </summary>
    void InitializePairing()
    {
        LoadDeviceIdentity();
        _pairingTimer.Tick += OnPairingTimerTick;
        Opened += OnOpenedStartPairing;
    }
    /// <summary>
    /// The pairing timer re-syncs the paired playlists; RefreshPairingAsync skips the sync unless
    /// the pairing view shows and nothing else is running.
    /// </summary>
    private async void OnPairingTimerTick(object? sender, EventArgs e) => await RefreshPairingAsync(false, false);
    /// <summary>
    /// Once the window is open the paired playlists are synced with their status shown, the
    /// remembered playlist is loaded, and the periodic sync starts.
    /// </summary>
    private async void OnOpenedStartPairing(object? sender, EventArgs e)
    {
        // The handler detaches itself, so the periodic timer is started and the first refresh runs
        // at most once.
        Opened -= OnOpenedStartPairing;
        _pairingTimer.Start();
        await RefreshPairingAsync(true, true);
    }
    /// <summary>
    /// The identity and the contact cache both live in the parent directory of the downloads
    /// folder, and the contact cache is keyed by the device's Mac value.
    /// </summary>
    void LoadDeviceIdentity()
    {
        try
        {
            _device = DeviceIdentity.LoadOrCreate(Path.GetDirectoryName(_local.DownloadsDirectory));
            ContactCache = new DeviceContactCache(Path.GetDirectoryName(_local.DownloadsDirectory), _device.Mac);
            DeviceMacText.Text = _device.Mac;
            DeviceKeyText.Text = _device.Key;
            DeviceIdPanel.IsVisible = true;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or Win32Exception or JsonException or PlatformNotSupportedException or CryptographicException or FormatException)
        {
            // On any of the listed load failures the ID panel is not made visible and only a
            // pairing status message is shown; other exception types propagate.
            PairingStatusText.Text = StringTable.GetString291();
        }
    }
    private void OnPairingCancelClick(object? sender, RoutedEventArgs e)
    {
        // Does nothing when no playlist open is in progress.
        PlaylistOpenCancel?.Cancel();
    }
    private void UpdatePairingButtons()
    {
        // The style class is set only while there are no paired playlists.
        LoadPlaylistsButton.Classes.Set(StringTable.GetString292(), PairedPlaylists.Length == 0);
        PairingProgress.IsVisible = _refreshingLists || _signingIn;
        var idle = !_refreshingLists && !_signingIn;
        PairingDownloadsButton.IsEnabled = OpenPlaylistButton.IsEnabled = PairedPlaylistCombo.IsEnabled = idle;
        // The open button's caption and the cancel button's visibility both follow whether a
        // playlist open can currently be cancelled.
        OpenPlaylistButton.Content = PlaylistOpenCancel == null ? StringTable.GetString294() : StringTable.GetString293();
        CancelOpenButton.IsVisible = PlaylistOpenCancel != null;
    }
}
