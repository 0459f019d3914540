/*
 * Holds the user's appearance, playback, caption, download, parental PIN and progress settings as
 * a property bag with defaults, with System.Text.Json attributes controlling how one legacy value
 * is read and written.
 */
namespace LorneLin.Core;

/// <summary>
/// The user's appearance and playback settings (theme, perception mode, text
/// scale, live-guide layout).
/// </summary>
public sealed class PlayerPreferences
{
    public PerformanceMode Performance
    {
        get; set
        {
            // Any value not declared in PerformanceMode, such as an out-of-range integer cast, is
            // stored as Standard; until first set, the getter returns the enum's zero value.
            field = Enum.IsDefined(value) ? value : PerformanceMode.Standard;
        }
    }
    public TextScale TextScale { get; set; } = TextScale.Medium;
    public LiveFormat LiveFormat { get; set; }
    public bool SoftwareDecoding { get; set; }
    public string VideoLayout { get; set; } = Constants.FieldLabels.bx();
    public float PlaybackSpeed { get; set; } = 1f;
    public double FloatingWidth { get; set; } = 420;
    public double FloatingX { get; set; } = 1;
    public double FloatingY { get; set; } = 1;
    public bool TvGuideEnabled { get; set; } = true;
    public bool AutoPlayNextEpisode { get; set; } = true;
    public bool SuggestionsEnabled { get; set; }
    public bool CaptionSearch { get; set; }
    public bool CaptionAuto { get; set; }
    public string CaptionLanguage { get; set; } = Constants.FieldLabels.bY();
    public bool SmartDownloads { get; set; }
    public bool RemoveWatchedDownloads { get; set; }
    public TextScale SubtitleScale { get; set; } = TextScale.Medium;
    public bool SubtitleContrast { get; set; }
    /// <summary>
    /// Reads and writes the JSON name "LastDns" and leaves the property out of output while it is
    /// null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("LastDns")]
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyDns { get; set; }
    public string LastProfileId { get; set; } = Constants.FieldLabels.aI();
    public Guid? LastPlaylistId { get; set; }
    public bool ParentalProtectionEnabled { get; set; } = true;
    public string? PinSalt { get; set; }
    public string? PinHash { get; set; }
    public int FailedPinAttempts { get; set; }
    /// <summary>
    /// Defaults to DateTimeOffset.MinValue, a time already in the past.
    /// </summary>
    public DateTimeOffset PinLockedUntil { get; set; }
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive and culture-independent, so "A1" and "a1" are
    /// separate entries; the two dictionaries below use the same comparison.
    /// </summary>
    public Dictionary<string, ProgressPoint> Progress { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, VideoResolution> VideoResolutions { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, LocalLibraryProfile> Libraries { get; set; } = new(StringComparer.Ordinal);
    public List<DownloadedTitle> Downloads { get; set; } = [];
    public List<SavedSubscription> SavedSubscriptions { get; set; } = [];
}
