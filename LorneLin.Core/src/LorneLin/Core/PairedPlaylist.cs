namespace LorneLin.Core;

// A paired Xtream playlist as the user knows it: a friendly name typed at
// setup and the account's host. Pure value record.
public sealed record PairedPlaylist(Guid Id, string Name, string Host)
{
    /// <summary>
    /// Computed on each read, so record equality still compares the raw Name.
    /// </summary>
    public string DisplayName => PlaylistDisplayName.Safe(Name);
}
