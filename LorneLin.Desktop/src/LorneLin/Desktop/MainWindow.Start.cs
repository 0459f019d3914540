/*
 * Builds and wires the main window. The constructor creates local state, separate HTTP clients,
 * the first portal, the service objects and twelve dispatcher timers. It then runs the setup
 * steps, attaches the layout handlers, shows the first view, and only at the end marks settings
 * changes as user input. CreatePortal builds each portal together with its own client, and the
 * constructor takes its first pair through PortalFactory. Order matters here: the timers must
 * exist before anything subscribes to them, and the settings handlers are attached only after the
 * preference controls are filled.
 */
using System;
using System.Net.Http;
using System.Threading;
using App.Resources;
using Avalonia.Controls;
using Avalonia.Threading;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Runs first, because the named controls used by the setup steps and by WireLayoutEvents
        // are only assigned once the layout is loaded.
        InitializeComponent();

        // Preferences, progress and downloads live in the user's application data folder.
        _local = new LocalState(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneLin"));
        // Each consumer gets its own client from a separate call: catalogue, media, artwork and
        // subtitles. Only the media client comes from Media().
        CatalogHttp = X3Transport.Provider();
        _mediaHttp = X3Transport.Media();
        _artHttp = X3Transport.Provider();
        SubtitleHttp = X3Transport.Provider();
        // Each playlist opens on a fresh portal client; OpenPlaylistAsync swaps it in.
        PortalFactory = CreatePortal;
        (_portalHttp, _portal) = PortalFactory();
        // The catalogue API and SubtitleHttp read through separate clients, so neither one's
        // requests queue behind the other's.
        _catalogApi = new XtreamCatalog(CatalogHttp);
        PublicMetadataClient = new PublicMetadata(_artHttp);
        // Offline downloads combine the local state folder with the media client.
        _offline = new OfflineLibrary(_local, _mediaHttp);
        _connectionTest = new ConnectionTest();
        PlaybackTelemetry = new PlaybackQuality();
        // Starts as Catalog.Empty rather than null, so code that reads _catalog before any
        // playlist loads sees an empty catalogue. LoadSuggestionsAsync also compares this
        // reference to find its cached snapshots.
        _catalog = Catalog.Empty;
        PairedPlaylists = [];
        LiveVideoSize = StringTable.GetString17();
        // Slot 0 holds the suggestion row of the home view, slot 1 the one of the details.
        SuggestionCancels = new CancellationTokenSource[2];
        SuggestionCards = [[], []];
        // LoadSuggestionsAsync inserts new snapshots at the front of this list and trims it to
        // three.
        SuggestionCache = [];

        // Every timer is created here, before the Tick subscription below; subscribing to a timer
        // that had not been created yet would throw.
        _authorizationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // The search debounce interval is 180 ms, and its Tick is routed to OnRenderTimerTick
        // further down.
        SearchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _resizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        ConnectionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _storageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _fullscreenIdle = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        HomeRenderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        EpgRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        NextEpisodeCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _pairingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        PlaybackTickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // The longest interval is 6 hours, which is 21,600 seconds.
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };

        WireEpisodeListEvents();
        StartAuthorizationTimer();
        // Any control values set here trigger no handlers, because WireLayoutEvents attaches the
        // settings handlers only further down. AcceptsUserChanges is also still false at this
        // point.
        LoadPreferenceControls();
        InitializeOverlayPanel();
        InitializePairing();
        InitializeStoreMode();
        StartBackgroundServices();
        HookHomeRenderTimer();
        SubscribeContainerEvents();
        SubscribeSizeChanged();
        WireUpEvents();
        SearchDebounceTimer.Tick += OnRenderTimerTick;
        Closing += OnWindowClosing;
        KeyDown += OnWindowKeyDown;
        // Runs last among the setup steps, after every timer, client and service field above has
        // been assigned.
        WireLayoutEvents();

        // RefreshPairingAsync only proceeds while CurrentView equals this same view, so pairing
        // refreshes can run on the first screen.
        ShowView(StringTable.GetString105());
        UpdatePairingButtons();
        // From here on, changes of the settings controls come from the user and are saved.
        AcceptsUserChanges = true;
    }

    /// <summary>
    /// Returns the client together with the portal built on it, so whoever holds the portal also
    /// holds the exact client it uses.
    /// </summary>
    private static (HttpClient Http, X3Portal Portal) CreatePortal()
    {
        var http = X3Transport.Portal();
        return (http, new X3Portal(http));
    }

    /// <summary>
    /// Connects the controls of the layout to the handlers no other code attaches.
    /// </summary>
    private void WireLayoutEvents()
    {
        // Title bar and device pairing.
        foreach (var section in new[] { HomeSectionButton, LiveSectionButton, MoviesSectionButton, SeriesSectionButton, SportsSectionButton, DownloadsSectionButton, SettingsSectionButton })
            section.Click += OnNavButtonClick;
        PickPlaylistButton.Click += (_, _) => OpenPlaylistPicker();
        CopyDeviceIdButton.Click += OnCopyDeviceIdClick;
        // RefreshPairing passes showStatus as true only when no playlists are paired yet, and
        // preferLastPlaylist as false. So this button never auto-loads a playlist.
        LoadPlaylistsButton.Click += (_, _) => RefreshPairing();
        OpenPlaylistButton.Click += OnOpenSelectedPlaylistClick;
        PairingDownloadsButton.Click += OnPairingDownloadsClick;
        CancelOpenButton.Click += OnPairingCancelClick;

        // Catalogue and filmography.
        foreach (var filter in new[] { AllFilterButton, FavoritesFilterButton, ContinueFilterButton, RecentFilterButton })
            filter.Click += OnFilterButtonClick;
        foreach (var filter in new[] { FilmographyAllButton, FilmographyMoviesButton, FilmographySeriesButton })
            filter.Click += OnFilmographyFilterClick;
        // ReloadFilmography does nothing without an authorised session or while the current
        // filmography is still loading. Repeated clicks therefore start no overlapping loads.
        FilmographyRetryButton.Click += (_, _) => ReloadFilmography();
        SearchBox.TextChanged += OnSearchTextChanged;
        GroupCombo.SelectionChanged += OnCategorySelectionChanged;
        GroupListBox.SelectionChanged += OnCategoryListSelectionChanged;
        SortOrderCombo.SelectionChanged += OnSortSelectionChanged;
        ReloadSectionButton.Click += OnReloadSectionClick;
        SectionRetryButton.Click += OnReloadSectionClick;
        CategoriesButton.Click += (_, _) => ConfigureCategoriesAsync();
        // Only the Button children present in BrandPanel at this moment get the handler; buttons
        // added later are not wired.
        foreach (var brand in BrandPanel.Children.OfType<Button>())
            brand.Click += OnBrandButtonClick;
        CatalogScroller.SizeChanged += OnCatalogScrollerSizeChanged;

        // Home.
        HomeOpenButton.Click += OnHomeHighlightClick;
        LoadMissingButton.Click += OnLoadMissingCatalogs;

        // Downloads.
        RemoveDownloadButton.Click += (_, _) => DeleteSelectedDownload();
        StorageRefreshButton.Click += OnRefreshStorageClicked;
        // This hint is a tappable element rather than a button, so it uses Tapped instead of
        // Click.
        SmartDownloadHintText.Tapped += OnDownloadHintClicked;

        // Settings.
        PerformanceCombo.SelectionChanged += OnPerformanceChanged;
        // One handler serves both SelectionChanged and Click, so its argument parameter must be a
        // type that both event argument types convert to.
        SubtitleScaleCombo.SelectionChanged += OnSubtitleSettingChanged;
        SubtitleContrastCheck.Click += OnSubtitleSettingChanged;
        TvGuideCheck.Click += OnTvGuideToggled;
        AutoPlayNextCheck.Click += OnAutoPlayToggled;
        CaptionSearchCheck.Click += OnCaptionPreferencesChanged;
        CaptionAutoCheck.Click += OnCaptionPreferencesChanged;
        CaptionLanguageCombo.SelectionChanged += OnCaptionPreferencesChanged;
        SuggestionsCheck.Click += OnSuggestionsToggled;
        SmartDownloadsCheck.Click += OnDownloadSettingsChanged;
        RemoveWatchedCheck.Click += OnDownloadSettingsChanged;
        // These three combos share a single handler, so it cannot assume which setting changed.
        TextScaleCombo.SelectionChanged += OnTextSettingsChanged;
        LiveFormatCombo.SelectionChanged += OnTextSettingsChanged;
        DecodingCombo.SelectionChanged += OnTextSettingsChanged;
        StartupCheck.Click += OnStartupToggled;
        // Changing the PIN and toggling parental control both go through the same PIN request.
        ChangePinButton.Click += OnParentalPinRequested;
        ParentalToggleButton.Click += OnParentalPinRequested;
        foreach (var recent in new[] { ClearRecentLiveButton, ClearRecentMoviesButton, ClearRecentSeriesButton })
            recent.Click += OnClearRecentClick;
        CheckUpdateButton.Click += OnCheckUpdateClick;
        OpenUpdatePageButton.Click += OnOpenUpdatePageClick;
        DeviceConnectionButton.Click += (_, _) => ShowContactDialog();
        ConnectionTestButton.Click += OnConnectionTestClicked;
        CopyDiagnosticsButton.Click += OnCopyDiagnosticsClick;

        // Sports.
        SportCombo.SelectionChanged += OnSportSelectionChanged;
        SportsRefreshButton.Click += OnSportsRefreshClick;

        // Title details.
        DetailCloseButton.Click += OnDetailCloseClick;
        DetailOverlayGrid.SizeChanged += OnDetailGridSizeChanged;
        DetailPlayButton.Click += OnPlayButtonClick;
        DetailFavoriteButton.Click += OnFavoriteClick;
        DetailDownloadButton.Click += (_, _) => QueueSelectedDownload();
        DetailCancelDownloadButton.Click += CancelDownload;
        TrailerButton.Click += (_, _) => PlayPreviewTrailerAsync();
        MetadataSourceButton.Click += OnExternalLinkClick;
        DetailNextEpisodeButton.Click += OnNextEpisodeRequested;
        SeasonCombo.SelectionChanged += OnSeasonSelectionChanged;
        EpisodeListBox.SelectionChanged += OnEpisodeSelectionChanged;

        // Player.
        foreach (var close in new[] { PlayerCloseButton, LiveStopButton, PipCloseButton })
            close.Click += ClosePlayer;
        LiveFavoriteButton.Click += OnLiveChannelClick;
        NextRecentChannelButton.Click += (_, _) => PlayNextRecentChannelAsync();
        ReplayChannelButton.Click += (_, _) => ReplayLiveChannel();
        // RestartFromOverlay acts only while the video overlay is visible and a restart handler is
        // set. It reports failures as a status message.
        OverlayRestartButton.Click += (_, _) => RestartFromOverlay();
        foreach (var pause in new[] { PlayPauseButton, FullscreenPlayPauseButton, PipPlayPauseButton })
            pause.Click += OnPauseClick;
        PositionSlider.ValueChanged += OnSeekChanged;
        MainVolumeSlider.ValueChanged += OnVolumeChanged;
        // All four next-episode buttons call the same method, whichever player mode they belong
        // to.
        foreach (var next in new[] { NextEpisodeButton, FullscreenNextEpisodeButton, PipNextEpisodeButton, PlayNextNowButton })
            next.Click += (_, _) => PlayNextEpisode();
        CancelCountdownButton.Click += OnNextEpisodeCancel;
        TracksButton.Click += OnTracksButtonClick;
        ChromecastButton.Click += ShowChromecast;
        // The toggle button and the exit button both flip fullscreen, so either one leaves it.
        FullscreenToggleButton.Click += ToggleFullscreen;
        FullscreenExitButton.Click += ToggleFullscreen;
        // Restoring from picture-in-picture uses the same toggle that entered it.
        PipToggleButton.Click += TogglePictureInPicture;
        PipRestoreButton.Click += TogglePictureInPicture;
    }
}
