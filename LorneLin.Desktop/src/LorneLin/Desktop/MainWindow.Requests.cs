/*
 * Loads data for the main window in the background: a channel's programme guide, actor photos,
 * sports events, subscription expiry and catalog sections. It also runs a dialog that hides
 * categories and opens external links. Each loader ties its work to a cancellation token. After
 * each await it checks again that the session, the selected channel or the view has not changed
 * before it touches state, so late results are dropped. Awaits use ConfigureAwait(true), so the
 * code after them runs back on the UI context and can update controls. Changed local data is
 * written through SaveLocalState, and the UI is redrawn through the render and update helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fetches the guide for a channel and falls back to cached programmes if the fetch fails. It
    /// stores the result in EpgCache, which is kept within the guide-channel budget.
    /// </summary>
    private async Task LoadGuideAsync(CatalogItem item)
    {
        if (_session is not { } session) return;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        // Storing the source in EpgCancel lets other code cancel this fetch. The using disposes
        // the source when the method exits.
        EpgCancel = cancellation;

        IReadOnlyList<Programme> programmes;
        try
        {
            try
            {
                programmes = await _catalogApi.GuideAsync(session, item, cancellation.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // A fetch that was cancelled ends the method with no fallback and no cache write.
                return;
            }
            catch (Exception)
            {
                // For a key that is not cached, GetValueOrDefault returns a default tuple whose
                // Programmes is null, so the result becomes an empty list.
                programmes = EpgCache.GetValueOrDefault(item.Key).Programmes ?? Array.Empty<Programme>();
            }
        }
        finally
        {
            // The field is cleared only if no later call has already replaced it with its own
            // source.
            if (ReferenceEquals(EpgCancel, cancellation)) EpgCancel = null;
        }

        // The result is dropped if the session changed or the live channel is no longer this item.
        if (cancellation.IsCancellationRequested || _session != session || LiveChannel != item) return;
        EpgCache[item.Key] = (DateTimeOffset.UtcNow, programmes);
        // Only the single entry with the oldest FetchedAt is evicted. With a budget of 3, adding a
        // fourth channel leaves Count at 4, which is more than 3, so the oldest entry is removed.
        if (EpgCache.Count > _local.Budget.GuideChannels)
            EpgCache.Remove(EpgCache.MinBy(entry => entry.Value.FetchedAt).Key);
        UpdateProgrammeGuide();
    }

    /// <summary>
    /// Loads the person's photo at size 240. If the card was removed or the token was cancelled
    /// while loading, the bitmap is disposed instead of being attached.
    /// </summary>
    private async Task LoadActorPhotoAsync(ActorCard card, SourceSession session, CancellationToken cancellation)
    {
        var photo = card.Person.Photo;
        if (photo is null) return;
        var bitmap = await LoadArtworkAsync(session, photo, 240, cancellation).ConfigureAwait(true);
        if (bitmap is null) return;
        if (cancellation.IsCancellationRequested || !ActorCards.Contains(card)) bitmap.Dispose();
        else card.SetPhoto(bitmap);
    }

    private async Task RefreshSportsAsync(bool forced)
    {
        // Cancels and disposes any earlier refresh so that only the newest request can update the
        // list.
        SportsCancel?.Cancel();
        SportsCancel?.Dispose();
        SportsCancel = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        var cancellation = SportsCancel.Token;

        if (SportCombo.ItemsSource is null)
        {
            // The combo gets its five labels only once, on the first refresh.
            SportCombo.ItemsSource = new[] { StringTable.GetString136(), StringTable.CachedText1211(), StringTable.CachedText1212(), StringTable.CachedText1213(), StringTable.CachedText1214() };
            SportCombo.SelectedIndex = 0;
        }

        // Cached events count as fresh for 5 minutes. For example, a fetch made 3 minutes ago and
        // a call that is not forced just re-renders without a network call.
        if (!forced && DateTimeOffset.UtcNow - _sportsFetchedAt < TimeSpan.FromMinutes(5))
        {
            RenderSports();
            return;
        }

        ViewSubtitleText.Text = StringTable.CachedText1215();

        try
        {
            var events = await _portal.SportsAsync(cancellation).ConfigureAwait(true);
            // A result that arrives after cancellation, or after the user left the view this
            // method checks, is discarded.
            if (cancellation.IsCancellationRequested || CurrentView != StringTable.GetString113()) return;

            _sports = events.ToArray();
            // Local state is saved only when Reconcile reports that the stored reminders changed.
            if (_session is { } session && MatchReminder.Reconcile(_local.Library(MatchListKey(session)).MatchReminders, events, DateTimeOffset.UtcNow))
                SaveLocalState();
            // The timestamp is set only on success, so after a failure the next call fetches again
            // even when not forced.
            _sportsFetchedAt = DateTimeOffset.UtcNow;
            RenderSports();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // On failure the list is cleared and a message is shown. _sportsFetchedAt is left
            // unchanged.
            if (cancellation.IsCancellationRequested || CurrentView != StringTable.GetString113()) return;
            _sports = Array.Empty<SportsEvent>();
            SportsList.ItemsSource = null;
            SportsMessageText.Text = StringTable.CachedText1216();
            SportsMessageText.IsVisible = true;
            ViewSubtitleText.Text = StringTable.CachedText1217();
        }
    }

    /// <summary>
    /// Limits the expiry lookup to 9 seconds. A timeout or one of the listed errors leaves expiry
    /// null, and the session info is still updated unless the caller's token was cancelled or the
    /// session changed.
    /// </summary>
    private async Task LoadSubscriptionExpiryAsync(SourceSession session, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(9));
        DateTimeOffset? expiry = null;
        try
        {
            expiry = await _catalogApi.SubscriptionExpiryAsync(session, timeout.Token).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or PlayerException or OperationCanceledException)
        {
        }
        if (!cancellation.IsCancellationRequested && _session == session)
            UpdateSessionInfo(session, expiry, false);
    }

    /// <summary>
    /// Shows a modal dialog of checkboxes, one per category of the current kind, and stores the
    /// unchecked ones as hidden categories.
    /// </summary>
    private async void ConfigureCategoriesAsync()
    {
        if (_session is not { } session || CurrentLibrary is not { } library) return;
        var kind = CurrentKind;
        // Names are the distinct categories that _local.Allows, sorted with _languageComparer. If
        // there are none, no dialog is shown.
        var names = _catalog.In(kind).Where(x => _local.Allows(x.Adult)).Select(x => x.Category).Distinct().OrderBy(x => x, _languageComparer).ToArray();
        if (names.Length == 0) return;

        // A box starts checked when its category is not in HiddenCategories.
        var boxes = names.Select(name => new CheckBox { Content = name, IsChecked = !library.HiddenCategories.Contains(HiddenCategoryKey(kind, name)), Classes = { Strings.Get("category_row") } }).ToArray();
        var window = new Window { Title = StringTable.CachedText1218() + GetMediaKindTitle(kind), Width = 450, Height = 485, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        window.Classes.Add(StringTable.GetString638());
        var list = new StackPanel { Spacing = 5 };
        foreach (var box in boxes) list.Children.Add(box);
        var select = new Button { Content = StringTable.CachedText1219(), IsDefault = true, Classes = { StringTable.GetString292() } };
        select.Click += (_, _) => window.Close(true);
        var cancel = new Button { Content = StringTable.GetString51(), IsCancel = true, Classes = { StringTable.GetString679() } };
        cancel.Click += (_, _) => window.Close(false);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        actions.Children.Add(cancel);
        actions.Children.Add(select);
        var content = new Grid { Margin = new Thickness(20), RowDefinitions = new RowDefinitions(StringTable.CachedText1220()), RowSpacing = 13 };
        content.Children.Add(new TextBlock { Text = StringTable.CachedText1221() });
        var scroll = new ScrollViewer { Content = list };
        Grid.SetRow(scroll, 1);
        Grid.SetRow(actions, 2);
        content.Children.Add(scroll);
        content.Children.Add(actions);
        window.Content = content;

        // Nothing is applied if the dialog was cancelled or the session or kind changed while it
        // was open.
        if (!await window.ShowDialog<bool>(this) || session != _session || kind != CurrentKind) return;
        foreach (var box in boxes)
        {
            // Content holds the category name that was set when the box was built.
            var key = HiddenCategoryKey(kind, (string)box.Content!);
            if (box.IsChecked == true) library.HiddenCategories.Remove(key);
            else library.HiddenCategories.Add(key);
        }
        UpdateSectionHeaders(null);
        PopulateCategories((GroupCombo.SelectedItem as CategoryItem)?.Name);
        RenderCatalog(true);
        Status(StringTable.CachedText1222());
        SaveLocalState();
    }

    /// <summary>
    /// Loads one media kind's catalog section. It returns early while that kind is already loading,
    /// or when it already has a state and no refresh is forced.
    /// </summary>
    private async Task LoadSectionAsync(MediaKind kind, bool forceRefresh = false)
    {
        if (_session is not { } session || _catalogRequest is null) return;
        if (LoadingKinds.Contains(kind)) return;
        if (!forceRefresh && _catalogStates.ContainsKey(kind)) return;
        var cancellation = _catalogRequest.Token;
        var cached = _catalog.In(kind);
        // A forced refresh over entries that are already cached runs without progress reporting,
        // so the visible list is not replaced by partial results.
        var backgroundRefresh = forceRefresh && cached.Count > 0;
        var title = GetMediaKindTitle(kind).ToLowerInvariant();
        LoadingKinds.Add(kind);
        _catalogStates[kind] = new CatalogLoad(cached, false, backgroundRefresh ? StringTable.CachedText1208() + title + StringTable.CachedText1209() : StringTable.CachedText1206() + title + StringTable.CachedText1207());
        UpdateCatalogNotice();
        RestartHomeRenderTimer();
        try
        {
            // Progress updates that arrive after a session switch are ignored.
            var progress = backgroundRefresh ? null : new Progress<CatalogLoad>(load =>
            {
                if (_session != session) return;
                _catalogStates[kind] = load;
                UpdateCatalogNotice();
                RestartHomeRenderTimer();
            });
            var load = await _catalogApi.LoadSectionAsync(session, kind, cancellation, progress, BuildCatalogFilter()).ConfigureAwait(true);
            // A cancellation that happens after the load completes is turned into an exception,
            // which the filtered catch below swallows.
            cancellation.ThrowIfCancellationRequested();
            // Only a complete refresh may invalidate extended details for entries that disappeared upstream.
            if (_session == session)
            {
                if (forceRefresh && load.Complete && kind != MediaKind.Live)
                {
                    // Only a complete forced load removes the cached details whose keys start with
                    // this kind's prefix.
                    var prefix = kind.ToString() + StringTable.GetString43();
                    foreach (var dependent in _knownDetails.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
                        _knownDetails.Remove(dependent);
                }
                ApplyCatalogSection(kind, load);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // On error the already cached entries stay and a friendly message is attached.
            if (_session == session) _catalogStates[kind] = new CatalogLoad(_catalog.In(kind), false, Friendly(ex, StringTable.CachedText1210()));
        }
        finally
        {
            if (_session == session)
            {
                // LoadingKinds is cleared only while the same session is active.
                LoadingKinds.Remove(kind);
                // Finishing a Live load re-renders sports when that view is showing events.
                if (kind == MediaKind.Live && CurrentView == StringTable.GetString113() && _sports.Length != 0) RenderSports();
                UpdateCatalogNotice();
                RestartHomeRenderTimer();
            }
        }
    }

    private async void OnExternalLinkClick(object? sender, RoutedEventArgs e)
    {
        // The link opens only if the button's Tag is a Uri with the expected scheme and the
        // session allows that Uri. If launching fails, a status message is shown.
        if (sender is not Button { Tag: Uri uri } || uri.Scheme != StringTable.CachedText1223()) return;
        if (_session is not { } session || !session.AllowsArtwork(uri)) return;
        try
        {
            await Launcher.LaunchUriAsync(uri);
        }
        catch (Exception)
        {
            Status(StringTable.CachedText1224());
        }
    }
}
