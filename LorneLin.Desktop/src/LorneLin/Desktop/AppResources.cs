/*
 * Holds the playlist picker's fixed English texts as compile-time constants. It also defines the
 * record for one picker row, which pairs a paired playlist with the name, detail line and selected
 * flag that the row shows. The using directive is needed only for the PairedPlaylist type in that
 * record.
 */
using LorneLin.Core;

namespace LorneLin.Desktop;

/// <summary>Texts of the playlist picker, read through x:Static in PlaylistPickerWindow.axaml.</summary>
public static class AppResources
{
    public const string PickPlaylistTitle = "Choose a playlist";
    public const string PickPlaylistText = "Playlists paired with this device are listed here. Open one to load its catalogue.";
    public const string PlaylistSelected = "In use";
    public const string Open = "Open";
    public const string NoPlaylistsTitle = "No playlists yet";
    public const string NoPlaylistsText = "Pair a playlist with this device on the web manager, then load the list again.";
    public const string ConnectionTitle = "Device connection";
    public const string ConnectionText = "Enter this device address and key on the web manager to pair playlists with it.";
    public const string Copy = "Copy";
    public const string LoadPlaylists = "Load playlists";
    public const string WebConnection = "Open web manager";
    public const string Close = "Close";
    public const string Server = "No playlist server is available.";
    /// <summary>
    /// Ends with the single ellipsis character, not three periods.
    /// </summary>
    public const string Loading = "Loading…";
    public const string PlaylistsLoaded = "Playlists loaded.";
    public const string ConnectionFailed = "The playlists could not be loaded. Check the connection and try again.";
    /// <summary>
    /// The text mentions only Escape, whatever the constant's name suggests.
    /// </summary>
    public const string EnterKeyHint = "Press Escape to close.";
    public const string TracksFormat = "Playlist";
    public const string ConnectionUnavailable = "The device identity is not available.";
    public const string DeviceIdCopied = "Device address and key copied.";
    public const string ClipboardUnavailable = "The clipboard is not available.";
    public const string BrowserFailed = "The browser could not be opened.";
}

/// <summary>One row of the playlist picker.</summary>
public sealed record PlaylistChoice(PairedPlaylist Playlist, string DisplayName, string Detail, bool IsSelected);
