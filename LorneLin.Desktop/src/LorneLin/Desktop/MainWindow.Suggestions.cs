/*
 * Handles the window's pairing, download, suggestion, filmography and overlay actions. A pairing
 * refresh syncs the device's playlists through the portal with a 12-second limit, fills the
 * playlist combo, and may then open a playlist. Deleting a download renames the file to a staging
 * path before saving preferences, so a failed save can be rolled back. Suggestions are ranked off
 * the UI thread, kept in a small cache, and shown only if nothing changed meanwhile. Slot 0 of
 * SuggestionCancels and SuggestionCards is the home row and slot 1 the details row.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LorneLin.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Status text is requested only while no playlists are known yet, and this path never opens
    /// the last playlist.
    /// </summary>
    private async void RefreshPairing() => await RefreshPairingAsync(PairedPlaylists.Length == 0, false);

    private async Task RefreshPairingAsync(bool showStatus, bool preferLastPlaylist)
    {
        // Skips the refresh while another refresh or a sign-in runs, a picker is open, a playlist
        // is opening, another view is shown, or shutdown has begun.
        if (_refreshingLists || _signingIn || PlaylistPicker != null || IsOpeningPlaylist || CurrentView != StringTable.GetString105() || ShutdownCancel.IsCancellationRequested) return;
        if (_device == null) LoadDeviceIdentity();
        var device = _device; if (device == null) return;
        // The flag is set before the first await, so a second call returns at the guard until the
        // finally block clears it.
        _refreshingLists = true; UpdatePairingButtons();
        if (!showStatus) PairingStatusText.Text = StringTable.CachedText1262();
        PairedPlaylist? fallbackSelection = null;
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
            // The linked token fires on shutdown or after 12 seconds; a timeout that is not a
            // shutdown reaches the second catch and shows the generic failure text.
            linked.CancelAfter(TimeSpan.FromSeconds(12));
            var playlists = await _portal.SyncDeviceAsync(device.Mac, device.Key, device.Token, linked.Token, ContactCache);
            // Throws if the token fired while the sync was finishing, so a late result is never
            // applied to the combo.
            linked.Token.ThrowIfCancellationRequested();
            // The selection keeps the current item's Id, or else the remembered Id; if that Id is
            // no longer listed, the first playlist is selected.
            var remembered = _local.Preferences.LastPlaylistId; var selectedId = (PairedPlaylistCombo.SelectedItem as PairedPlaylist)?.Id ?? remembered; PairedPlaylists = playlists;
            PairedPlaylistCombo.ItemsSource = playlists; PairedPlaylistCombo.SelectedItem = playlists.FirstOrDefault(p => p.Id == selectedId) ?? playlists.FirstOrDefault();
            PairedPlaylistPanel.IsVisible = playlists.Length != 0;
            // Three texts by count: 0, 1, or the count followed by a suffix, so 3 playlists shows
            // "3" then the suffix text.
            PairingStatusText.Text = playlists.Length == 0 ? StringTable.CachedText1263() : playlists.Length == 1 ? StringTable.CachedText1264() : $"{playlists.Length}{StringTable.CachedText1265()}";
            // Prefers the remembered playlist; failing that, it picks one only when exactly one
            // exists.
            if (preferLastPlaylist) fallbackSelection = playlists.FirstOrDefault(p => p.Id == remembered) ?? (playlists.Length == 1 ? playlists[0] : null);
        }
        catch (OperationCanceledException) when (ShutdownCancel.IsCancellationRequested) { }
        catch (Exception ex) when (ex is PlayerException || ex is JsonException || ex is IOException || ex is OperationCanceledException) { PairingStatusText.Text = ex is PlayerException ? ex.Message : StringTable.CachedText1266(); }
        finally { _refreshingLists = false; UpdatePairingButtons(); }
        // Runs after the finally block has cleared the refresh flag, and outside the try, so its
        // exceptions are not caught here.
        if (fallbackSelection != null) await LoadPlaylistAsync(fallbackSelection);
    }

    /// <summary>
    /// Unlike the refresh, it throws when no device identity exists and lets sync errors reach the
    /// caller.
    /// </summary>
    private async Task<PairedPlaylist[]> LoadPairedPlaylistsAsync(CancellationToken ct)
    {
        var device = _device ?? throw new PlayerException(StringTable.CachedText1267());
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, ShutdownCancel.Token);
        linked.CancelAfter(TimeSpan.FromSeconds(12));
        var playlists = await _portal.SyncDeviceAsync(device.Mac, device.Key, device.Token, linked.Token, ContactCache);
        linked.Token.ThrowIfCancellationRequested();
        PairedPlaylists = playlists;
        return playlists;
    }

    private async void DeleteSelectedDownload()
    {
        var selected = DownloadedList.SelectedItem as DownloadedTitle;
        if (selected == null || !_local.Allows(selected.Adult)) return;
        var confirmed = await ShowConfirmationAsync(StringTable.CachedText1268(), selected.Title + StringTable.CachedText1269(), StringTable.CachedText1270(), StringTable.GetString51(), false);
        if (confirmed != true) return;
        var path = _offline.LocalPath(selected);
        // A null path means there is no file to delete, so the list is only redrawn.
        if (path == null) { RenderDownloads(); return; }
        var staging = path + StringTable.GetString361();
        try
        {
            // The staging rename runs before the save, so if saving preferences fails, the record
            // is re-added and the file moved back.
            File.Move(path, staging);
            _local.Preferences.Downloads.Remove(selected);
            try { _local.Save(); }
            catch
            {
                _local.Preferences.Downloads.Add(selected);
                File.Move(staging, path);
                // The catch below handles the rethrown error only when it is an IO or access
                // exception.
                throw;
            }
            File.Delete(staging);
            RenderDownloads();
            Status(StringTable.CachedText1271());
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            RenderDownloads();
            Status(StringTable.CachedText1272());
        }
    }

    private async Task LoadSuggestionsAsync(bool forDetails)
    {
        ClearSuggestionRow(forDetails);
        if (!_local.Preferences.SuggestionsEnabled) return;
        var session = _session;
        if (session == null || (forDetails && SelectedItem == null)) return;
        var slot = forDetails ? 1 : 0;
        var anchor = forDetails ? SelectedItem : null;
        var catalog = _catalog;
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        SuggestionCancels[slot] = cancel;
        var token = cancel.Token;
        // The seeds are the anchor's key alone, or up to 20 favorites plus up to 20 distinct
        // progress keys for this profile, most recent first.
        var seedKeys = anchor != null
            ? new[] { anchor.Key }
            : _local.Library(session.ProfileId).Favorites.Take(20)
                .Concat(_local.Preferences.Progress.Values.Where(p => p.ProfileId == session.ProfileId).OrderByDescending(p => p.UpdatedAt).Select(p => p.Key).Distinct().Take(20))
                .ToArray();
        // The key combines the seeds, the parental flag and the hidden categories, so a change to
        // any of them misses the cache.
        var cacheKey = string.Join(StringTable.GetString267(), seedKeys) + StringTable.GetString43() + _local.ParentalEnabled.ToString() + StringTable.GetString43() + string.Join(StringTable.GetString267(), CurrentLibrary?.HiddenCategories ?? new HashSet<string>());
        try
        {
            // When no entry matches, FirstOrDefault yields a default tuple whose Ranked is null,
            // which forces a new ranking.
            var ranked = SuggestionCache.FirstOrDefault(s => s.Catalog == catalog && s.ProfileId == session.ProfileId && s.SeedKey == cacheKey).Ranked;
            if (ranked == null)
            {
                var items = GetCatalogItems(MediaKind.Movie).Concat(GetCatalogItems(MediaKind.Series)).ToArray();
                // The 200 ms delay lets a quick follow-up cancel this call before ranking starts.
                await Task.Delay(200, token);
                ranked = await Task.Run(() => RankSuggestions(items, seedKeys), token);
                SuggestionCache.Insert(0, (catalog, session.ProfileId, cacheKey, ranked));
                // Newest entries go first and only three are kept.
                if (SuggestionCache.Count > 3) SuggestionCache.RemoveAt(3);
            }
            // Rechecks state after the awaits, so results for an old session, a changed selection
            // or a disabled setting are dropped.
            if (token.IsCancellationRequested || _session != session || !_local.Preferences.SuggestionsEnabled || (forDetails && SelectedItem != anchor)) return;
            // The parental filter runs at display time, so cached rankings stay unfiltered.
            SuggestionCards[slot] = FilterByParentalRules(ranked).Select(item => CreateCatalogCard(item)).ToArray();
            (forDetails ? DetailSuggestionsList : HomeSuggestionsList).ItemsSource = SuggestionCards[slot];
            (forDetails ? DetailSuggestionsPanel : HomeSuggestionsPanel).IsVisible = true;
            // The empty hint uses the unfiltered count.
            if (!forDetails) HomeSuggestionsEmptyText.IsVisible = ranked.Length == 0;
        }
        catch (OperationCanceledException) { }
        catch { (forDetails ? DetailSuggestionsPanel : HomeSuggestionsPanel).IsVisible = false; }
    }

    private async void ReloadFilmography()
    {
        var session = _session;
        if (session == null || !session.IsAuthorized) return;
        var filmography = CurrentFilmography;
        // Skips the reload while the filmography is already loading.
        if (filmography == null || filmography.Loading) return;
        await LoadFilmographyAsync(filmography, session, true);
    }

    private async void RestartFromOverlay()
    {
        if (!VideoOverlayBorder.IsVisible) return;
        // The handler is copied to a local before awaiting, so the call is unaffected if the field
        // changes meanwhile.
        var stop = OverlayRestartHandler;
        if (stop == null) return;
        try { await stop(); }
        catch (Exception ex) { Status(Friendly(ex, StringTable.CachedText1273())); }
    }
}
