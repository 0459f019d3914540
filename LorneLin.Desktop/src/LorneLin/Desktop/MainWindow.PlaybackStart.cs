/*
 * Starts playback: the previous player is torn down first, then a LibVLC MediaPlayer is attached
 * to the VideoView. Series and films are fed to LibVLC through an HttpMediaInput over the
 * session's HttpMediaConnection; live channels and downloaded files are opened by LibVLC itself.
 * The PlaybackContext built here carries the fallback, retry and restart decisions
 * (PlaybackContext.RunStartPlaybackAsync) for the events of this one player.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using App.Core;
using App.Resources;
using Avalonia.Controls;
using LibVLCSharp.Shared;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The folder that holds the local state, beside the downloads folder.
    /// </summary>
    string AppDataDirectory => Path.GetDirectoryName(_local.DownloadsDirectory) ?? _local.DownloadsDirectory;

    /// <summary>
    /// <paramref name="live"/> restarts at 0 after an error and offers the other live format as
    /// fallback when <paramref name="allowFallback"/> is set; <paramref name="forceSoftware"/>
    /// turns hardware decoding off; <paramref name="isRetry"/> marks the one retry a start may
    /// get; <paramref name="shortStart"/> opens the HTTP input with a short first range. A null
    /// <paramref name="resumePosition"/> resumes at the progress saved under
    /// <paramref name="progressKey"/>.
    /// </summary>
    private async Task StartPlaybackImplAsync(string title, Uri source, string? progressKey, bool live,
        bool forceSoftware, long? resumePosition, PlaybackBookmark? bookmark, CatalogItem? liveChannel,
        bool keepPresentation, bool isRetry, bool shortStart, bool allowFallback)
    {
        // The previous player is stopped and its teardown awaited. A newer start or stop during
        // that wait owns the window, so this one gives up.
        StopPlayer(keepPresentation);
        long generation = PlayerGeneration;
        if (_playerStop is { } stopping)
            await stopping;
        if (generation != PlayerGeneration || ShutdownCancel.IsCancellationRequested)
            return;

        LibVLC library = LibVlc ??= CreateLibVlc();
        SourceSession? session = _session;
        PlaybackRequest context = new()
        {
            Owner = this,
            Uri = source,
            Title = title,
            ProgressKey = progressKey,
            IsLive = live,
            ForceSoftware = forceSoftware,
            Bookmark = bookmark,
            LiveChannel = liveChannel,
            IsRetry = isRetry,
            AllowFallback = allowFallback,
        };
        MediaPlayer player = new(library)
        {
            EnableHardwareDecoding = !forceSoftware,
            Volume = (int)MainVolumeSlider.Value,
        };
        PlaybackContext playback = new()
        {
            Player = player,
            ResumePosition = resumePosition ?? 0,
            Uri = source,
            // Hardware decoding is on, so a start that reads but shows nothing can be retried in
            // software.
            CanRetryInSoftware = !forceSoftware,
            Context = context,
            // A live channel falls back to the other stream format of the same channel.
            FallbackUri = live && allowFallback && liveChannel is not null && session is not null
                ? session.Play(liveChannel, PlaybackQuality.Detect(source) == PlaybackFormat.Hls ? LiveFormat.Ts : LiveFormat.Hls)
                : null,
        };
        player.Playing += playback.OnOpened;
        player.EncounteredError += playback.OnEncounteredError;
        player.EndReached += playback.OnEndReached;

        CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        PlaybackCancel = cancel;
        _player = player;
        IsLivePlayback = live;
        CurrentProgressKey = progressKey;
        _playbackBookmark = bookmark;
        _pendingSeek = resumePosition ?? (progressKey is null ? 0 : _local.ResumeAt(progressKey));
        IsResumePending = false;
        IsBuffering = false;
        LastPositionMs = 0;
        MediaDurationMs = 0;
        LastProgressSaveAt = DateTimeOffset.UtcNow;
        CurrentResolution = bookmark is null ? null : _local.ResolutionAt(bookmark);
        CurrentDownload = source.IsFile ? _local.Preferences.Downloads.FirstOrDefault(context.MatchesDownloadedTitle) : null;
        CaptionQuery = live ? null : BuildCaptionQuery(title, bookmark);
        PrepareNextEpisodes(session, bookmark);
        SetLiveChannel(liveChannel);
        PlaybackTelemetry = session?.Quality ?? PlaybackTelemetry ?? new PlaybackQuality();
        PlaybackTelemetry.Begin(PlaybackQuality.Detect(source));
        // A live stream has no restart from the overlay; its channel button plays it again.
        OverlayRestartHandler = live ? null : playback.RestartFromPositionAsync;

        PlayerTitleText.Text = title;
        PositionText.Text = string.Empty;
        IsSeeking = true;
        PositionSlider.Value = 0;
        IsSeeking = false;
        PlayPauseButton.Content = AppCatalog.PlayVector;
        PlayPauseButton.IsEnabled = PositionSlider.IsEnabled = false;
        VideoView.MediaPlayer = player;
        VideoView.IsVisible = true;
        VideoOverlayBorder.IsVisible = false;
        LoadingCardBorder.IsVisible = true;
        UpdateWindowLayout();
        Status(AppCatalog.LoadingState);

        try
        {
            Media media;
            if (live || source.IsFile)
            {
                // A server address is only played while the session is still authorized.
                if (!source.IsFile)
                    (session ?? throw new AccessRevokedException()).EnsureAuthorized();
                media = new Media(library, source);
            }
            else
            {
                MediaConnectionRequest request = new()
                {
                    CancelToken = cancel.Token,
                    Session = session ?? throw new AccessRevokedException(),
                    Owner = this,
                    Url = source,
                };
                HttpMediaConnection connection = await request.OpenAsync(shortStart, 30);
                if (_player != player)
                {
                    connection.Dispose();
                    return;
                }
                HttpMediaInput input = new(connection);
                playback.Input = input;
                // A retry resumes at a position, so it needs a seekable source.
                playback.CanSeek = connection.CanSeek;
                ActiveMediaInput = input;
                media = new Media(library, input);
            }
            // The player keeps its own reference to the media.
            using (media)
                player.Play(media);
        }
        catch (Exception) when (_player != player)
        {
            // A newer start or a stop replaced this player while it was opening.
            return;
        }
        catch (Exception error)
        {
            ResetPlaybackView(Friendly(error, StringTable.OI()), true);
            throw;
        }

        // The start watchdog restarts a player that shows no picture after 30 seconds; a live
        // channel with a fallback gets it after 15.
        StartWatchdogHandler = playback.RestartPlaybackAsync;
        _startWatchdogSince = Stopwatch.GetTimestamp();
        // The playback tick (UpdatePlayback) follows this player until StopPlaybackAsync stops it.
        PlaybackTickTimer.Start();
        if (playback.FallbackUri is not null)
            _ = playback.RetryAfterDelayAsync();
    }

    /// <summary>
    /// libvlc is loaded once, when the first player is made. A native load failure leaves a
    /// report beside the local state and then reaches the caller.
    /// </summary>
    LibVLC CreateLibVlc()
    {
        try
        {
            VlcNativeLoader.InitializeLibVlc();
            return new LibVLC();
        }
        catch (Exception error) when (error is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException
            or TypeInitializationException or VLCException)
        {
            CrashReporter.WriteReport(AppDataDirectory, error);
            throw;
        }
    }

    /// <summary>
    /// Loads the libvlc library the player uses through LibVLCSharp's own import search, and so
    /// through the resolver VlcNativeLoader registers. Zero means it cannot be loaded.
    /// </summary>
    static nint ResolvePlatformHandle() =>
        NativeLibrary.TryLoad(AppCatalog.LibVlcName, typeof(LibVLC).Assembly, null, out nint handle) ? handle : 0;
}
