/*
 * Event handlers and small helpers for the main window. Timer ticks run deferred catalog, home,
 * resize, guide and playback work, and pointer and key handlers drive the fullscreen player
 * controls. Window open, move and resize events save the normal placement. Episode and catalog
 * list containers manage per-container thumbnail requests: each request is released when its
 * container is cleared or prepared again, and new ones are linked to the shared episode load
 * cancellation. Saved progress is merged from loaded bookmarks, keeping the newest point per item.
 * Catalog cards carry progress and favourite flags, which ItemsMatchCards compares against a
 * control's current items.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using LibVLCSharp.Shared;
using System.Runtime.InteropServices;
using Vosk;
using System.Text.Json;
using System.Threading.Channels;
using System.Diagnostics.CodeAnalysis;
using App.Resources;
using LorneLin.Core;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built once from a string-table culture code and shared by every window instance.
    /// </summary>
    private static readonly CultureInfo _culture = CultureInfo.GetCultureInfo(StringTable.GetString20());
    /// <summary>
    /// Each entry pairs a code with a display name; IsCaptionLanguageMatch compares only the Code
    /// element, by ordinal string equality, with the saved caption preference.
    /// </summary>
    private static readonly (string Code, string Name)[] _languageOptions =
    [(StringTable.GetString20(), StringTable.GetString633()), (StringTable.GetString96(), StringTable.GetString634()), (StringTable.GetString99(), StringTable.GetString635())];
    /// <summary>
    /// Case-insensitive comparer tied to the same culture code as the culture field above.
    /// </summary>
    private static readonly StringComparer _languageComparer = StringComparer.Create(CultureInfo.GetCultureInfo(StringTable.GetString20()), ignoreCase: true);
    private static readonly Uri _editionUri = DesktopEdition.Manager;

    /// <summary>
    /// ResolvePlatformHandle runs only on the first read of Value, not when the type loads.
    /// </summary>
    private static readonly Lazy<nint> _lazyHandle = new(ResolvePlatformHandle);

    private void OnEpisodeContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        // Released first so a recycled container does not keep the previous card's request.
        ReleaseEpisodeCardRequest(e.Container);
        // No loading happens for an index outside EpisodeCards, without a session, or without an
        // episode load cancellation source.
        if (e.Index < 0 || e.Index >= EpisodeCards.Length || _session is not { } session ||
            EpisodeLoadCancel is not { } cancel)
        {
            return;
        }
        var card = EpisodeCards[e.Index];
        // Skips cards already requested, cards without a thumbnail, and thumbnails equal to the
        // selected item's cover.
        if (card.Requested || card.Episode.Thumbnail is not { } thumbnail || thumbnail == SelectedItem?.Cover)
        {
            return;
        }
        // Set before loading starts, so preparing the same card again cannot start a second load.
        card.Requested = true;
        // The linked source is cancelled when the episode load source is cancelled, yet it can
        // also be cancelled alone.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
        // Keyed by container so the request can be found again when that container is cleared or
        // reused.
        EpisodeCardRequests[e.Container] = (card, cts);
        // Not awaited; the load runs in the background under the linked token.
        _ = LoadEpisodeThumbnailAsync(card, session, thumbnail, cts.Token);
    }

    private void OnEpisodeContainerCleared(object? sender, ContainerClearingEventArgs e)
    {
        ReleaseEpisodeCardRequest(e.Container);
    }

    private void OnRenderTimerTick(object? sender, EventArgs e)
    {
        // Stopping the timer makes each tick a one-shot delay until the timer is started again.
        SearchDebounceTimer.Stop();
        if (CatalogGrid.IsVisible)
        {
            RenderCatalog(true);
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        // Escape closes the detail overlay first, and only otherwise leaves the filmography; with
        // neither open the key is left unhandled.
        if (DetailOverlayGrid.IsVisible)
        {
            OnDetailCloseClick(null, e);
        }
        else if (IsFilmography && ViewAreaGrid.IsVisible)
        {
            LeaveFilmography(null, e);
        }
        else
        {
            return;
        }
        e.Handled = true;
    }

    private void UpdateSectionHeader(Button button, TextBlock count, MediaKind kind)
    {
        var label = GetMediaKindTitle(kind);
        var itemCount = GetCatalogItems(kind).Count();
        // Zero is shown only once the kind's catalog is complete. For example, with 0 items and an
        // incomplete or missing state, the count is hidden and the accessible name is the plain
        // label.
        count.IsVisible = itemCount > 0 || _catalogStates.GetValueOrDefault(kind)?.Complete == true;
        count.Text = FormatNumber(itemCount);
        // When the count is shown, the accessible name is the label, a string-table separator, the
        // formatted count and a closing string-table piece.
        AutomationProperties.SetName(button, count.IsVisible ? string.Concat(label, StringTable.GetString221(), count.Text, StringTable.GetString38()) : label);
    }

    private CatalogRow BuildCatalogRow(CatalogCard[] cards) => new(cards, ColumnCount);

    private void OnCatalogContainerCleared(object? sender, ContainerClearingEventArgs e)
    {
        ReleaseCardLoadRequest(e.Container);
    }

    private void OnResizeTimerTick(object? sender, EventArgs e)
    {
        _resizeTimer.Stop();
        // Live catalogs are never reflowed here.
        if (CatalogGrid.IsVisible && CurrentKind != MediaKind.Live)
        {
            ReflowCatalog();
        }
    }

    private CatalogRow BuildSecondaryCatalogRow(CatalogCard[] cards) => new(cards, ColumnCount);

    private void OnConnectionTimerTick(object? sender, EventArgs e)
    {
        // A running connection test is cancelled when the view is not the one tested, the window
        // is inactive, or playback or a download is active; the timer itself keeps ticking.
        if (CurrentView != StringTable.GetString111() || !IsActive || HasActivePlaybackOrDownload())
        {
            ConnectionCancel?.Cancel();
        }
    }

    private void OnClosedDisposeConnectionTest(object? sender, EventArgs e)
    {
        // The timer is stopped before disposal so no tick can touch the disposed test.
        ConnectionTimer.Stop();
        ConnectionCancel?.Cancel();
        _connectionTest.Dispose();
    }

    private void OnStorageTimerTick(object? sender, EventArgs e)
    {
        // Not awaited; the refresh continues after the tick returns.
        RefreshDownloadStorageAsync();
    }

    private void OnClosedStopStorageTimer(object? sender, EventArgs e)
    {
        _storageTimer.Stop();
    }

    private DownloadStorageSnapshot ReadDownloadStorage()
    {
        return DownloadStorage.Read(_local.DownloadsDirectory);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        var point = e.GetPosition(PlayerGrid);
        // Events with no movement relative to PlayerGrid do not reveal the controls.
        if (LastPointerPosition == point)
        {
            return;
        }
        LastPointerPosition = point;
        RevealFullscreenControls();
    }

    private void OnPlayerPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        IsPointerDown = true;
        RevealFullscreenControls();
        // Only a left-button double-click outside the overlays toggles fullscreen; Handled stops
        // further routing.
        if (e.ClickCount == 2 && e.GetCurrentPoint(PlayerGrid).Properties.IsLeftButtonPressed &&
            !IsInsideOverlay(e.Source))
        {
            ToggleFullscreen(null, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        IsPointerDown = false;
        RevealFullscreenControls();
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Capture loss only clears the pressed flag and does not reveal the controls.
        IsPointerDown = false;
    }

    private void OnFullscreenHideTick(object? sender, EventArgs e)
    {
        // Controls stay visible while a pointer is held, the tracks menu is open, or the
        // next-episode countdown shows.
        if (IsPointerDown || _tracksMenu is not null || NextEpisodeCountdownBorder.IsVisible)
        {
            return;
        }
        HideFullscreenControls();
    }

    private void OnWindowStateChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != WindowStateProperty)
        {
            return;
        }
        if (WindowState == WindowState.FullScreen)
        {
            // Stored only on entry from another state. For example, Maximized to FullScreen stores
            // Maximized, and a FullScreen to FullScreen change keeps the stored value.
            if (e.OldValue is WindowState state && state != WindowState.FullScreen)
            {
                _beforeFullscreen = state;
            }
        }
        UpdateWindowLayout();
    }

    private void FocusVideoIfFullscreen()
    {
        if (IsVideoFullscreen)
        {
            PlayerGrid.Focus();
        }
    }

    private void OnHomeTimerTick(object? sender, EventArgs e)
    {
        HomeRenderTimer.Stop();
        RenderHome();
    }

    private bool IsCatalogItemTracked(CatalogItem item)
    {
        return SavedProgress.ContainsKey(item.Key);
    }

    private DateTimeOffset GetCatalogItemUpdatedAt(CatalogItem item)
    {
        // The indexer throws for an untracked item, so callers must check IsCatalogItemTracked
        // first.
        return SavedProgress[item.Key].UpdatedAt;
    }

    private CatalogCard CreateTrackedCatalogCard(CatalogItem item)
    {
        // Requires a saved progress entry for the item, like GetCatalogItemUpdatedAt.
        return CreateCatalogCardWithProgress(item, SavedProgress[item.Key]);
    }

    private CatalogCard CreateFavoriteCard(CatalogItem item)
    {
        return CreateCatalogCardWithProgress(item);
    }

    private CatalogCard CreatePlainCatalogCard(CatalogItem item)
    {
        return CreateCatalogCardWithProgress(item);
    }

    private CatalogCard CreateUnmarkedCatalogCard(CatalogItem item)
    {
        return CreateCatalogCardWithProgress(item);
    }

    private bool IsCatalogIncomplete(MediaKind kind)
    {
        // A kind with no state entry counts as incomplete.
        return _catalogStates.GetValueOrDefault(kind)?.Complete != true;
    }

    private CatalogCard CreateCatalogCardWithProgress(CatalogItem item, ProgressPoint? progress = null)
    {
        return new CatalogCard(item) { Progress = progress, IsFavorite = IsFavorite(item) };
    }

    internal static bool ItemsMatchCards(ItemsControl control, CatalogCard[] items)
    {
        // Compares item, progress and favourite flag pairwise and in order; Cast throws if the
        // control holds anything other than CatalogCard.
        return control.Items.Cast<CatalogCard>().Select(card => (card.Item, card.Progress, card.IsFavorite))
            .SequenceEqual(items.Select(card => (card.Item, card.Progress, card.IsFavorite)));
    }

    private void OnCatalogGridSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateResponsiveLayout();
    }

    private void RestoreBookmark(PlaybackBookmark bookmark, ref ProgressIndex loaded)
    {
        // The lookup uses the bookmark's storage key, while SavedProgress below is keyed by its
        // item key.
        if (loaded.ProgressPoints.TryGetValue(bookmark.StorageKey(), out var point))
        {
            RestoreBookmarkIfNewer(bookmark, point, ref loaded);
        }
    }

    private void RestoreBookmarkIfNewer(PlaybackBookmark bookmark, ProgressPoint point, ref ProgressIndex loaded)
    {
        // Items the profile dismissed from continue-watching are never restored.
        if (_local.Library(loaded.ProfileId).DismissedContinue.Contains(bookmark.ItemKey))
        {
            return;
        }
        // The loaded point wins only if strictly newer. For example, a current entry and a point
        // with equal timestamps keep the current entry.
        if (!SavedProgress.TryGetValue(bookmark.ItemKey, out var current) ||
            current.UpdatedAt < point.UpdatedAt)
        {
            // Stores a copy of the point with the bookmark attached.
            SavedProgress[bookmark.ItemKey] = point with { Bookmark = bookmark };
        }
    }

    private void OnLiveGuideTick(object? sender, EventArgs e)
    {
        RefreshLiveGuide();
    }

    private bool IsTagMatchingSelection(Button control)
    {
        return Equals(control.Tag, ActiveBrand);
    }

    private void OnNextEpisodeTick(object? sender, EventArgs e)
    {
        TickNextEpisode();
    }

    private void OnPositionChangedSavePlacement(object? sender, PixelPointEventArgs e)
    {
        SaveNormalPlacement();
    }

    private void OnClientSizeChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only client size changes save placement; other property changes are ignored.
        if (e.Property == ClientSizeProperty)
        {
            SaveNormalPlacement();
        }
    }

    private void OnOpenedSavePlacement(object? sender, EventArgs e)
    {
        SaveNormalPlacement();
    }

    private void ClosePictureInPicture()
    {
        if (IsPictureInPicture)
        {
            ClosePlayer(null, new RoutedEventArgs());
        }
    }

    private void OnPlaybackUpdateTick(object? sender, EventArgs e)
    {
        UpdatePlayback();
    }

    private void OnVideoViewSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyVideoCrop();
    }

    private Guid? GetOpenPlaylistId()
    {
        // Without a session no playlist counts as open, whatever OpenPlaylistId holds.
        return _session is null ? null : OpenPlaylistId;
    }

    private static void UpdateRecentButton(Button button, MediaKind kind, ref LibraryContext state)
    {
        var count = state.Profile.Recent(kind).Count;
        button.Content = string.Concat(GetMediaKindTitle(kind), StringTable.GetString47(), FormatNumber(count));
        // The button is disabled when the profile has no recent entries of this kind.
        button.IsEnabled = count > 0;
    }

    private bool IsCaptionLanguageMatch((string Code, string Name) item)
    {
        return item.Code == _local.Preferences.CaptionLanguage;
    }

    /// <summary>
    /// Reads the same downloads directory as ReadDownloadStorage.
    /// </summary>
    private DownloadStorageSnapshot ReadDownloadStorageForPanel()
    {
        return DownloadStorage.Read(_local.DownloadsDirectory);
    }
}
