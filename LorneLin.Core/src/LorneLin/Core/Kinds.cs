/*
 * Shared enums, an exception for playlist access that has been withdrawn, and constant strings for
 * media-connection errors and stored file names.
 */
namespace LorneLin.Core;

/// <summary>
/// XtreamCatalog.LoadSectionAsync treats any value other than Live or Movie as Series, and
/// LocalLibraryProfile.Recent throws for any other value.
/// </summary>
public enum MediaKind { Live, Movie, Series }

public enum PerformanceMode { Standard, Economy, Automatic }

public enum TextScale { Compact, Medium, Large }

public enum LiveFormat { Hls, Ts }

public enum PlaybackFormat { Direct, File, Hls, TransportStream, Mp4, Mkv }

public enum SupportStage { Opening, Playing, Storage, Failed, Interrupted, Finished }

/// <summary>
/// FilmographyIndex.Match returns Candidate when a title matches with a fitting or missing year but
/// does not confirm a single credit.
/// </summary>
public enum CreditMatch { None, Candidate, Confirmed }

/// <summary>
/// LoadSectionAsync never catches this exception, so it skips the category-by-category fallback and
/// reaches the caller.
/// </summary>
public sealed class AccessRevokedException : PlayerException
{
    public AccessRevokedException() : base("Access to this playlist is no longer authorized.") { }
}

/// <summary>Messages of the HTTP media connection.</summary>
internal static class XText
{
    internal const string StreamEndedEarly = "The server closed the media stream before the end of the requested range.";
    internal const string CannotSeek = "This media stream can't be moved to that position.";
    internal const string InvalidRange = "The server answered the media request with an invalid range.";
    internal const string MediaChanged = "The media changed on the server while it was playing.";
}

/// <summary>Names of the files the player keeps, and the parental PIN that counts as none.</summary>
internal static class StoreSecurityPolicy
{
    internal const string StateFileName = "preferences.json";
    internal const string UpdateNoticesDirectory = "update-notices";
    internal const string DefaultParentalPin = "0000";
}
