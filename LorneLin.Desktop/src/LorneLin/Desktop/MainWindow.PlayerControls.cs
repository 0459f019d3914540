using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using App.Core;
using LibVLCSharp.Shared;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Treats as transient: cancellation, timeouts, 416 range errors, gateway and unavailable
    /// statuses, and dropped or ended connections.
    /// </summary>
    static bool IsTransientHttpError(Exception error) =>
        error is OperationCanceledException || error is HttpRequestException
        {
            StatusCode:
                HttpStatusCode.RequestTimeout or HttpStatusCode.RequestedRangeNotSatisfiable
                or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable
                or HttpStatusCode.GatewayTimeout
        } or HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError
            or HttpRequestError.ResponseEnded };
    /// <summary>
    /// Prefers the custom HTTP input's own read flag. Without one, it falls back to LibVLC's
    /// read-byte count for the current media.
    /// </summary>
    static bool IsMediaReading(MediaPlayer player, HttpMediaInput? input)
    {
        if (input is not null)
            return input.HasRead;
        using Media? media = player.Media;
        return media?.Statistics.ReadBytes > 0;
    }
    /// <summary>
    /// Counts the media as started once any video or audio frame has decoded, which also covers
    /// audio-only streams.
    /// </summary>
    static bool HasDecodedMedia(MediaPlayer player)
    {
        using Media? media = player.Media;
        if (media == null)
            return false;
        MediaStats statistics = media.Statistics;
        return statistics.DecodedVideo > 0 || statistics.DecodedAudio > 0;
    }
    /// <summary>
    /// Returns the view to its overlay state: loading, stopping or a given message. The restart
    /// button shows only when `allowRestart` is set and a stop handler exists. Live guide state is
    /// reset only when a live item was playing.
    /// </summary>
    void ResetPlaybackView(string? message = null, bool allowRestart = true)
    {
        PlaybackTelemetry.End(true);
        StopNextEpisodeCountdown();
        _startWatchdogSince = null;
        StartWatchdogHandler = null;
        LoadingCardBorder.IsVisible = false;
        string text = message ?? (LiveChannel is not null ? AppCatalog.StoppingLiveState :
            AppCatalog.LoadingState);
        OverlayMessageText.Text = text;
        VideoOverlayBorder.IsVisible = true;
        ReplayChannelButton.IsVisible = LiveChannel is not null;
        OverlayRestartButton.IsVisible = allowRestart && OverlayRestartHandler is not null;
        if (LiveChannel is not null)
        {
            _livePlaying = false;
            StopGuideRefresh();
            UpdateSelectedCard();
            UpdateProgrammeGuide();
        }
        PlayPauseButton.Content = AppCatalog.PlayVector;
        PlayPauseButton.IsEnabled = PositionSlider.IsEnabled = false;
        Status(text);
        RevealFullscreenControls();
    }
    /// <summary>
    /// Runs on each control timer tick. Caption timing always follows the player, but the remaining
    /// work only runs while video is shown and no next-episode countdown is active.
    /// </summary>
    void UpdatePlayback()
    {
        MediaPlayer? player = _player;
        if (player != null)
            UpdateCaptionPosition(player.Time);
        if (player is not null && !VideoOverlayBorder.IsVisible && _nextEpisodeCountdownAt is null)
        {
            long length = player.Length;
            long position = player.Time;
            if (position >= 0)
                LastPositionMs = position;
            // Buffering is cleared only after 10 seconds of playback, which matches the 10-second
            // threshold set in `OnSeekChanged`.
            if (position >= 10000)
                IsBuffering = false;
            PlaybackTelemetry.Buffering(player.State == VLCState.Buffering);
            if (player.IsPlaying)
            {
                uint width = 0, height = 0;
                using Media? playing = player.Media;
                if (playing?.Statistics.DisplayedPictures > 0 &&
                    player.Size(0, ref width, ref height))
                    PlaybackTelemetry.Picture((int)width, (int)height);
            }
            if (length > 0)
                MediaDurationMs = length;
            // Playback counts as opening while the loading border is shown, a non-live item is
            // playing, or a bookmark has not been resumed. The first tick that is playing with a
            // position or decoded frames hides the border and enables the controls.
            bool opening = LoadingCardBorder.IsVisible || (LiveChannel is not null && !_livePlaying) ||
                (_playbackBookmark is not null && !IsResumePending);
            if (opening && player.IsPlaying && (position > 0 || HasDecodedMedia(player)))
            {
                _startWatchdogSince = null;
                StartWatchdogHandler = null;
                LoadingCardBorder.IsVisible = false;
                PlayPauseButton.IsEnabled = true;
                Status(player.EnableHardwareDecoding ? AppCatalog.HardwareState :
                    AppCatalog.SoftwareState);
                OnLivePlaybackStarted(player);
                // `IsResumePending` makes this run once per opening. A recent play is recorded
                // only when the bookmark belongs to the current profile, as a channel or a title
                // depending on its key prefix.
                if (!IsResumePending && _playbackBookmark is { } opened &&
                    opened.ProfileId == _session?.ProfileId)
                {
                    IsResumePending = true;
                    RememberRecentPlay(opened.ItemKey.StartsWith(AppCatalog.ChannelItemPrefix,
                        StringComparison.Ordinal) ? MediaKind.Live : opened.ItemKey.StartsWith(
                        AppCatalog.SeriesItemPrefix, StringComparison.Ordinal) ? MediaKind.Series : MediaKind.Movie, opened.ItemKey);
                }
            }
            // Start watchdog: if the media has not opened 30 seconds after `_startWatchdogSince`, the
            // fallback runs once and the rest of this tick is skipped.
            if (_startWatchdogSince is { } start && System.Diagnostics.Stopwatch.GetElapsedTime(start) >=
                TimeSpan.FromSeconds(30) && StartWatchdogHandler is { } fallback)
            {
                _startWatchdogSince = null;
                StartWatchdogHandler = null;
                fallback();
                return;
            }
            if (_livePlaying && player.IsPlaying)
                UpdateVideoSize(player);
            if (LiveChannel is null && player.IsPlaying)
                UpdateResolution(player);
            if (_pendingSeek > 0 && length > 0 && player.IsSeekable && player.IsPlaying)
            {
                // The seek target is clamped to one second before the end. For example, a pending
                // 7,200,000 ms on a 7,000,000 ms file seeks to 6,999,000.
                player.Time = Math.Min(_pendingSeek, Math.Max(0, length - 1000));
                _pendingSeek = 0;
                position = player.Time;
            }
            PlayPauseButton.Content = player.IsPlaying ? AppCatalog.PauseVector : AppCatalog.PlayVector;
            if (CurrentProgressKey is not null && length > 0)
            {
                PositionSlider.IsEnabled = player.IsSeekable;
                // `IsSeeking` stops `OnSeekChanged` from treating this programmatic update as a
                // user seek. The slider runs 0–1000, so 1,800,000 ms of 7,200,000 ms sets 250.
                IsSeeking = true;
                PositionSlider.Value = Math.Clamp((double)position / length * 1000, 0, 1000);
                IsSeeking = false;
                PositionText.Text = FormatTime(position) + AppCatalog.TimeSeparator + FormatTime(length);
                // Progress is saved at most every 15 seconds.
                if (DateTimeOffset.UtcNow - LastProgressSaveAt >= TimeSpan.FromSeconds(15))
                {
                    SaveProgressAsync(CurrentProgressKey, position, length, false, _playbackBookmark);
                    LastProgressSaveAt = DateTimeOffset.UtcNow;
                }
            }
        }
    }
    /// <summary>
    /// Acts only when the reported size maps to a new resolution. The label is shown in two places
    /// and stored for the bookmark. A file-system failure becomes a status message instead of an
    /// exception.
    /// </summary>
    void UpdateResolution(MediaPlayer player)
    {
        uint width = 0, height = 0;
        if (!player.Size(0, ref width, ref height))
            return;
        VideoResolution? resolution = VideoResolution.FromDimensions(width, height);
        if (resolution is null || resolution == CurrentResolution)
            return;
        CurrentResolution = resolution;
        ResolutionText.Text = AppCatalog.ResolutionPrefix + resolution.Label;
        ResolutionText.IsVisible = true;
        VideoInfoText.Text = ResolutionText.Text;
        VideoInfoText.IsVisible = true;
        PlaybackBookmark? bookmark = _playbackBookmark;
        if (bookmark is null)
            return;
        try
        {
            _local.RememberResolution(bookmark, resolution);
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            Status(AppCatalog.ResolutionSaveFailedStatus);
        }
        // Episode cards are updated only if the bookmark is for the current profile and the
        // selected item.
        if (bookmark.ProfileId != _session?.ProfileId || bookmark.ItemKey != SelectedItem?.Key)
            return;
        foreach (EpisodeCard card in EpisodeCards.Where(card => card.Episode.Id == bookmark.EpisodeId))
            card.SetResolution(resolution);
        UpdateTitleInfo();
    }
    /// <summary>
    /// Each stop bumps `PlayerGeneration` and queues teardown behind any earlier stop, so two
    /// disposals never overlap.
    /// </summary>
    void StopPlayer(bool keepPresentation = false)
    {
        // The first stop has no earlier teardown to wait for.
        Task previous = _playerStop ?? Task.CompletedTask;
        long generation = ++PlayerGeneration;
        _captionDialog?.Close();
        StopCaptionSpeech();
        CaptionQuery = null;
        _playerStop = StopPlaybackAsync(previous, generation, keepPresentation);
    }
    async void ClosePlayer(object? sender, RoutedEventArgs args)
    {
        // StopPlayer saves the progress, closes the caption dialog and read-aloud, and restores
        // the window from picture-in-picture and fullscreen; once it has finished, the refresh
        // brings the smart downloads, the lists and the status line up to date.
        try
        {
            await StopPlayerAndRefreshAsync();
        }
        catch (Exception error)
        {
            // A failed teardown is shown instead of escaping this event handler.
            Status(Friendly(error, AppCatalog.PlayerCloseFailedStatus));
        }
    }
    private void OnPauseClick(object? sender, RoutedEventArgs e)
    {
        // The queue button is enabled only once the media has opened, so a pause before that is
        // ignored.
        if (PlayPauseButton.IsEnabled) _player?.Pause();
    }
    private void OnSeekChanged(object? sender,
        RangeBaseValueChangedEventArgs e)
    {
        if (!IsSeeking && _player is { IsSeekable: true } player &&
            CurrentProgressKey is not null)
        {
            // The slider is scaled 0–1000, so the value divided by 1000 is the fraction of the
            // length. On a 3,600,000 ms file, value 2 targets 7,200 ms, which is under 10 seconds
            // and marks buffering.
            IsBuffering = player.Length > 0 && e.NewValue * player.Length / 1000 <
                10000;
            player.Position = (float)(e.NewValue / 1000);
        }
    }
    private void OnVolumeChanged(object? sender,
        RangeBaseValueChangedEventArgs e)
    {
        if (_player is { } player) player.Volume = (int)e.NewValue;
        // Muting to zero also ends caption read-aloud, if it is running.
        if ((int)e.NewValue == 0 && _speechCts is not null)
        {
            StopCaptionSpeech();
            Status(AppCatalog.CaptionReadAloudOffState);
        }
    }
    void OnEpisodeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (AcceptsUserChanges && !IsSettingSeason) UpdateEpisodeDetails();
    }
    static string FormatTime(long milliseconds)
    {
        // Negative times display as zero. The hour-length format is used from one hour upward.
        TimeSpan time = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        return time.TotalHours >= 1 ? time.ToString(AppCatalog.LongTimeFormat) :
            time.ToString(AppCatalog.ShortTimeFormat);
    }

    void BuildPlaybackMenu(MenuFlyout menu)
    {
        // The entries act only while the player that built this menu is still the active one.
        MenuContext holder = new() { Player = _player!, Owner = this };
        MenuItem layout = new()
        {
            Header = AppCatalog.VideoLayoutTitle
        };
        // The current layout and speed get a checkmark prefix, and every other entry gets a spacer
        // of the same width so the labels line up.
        foreach ((string value, string title) in new[]
        {
            (AppCatalog.FitLayout, AppCatalog.FitLayoutTitle),
            (KnownVideoLayouts.Fill, AppCatalog.FillLayoutTitle),
            (KnownVideoLayouts.FourByThree, KnownVideoLayouts.FourByThree),
            (KnownVideoLayouts.Wide, KnownVideoLayouts.Wide)
        })
        {
            MenuItem item = new()
            {
                Header = (value == _local.Preferences.VideoLayout ? AppCatalog.Checkmark :
                    AppCatalog.CheckmarkSpacer) + title
            };
            item.Click += new LayoutMenuItem { LayoutName = value, Holder = holder }.OnLayoutClick;
            layout.Items.Add(item);
        }

        menu.Items.Add(layout);
        // The speed menu appears only when `IsLivePlayback` is false, matching the guard in
        // `SetVideoSpeed`.
        if (!IsLivePlayback)
        {
            MenuItem speed = new()
            {
                Header = AppCatalog.PlaybackSpeedTitle
            };
            foreach (float value in new[] { 0.75f, 1, 1.25f, 1.5f, 2 })
            {
                MenuItem item = new()
                {
                    Header = (value == _local.Preferences.PlaybackSpeed ?
                        AppCatalog.Checkmark : AppCatalog.CheckmarkSpacer) +
                        value.ToString(AppCatalog.PlaybackSpeedFormat,
                            System.Globalization.CultureInfo.GetCultureInfo(
                                AppCatalog.EnglishLanguage)) + AppCatalog.SpeedSuffix
                };
                item.Click += new SpeedMenuItem { Speed = value, Holder = holder }.OnSpeedClick;
                speed.Items.Add(item);
            }
            menu.Items.Add(speed);
        }
        // Display entries are added only in picture-in-picture.
        if (IsPictureInPicture)
            BuildDisplayMenu(menu);
        MenuItem chromecast = new()
        {
            Header = AppCatalog.ChromecastCommand
        };
        chromecast.Click += ShowChromecast;
        menu.Items.Add(chromecast);
    }
    void SetVideoLayout(string layout)
    {
        // The layout is normalised through `PlaybackOptions.Layout`, applied to the player, and
        // saved at once.
        _local.Preferences.VideoLayout = PlaybackOptions.Layout(layout);
        ApplyVideoCrop();
        SaveLocalState();
    }
    void ApplyVideoCrop()
    {
        MediaPlayer? player = _player;
        if (player is null)
            return;
        string layout = _local.Preferences.VideoLayout;
        // Scale 0 lets LibVLC fit the video to the view. A forced aspect ratio is set only for the
        // 4:3 and wide layouts.
        player.Scale = 0;
        player.AspectRatio = layout == KnownVideoLayouts.FourByThree || layout == KnownVideoLayouts.Wide ? layout : null;
        Size size = VideoView.Bounds.Size;
        // Fill crops to the view's own rounded width and height. Other layouts, or a view under
        // one pixel, clear the geometry so no crop stays from an earlier layout.
        player.CropGeometry = layout == KnownVideoLayouts.Fill &&
            size.Width >= 1 && size.Height >= 1 ?
            $"{(int)Math.Round(size.Width)}{AppCatalog.GeometrySeparator}" +
            $"{(int)Math.Round(size.Height)}" : null;
    }
    void SetVideoSpeed(float speed)
    {
        MediaPlayer? player = _player;
        if (player is null || IsLivePlayback)
            return;
        speed = PlaybackOptions.Speed(speed);
        // LibVLC returns 0 on success. The speed preference is saved only then, so a rejected rate
        // leaves the stored value unchanged.
        if (player.SetRate(speed) != 0)
        {
            Status(AppCatalog.PlaybackSpeedFailedStatus);
            return;
        }
        _local.Preferences.PlaybackSpeed = speed;
        SaveLocalState();
    }
}

/// <summary>
/// Plain texts and values of the playback view: overlay states, control glyphs, menu titles and
/// the formats of the time and speed labels.
/// </summary>
static class AppCatalog
{
    public const string LoadingState = "Loading…";
    public const string StoppingLiveState = "The channel stopped.";
    public const string HardwareState = "Playing (hardware decoding)";
    public const string SoftwareState = "Playing (software decoding)";
    public const string PlayVector = "▶";
    public const string PauseVector = "❚❚";
    /// <summary>Item keys are "Kind:Id" (<see cref="CatalogItem.Key"/>).</summary>
    public static readonly string ChannelItemPrefix = MediaKind.Live + ":";
    public static readonly string SeriesItemPrefix = MediaKind.Series + ":";
    public const string ResolutionPrefix = "Resolution ";
    public const string ResolutionSaveFailedStatus = "The resolution could not be saved.";
    public const string CaptionReadAloudOffState = "Captions from the audio are off while muted.";
    public const string PlayerCloseFailedStatus = "The player could not be closed cleanly.";
    public const string TimeSeparator = " / ";
    public const string LongTimeFormat = @"h\:mm\:ss";
    public const string ShortTimeFormat = @"m\:ss";
    public const string VideoLayoutTitle = "Picture";
    /// <summary>The layout <see cref="PlaybackOptions.Layout"/> falls back to.</summary>
    public const string FitLayout = "Single";
    public const string FitLayoutTitle = "Fit";
    public const string FillLayoutTitle = "Fill";
    public const string Checkmark = "✓ ";
    public const string CheckmarkSpacer = "   ";
    public const string PlaybackSpeedTitle = "Speed";
    public const string PlaybackSpeedFormat = "0.##";
    public const string EnglishLanguage = "en-US";
    public const string SpeedSuffix = "×";
    public const string PlaybackSpeedFailedStatus = "This speed is not available for this video.";
    public const string ChromecastCommand = "Chromecast…";
    /// <summary>LibVLC crop geometries are written "width:height".</summary>
    public const string GeometrySeparator = ":";
    /// <summary>The library name LibVLCSharp imports libvlc by.</summary>
    public const string LibVlcName = "libvlc";
    public const string CaptionDialogTitle = "Captions";
    public const string CaptionSearchCommand = "Search subtitles";
    public const string CaptionStopCommand = "Stop captions from the audio";
    public const string CloseCommand = "Close";
    public const string CaptionLanguageUnavailable = "Captions from the audio are not available in this language.";
    public const string CaptionModelLoading = "Preparing captions from the audio…";
    public const string CaptionSpeechOn = "Captions from the audio are on.";
    public const string CaptionSpeechFailed = "Captions from the audio could not be started.";
    public const string SpeechModelsFolder = "speech-models";
}

/// <summary>
/// The picture layouts besides fit: the two forced aspect ratios double as LibVLC aspect-ratio
/// strings and as their menu titles.
/// </summary>
static class KnownVideoLayouts
{
    public const string Fill = "Fill";
    public const string FourByThree = "4:3";
    public const string Wide = "16:9";
}
