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
        InitializeComponent();

        // Preferences, progress and downloads live in the user's application data folder.
        _local = new LocalState(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneLin"));
        CatalogHttp = X3Transport.Provider();
        _mediaHttp = X3Transport.Media();
        _artHttp = X3Transport.Provider();
        SubtitleHttp = X3Transport.Provider();
        // Each playlist opens on a fresh portal client; OpenPlaylistAsync swaps it in.
        PortalFactory = CreatePortal;
        (_portalHttp, _portal) = PortalFactory();
        _catalogApi = new XtreamCatalog(CatalogHttp);
        PublicMetadataClient = new PublicMetadata(_artHttp);
        _offline = new OfflineLibrary(_local, _mediaHttp);
        _connectionTest = new ConnectionTest();
        SelectedQuality = new PlaybackQuality();
        _catalog = Catalog.Empty;
        PairedPlaylists = [];
        LiveChannelId = StringTable.GetString17();
        // Slot 0 holds the suggestion row of the home view, slot 1 the one of the details.
        TitleCancels = new CancellationTokenSource[2];
        CardRows = [[], []];
        CatalogSnapshots = [];

        _authorizationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        SectionRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _resizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        ConnectionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _storageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _fullscreenIdle = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        ProgressSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        EpgRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        SearchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _pairingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        ControlsHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };

        WireItemsEvents();
        StartAuthorizationTimer();
        LoadPreferenceControls();
        InitializeOverlayPanel();
        InitializePairing();
        InitializeStoreMode();
        StartBackgroundServices();
        StartRefreshTimer();
        SubscribeContainerEvents();
        SubscribeSizeChanged();
        WireUpEvents();
        SectionRefreshTimer.Tick += OnRenderTimerTick;
        Closing += OnWindowClosing;
        KeyDown += OnWindowKeyDown;
        WireLayoutEvents();

        ShowView(StringTable.GetString105());
        UpdatePairingButtons();
        // From here on, changes of the settings controls come from the user and are saved.
        IsSearchOpen = true;
    }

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
        foreach (var section in new[] { NextButton, PreviousButton, FullscreenButton, VolumeButton, SettingsButton, SubtitleButton, AudioButton })
            section.Click += OnNavButtonClick;
        MinimizeButton.Click += (_, _) => OpenPlaylistPicker();
        LoginButton.Click += PasteOtpButton_Click;
        RetryButton.Click += (_, _) => RefreshPairing();
        PlayButton.Click += OnOpenSelectedPlaylistClick;
        StopButton.Click += OnSignInFinished;
        PauseButton.Click += OnPairingCancelClick;

        // Catalogue and filmography.
        foreach (var filter in new[] { SignInButton, PairButton, ConnectButton, UnpairButton })
            filter.Click += OnFilterButtonClick;
        foreach (var filter in new[] { UpdateButton, DownloadButton, CancelDownloadButton })
            filter.Click += OnFilterClicked;
        CastButton.Click += (_, _) => ReloadCatalog();
        SearchBox.TextChanged += OnSearchTextChanged;
        QualityCombo.SelectionChanged += OnGroupSelectionChanged;
        PlaylistBox.SelectionChanged += OnSecondaryListSelectionChanged;
        LanguageCombo.SelectionChanged += OnFilterSelectionChanged;
        ToggleButton.Click += OnRetryClicked;
        SearchButton.Click += OnRetryClicked;
        ExitButton.Click += (_, _) => ConfigureCategoriesAsync();
        foreach (var brand in StoragePanel.Children.OfType<Button>())
            brand.Click += OnGroupButtonClick;
        PlaylistScroller.SizeChanged += OnLayoutSizeChanged;

        // Home.
        SeasonButton.Click += OnDetailsClick;
        BackButton.Click += OnLoadMissingCatalogs;

        // Downloads.
        RemoveDownloadButton.Click += (_, _) => DeleteSelectedDownload();
        CountdownButton.Click += OnRefreshStorageClicked;
        SourceHintText.Tapped += OnDownloadHintClicked;

        // Settings.
        SourceCombo.SelectionChanged += OnPerformanceChanged;
        RegionCombo.SelectionChanged += OnSubtitleSettingChanged;
        MuteCheck.Click += OnSubtitleSettingChanged;
        ShuffleCheck.Click += OnTvGuideToggled;
        RepeatCheck.Click += OnAutoPlayToggled;
        AudioCheck.Click += OnCaptionPreferencesChanged;
        FullscreenCheck.Click += OnCaptionPreferencesChanged;
        ThemeCombo.SelectionChanged += OnCaptionPreferencesChanged;
        NotifyCheck.Click += OnSuggestionsToggled;
        AutoPlayCheck.Click += OnDownloadSettingsChanged;
        SubtitleCheck.Click += OnDownloadSettingsChanged;
        SubtitleCombo.SelectionChanged += OnTextSettingsChanged;
        AudioCombo.SelectionChanged += OnTextSettingsChanged;
        BitrateCombo.SelectionChanged += OnTextSettingsChanged;
        RememberCheck.Click += OnStartupToggled;
        ChannelButton.Click += OnParentalPinRequested;
        ScheduleButton.Click += OnParentalPinRequested;
        foreach (var recent in new[] { LogoutButton, ReloadButton, ResetButton })
            recent.Click += OnClearRecentClick;
        DeviceButton.Click += OnUpdateRequested;
        DeviceRemoveButton.Click += OnRefreshClicked;
        ManageButton.Click += (_, _) => ShowPairingDialog();
        ProviderButton.Click += OnConnectionTestClicked;
        ProviderRetryButton.Click += CopyDiagnosticsButton_Click;

        // Sports.
        CategoryCombo.SelectionChanged += OnSectionSelectionChanged;
        RefreshButton.Click += OnRefreshClicked2;

        // Title details.
        RestartButton.Click += OnDetailCloseClick;
        DetailGrid.SizeChanged += OnWindowSizeChanged;
        BadgeButton.Click += OnPlayButtonClick;
        TagButton.Click += OnFavoriteClick;
        TagDeleteButton.Click += (_, _) => DownloadFile();
        NavButton.Click += CancelDownload;
        ChipButton.Click += (_, _) => PlayPreviewTrailerAsync();
        DismissButton.Click += OnExternalLinkClick;
        ConfirmButton.Click += OnNextEpisodeRequested;
        ViewCombo.SelectionChanged += OnSeasonSelectionChanged;
        ViewList.SelectionChanged += OnSelectionChanged;

        // Player.
        foreach (var close in new[] { PairingButton, ClearButton, CloseButton })
            close.Click += ClosePlayer;
        SortButton.Click += OnLiveChannelClick;
        FilterButton.Click += (_, _) => PlayNextRecentChannelAsync();
        MuteButton.Click += (_, _) => PlayNowPlayingItemAsync();
        ShuffleButton.Click += (_, _) => StopOverlayPlayback();
        foreach (var pause in new[] { QueueButton, AspectButton, ChannelDownButton })
            pause.Click += OnPauseClick;
        VolumeSlider.ValueChanged += OnSeekChanged;
        BufferSlider.ValueChanged += OnVolumeChanged;
        foreach (var next in new[] { HistoryButton, ZoomButton, GuideButton, TrackButton })
            next.Click += (_, _) => PlayNextEpisode();
        RepeatButton.Click += OnNextEpisodeCancel;
        UpgradeButton.Click += OnTracksButtonClick;
        ShareButton.Click += ShowChromecast;
        ChannelUpButton.Click += ToggleFullscreen;
        BookmarkButton.Click += ToggleFullscreen;
        VideoCloseButton.Click += TogglePictureInPicture;
        FavoriteButton.Click += TogglePictureInPicture;
    }
}
