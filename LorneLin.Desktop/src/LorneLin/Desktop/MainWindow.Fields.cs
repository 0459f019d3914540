/*
 * Declares the main window's shared state as fields, grouped by concern: cover and episode cards,
 * portal and catalogue networking, current selection, captions, programme guide, paired playlists,
 * window placement and playback, and start-at-login, downloads and updates. No logic runs here
 * beyond field initialisers, and the class's methods read and write these fields. Readonly fields
 * with no initialiser, such as the timers, HTTP clients and services, can be assigned only in a
 * constructor, so each stays fixed for the window's lifetime. Collections start as empty instances
 * rather than null, and each nullable cancellation source stays null until assigned.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using System.Threading.Channels;
using Vosk;
using App.Core;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    // --- cover and episode cards ---
    private Bitmap? CoverBitmap;
    /// <summary>
    /// Starts as an empty array, not null, so it can be enumerated before any episodes are loaded.
    /// </summary>
    private EpisodeCard[] EpisodeCards = [];
    private CancellationTokenSource? EpisodeLoadCancel;
    /// <summary>
    /// Keyed by control, each entry pairs a card with its own cancellation source, so the work tied
    /// to one control can be cancelled without touching the others.
    /// </summary>
    private readonly Dictionary<Control, (EpisodeCard Card, CancellationTokenSource Cancel)> EpisodeCardRequests = [];

    /// <summary>
    /// Readonly with no initialiser, so it is created in a constructor and cannot be swapped later.
    /// </summary>
    private readonly DispatcherTimer _authorizationTimer;
    private DateTimeOffset _nextAuthorizationCheck;
    private bool AuthorizationPending;

    // --- network and portal ---
    private readonly CancellationTokenSource ShutdownCancel = new();
    /// <summary>
    /// Unlike the readonly clients below, the portal client and _portal are nullable and writable,
    /// so they can be replaced after construction.
    /// </summary>
    private HttpClient? _portalHttp;
    private readonly HttpClient CatalogHttp;
    private readonly HttpClient _mediaHttp;
    private readonly HttpClient _artHttp;
    private readonly HttpClient SubtitleHttp;
    /// <summary>
    /// Both semaphores start with an initial and maximum count of one, so each admits a single
    /// holder at a time and serialises catalogue and metadata work separately.
    /// </summary>
    private readonly SemaphoreSlim CatalogLock = new(1, 1);
    private readonly SemaphoreSlim MetadataLock = new(1, 1);
    private readonly LocalState _local;
    private X3Portal? _portal;
    private readonly XtreamCatalog _catalogApi;
    private readonly PublicMetadata PublicMetadataClient;
    private readonly OfflineLibrary _offline;
    private readonly DispatcherTimer SearchDebounceTimer;
    /// <summary>
    /// Title details cached by string key, empty until entries are added.
    /// </summary>
    private readonly Dictionary<string, TitleDetails> _knownDetails = [];
    private CancellationTokenSource? SectionCancel;
    private CancellationTokenSource? DetailsCancel;
    private CancellationTokenSource? SportsCancel;
    private CancellationTokenSource? _catalogRequest;
    /// <summary>
    /// Load state is kept per media kind, and LoadingKinds is a set, so adding a kind that is
    /// already present has no effect.
    /// </summary>
    private readonly Dictionary<MediaKind, CatalogLoad> _catalogStates = [];
    private readonly HashSet<MediaKind> LoadingKinds = [];

    // --- session and catalogue served by the portal ---
    private SourceSession? _session;
    private Catalog? _catalog;
    private CatalogCard[] CatalogCards = [];
    private ActorCard[] ActorCards = [];
    private SportsEvent[] _sports = [];
    private DateTimeOffset _sportsFetchedAt;

    // --- current selection (title/episode and details) ---
    private CatalogItem? SelectedItem;
    private TitleDetails? SelectedDetails;
    private MediaKind CurrentKind;
    private string? CurrentView;
    private string? ActiveBrand;
    private bool IsSettingSelection;
    private bool AcceptsUserChanges;
    private CaptionSession? CaptionQuery;

    // --- captions ---
    private const string CaptionHintText = "Para gerar legendas pelo áudio, aumente o volume do IXRONIX. As legendas prontas funcionam no mudo.";
    private CancellationTokenSource? _speechCts;
    private Window? _captionDialog;
    private int SpeechGeneration;
    private long SpeechCaptionHideAt, LastSpeechPlayerTime;
    private string? _speechInfo;
    private readonly List<string> AttachedSubtitleFiles = [];

    private readonly Dictionary<MediaKind, Task> _sectionTasks = [];
    private readonly Dictionary<MediaKind, DateTimeOffset> _catalogUpdatedAt = [];
    /// <summary>
    /// Maps a control to the cards it shows and the source that cancels loading them.
    /// </summary>
    private readonly Dictionary<Control, (CatalogCard[] Cards, CancellationTokenSource Cts)> CardLoadRequests = [];
    private readonly DispatcherTimer _resizeTimer;
    /// <summary>
    /// Starts at one column rather than the default zero.
    /// </summary>
    private int ColumnCount = 1;
    private Window? _chromecastGuide;
    private readonly ConnectionTest _connectionTest;
    private CancellationTokenSource? ConnectionCancel;
    private readonly DispatcherTimer ConnectionTimer;
    /// <summary>
    /// Nullable tuple that is null when no button and card pair is recorded.
    /// </summary>
    private (Button Button, CatalogCard Card)? FocusedCard;
    private readonly List<DownloadJob> Downloads = [];
    private readonly DispatcherTimer _storageTimer;
    private Task? DownloadCleanupTask;
    private bool _readingStorage;
    private FilmographyState? CurrentFilmography;
    private readonly DispatcherTimer _fullscreenIdle;
    private bool IsPointerDown;
    private Point? LastPointerPosition;
    /// <summary>
    /// Created once with StandardCursorType.None, a cursor that draws nothing, so the same instance
    /// can be reused whenever the pointer should be hidden.
    /// </summary>
    private readonly Cursor HiddenCursor = new(StandardCursorType.None);
    private CatalogCard[] FeaturedCards = [];
    private readonly DispatcherTimer HomeRenderTimer;
    private readonly Dictionary<string, ProgressPoint> SavedProgress = [];
    private LibraryFilter ActiveLibraryFilter;
    private bool IsSettingSeason;
    private bool? IsCompactLayout;
    private bool IsVideoAlignmentQueued;
    private bool IsLinuxFullscreen;
    private WindowPlacement? _linuxFullscreenPlacement;
    private WindowPlacement? _linuxNormalPlacementRestore;
    private int PlacementRestoreGeneration;
    private int PlacementRestoreAttempts;
    private bool IsPlacementRestoreQueued;
    private bool IsFullscreenRestoreArmed;

    // --- programme guide and live channels ---
    private readonly Dictionary<string, (DateTimeOffset FetchedAt, IReadOnlyList<Programme> Programmes)> EpgCache = [];
    /// <summary>
    /// The programme cache above stores each list with its fetch time, so an entry's age can be
    /// measured against it.
    /// </summary>
    private readonly DispatcherTimer EpgRefreshTimer;
    private CatalogItem? LiveChannel;
    private bool _livePlaying;
    private string? LiveVideoSize;
    private CancellationTokenSource? EpgCancel;
    private MenuFlyout? _tracksMenu;
    private MatchReminder? PendingReminder;
    private string? PendingReminderListKey;
    private Panel? ReminderPanelHome;
    private readonly Dictionary<MediaKind, BrowseState> SectionViews = [];
    private BrowseState? CurrentSectionView;
    private bool IsRestoringSection;
    private string? _renderedQuery;
    private readonly DispatcherTimer NextEpisodeCountdownTimer;
    private SourceSession? NextEpisodeSession;
    private CatalogItem? NextEpisodeSeries;
    private Episode[]? SeriesEpisodes;
    /// <summary>
    /// Null when no countdown time is set.
    /// </summary>
    private long? _nextEpisodeCountdownAt;
    private bool IsStartingNextEpisode;

    // --- playlists paired with other devices ---
    private readonly DispatcherTimer _pairingTimer;
    private DeviceIdentity? _device;
    private DeviceContactCache? ContactCache;
    private PairedPlaylist[]? PairedPlaylists;
    private string? PlaylistName;
    private Guid? OpenPlaylistId;
    private bool _refreshingLists;
    private bool _signingIn;
    private CancellationTokenSource? PlaylistOpenCancel;

    // --- window placement and playback ---
    private WindowPlacement? _floatingPlacement;
    private WindowPlacement? NormalPlacement;
    private PixelPoint _normalPosition;
    private Size _normalSize;
    private bool IsShuttingDown;
    private bool IsShutdownComplete;
    private bool IsLivePlayback;
    private LibVLC? LibVlc;
    /// <summary>
    /// Pairs the text scale with a flag that says whether scaling is enabled.
    /// </summary>
    private (TextScale Scale, bool Enabled) TextScaleSetting;
    private MediaPlayer? _player;
    private HttpMediaInput? ActiveMediaInput;
    private string? CurrentProgressKey;
    private PlaybackBookmark? _playbackBookmark;
    private bool IsResumePending;
    private VideoResolution CurrentResolution;
    private long _pendingSeek;
    private long LastPositionMs;
    private long MediaDurationMs;
    private bool IsSeeking;
    private bool IsBuffering;
    private PlaybackQuality PlaybackTelemetry;
    private DateTimeOffset LastProgressSaveAt;
    private WindowState _beforeFullscreen;
    private readonly DispatcherTimer PlaybackTickTimer;
    private CancellationTokenSource? PlaybackCancel;
    private Func<Task>? OverlayRestartHandler;
    private long? _startWatchdogSince;
    private Func<Task>? StartWatchdogHandler;
    private Task? _playerStop;
    private long PlayerGeneration;
    private PlaylistPickerWindow? PlaylistPicker;
    private bool IsOpeningPlaylist;
    /// <summary>
    /// When invoked, yields a new HttpClient and portal pair. It is null until assigned.
    /// </summary>
    private Func<(HttpClient Http, X3Portal Portal)>? PortalFactory;

    // --- start at login, downloads and updates ---
    private const string RunKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    /// <summary>
    /// Used with RunKeyPath, the Windows registry Run key whose values name programs started at
    /// sign-in. This is the value name for this app.
    /// </summary>
    private const string StartupValueName = "LorneLinDesktop";
    private CancellationTokenSource? SmartDownloadCancel;
    private bool IsUpdateDownloading;
    private DownloadedTitle? CurrentDownload;
    /// <summary>
    /// The array references are readonly, but their slots are not, so each slot's cancellation
    /// source or card set can be replaced on its own.
    /// </summary>
    private readonly CancellationTokenSource[] SuggestionCancels;
    private readonly CatalogCard[][] SuggestionCards;
    /// <summary>
    /// Each entry stores ranked items alongside the catalogue, profile id and seed key they were
    /// ranked for.
    /// </summary>
    private readonly List<(Catalog Catalog, string ProfileId, string SeedKey, CatalogItem[] Ranked)> SuggestionCache;
    private readonly DispatcherTimer _updateTimer;
    private Version? LatestVersion;
    private bool _checkingUpdate;
    private bool IsUpdateAvailable;

    /// <summary>
    /// Static, so a single delegate is shared by every MainWindow instance instead of being held
    /// per window.
    /// </summary>
    private static Action<object>? UiThreadAction;
}
