/*
 * Manages the signed-in session, switching between views, and the catalog, detail, episode and
 * sports displays of the main window. StartSession authorizes a new session, revokes the old one,
 * resets every per-session cache and starts loading the three media sections.
 * EndUnauthorizedSession tears that state down again, but only for the session that is still
 * current. ShowView is the central switch: it cancels pending work, clears the detail pane,
 * toggles panel visibility and, for catalog views, restores the saved section state before
 * rendering once. RenderCatalog filters the current kind by parental rules, category, brand and
 * search text, then either updates the existing cards or rebuilds them. The IsSettingSelection and
 * IsRestoringSection flags keep the selection and search handlers from reacting to changes made in
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Resources;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each call adds one more subscription to the container events, so this should run only once.
    /// </summary>
    void WireEpisodeListEvents()
    {
        EpisodeListBox.ContainerPrepared += OnEpisodeContainerPrepared;
        EpisodeListBox.ContainerClearing += OnEpisodeContainerCleared;
    }

    /// <summary>
    /// Returns without effect when the container has no entry, so a second release of the same
    /// container does nothing. Cancel runs before Dispose, because cancelling a disposed
    /// CancellationTokenSource throws ObjectDisposedException.
    /// </summary>
    void ReleaseEpisodeCardRequest(Control container)
    {
        if (!EpisodeCardRequests.Remove(container, out var entry)) return;

        entry.Cancel.Cancel();
        entry.Cancel.Dispose();
        entry.Card.Dispose();
    }

    void ResetBackdrop()
    {
        ArtworkFrameBorder.Classes.Set(StringTable.GetString104(), false);
        BackdropBorder.IsVisible = false;
        // The image source is cleared before CoverBitmap is disposed, so the image never points at
        // a disposed bitmap.
        BackdropImage.Source = null;
        CoverBitmap?.Dispose();
        CoverBitmap = null;
    }

    /// <summary>
    /// Tears down all episode state: the per-container requests, the shared episode load token, the
    /// list's items and the cards themselves.
    /// </summary>
    void ClearEpisodeCards()
    {
        // The keys are copied first because ReleaseEpisodeCardRequest removes entries from
        // EpisodeCardRequests, which would break a live enumeration.
        foreach (var container in EpisodeCardRequests.Keys.ToArray()) ReleaseEpisodeCardRequest(container);
        EpisodeLoadCancel?.Cancel();
        EpisodeLoadCancel?.Dispose();
        EpisodeLoadCancel = null;
        // The list is detached before the cards are disposed, so it never shows a disposed card.
        EpisodeListBox.ItemsSource = null;
        foreach (var card in EpisodeCards) card.Dispose();
        // An empty array rather than null lets later loops over EpisodeCards run without null
        // checks.
        EpisodeCards = Array.Empty<EpisodeCard>();
    }

    /// <summary>
    /// Each call adds the tick handler again, so this should run only once.
    /// </summary>
    void StartAuthorizationTimer()
    {
        _authorizationTimer.Tick += OnAuthorizationTimerTick;
        _authorizationTimer.Start();
    }

    /// <summary>
    /// Returns when the given session is no longer current, so a late failure from an old session
    /// cannot tear down the one that replaced it.
    /// </summary>
    void EndUnauthorizedSession(SourceSession session, string reason = null)
    {
        if (_session != session) return;

        session.Revoke();
        _session = null;
        _nextAuthorizationCheck = DateTimeOffset.MinValue;
        // Downloads is copied before its requests are cancelled and is cleared afterwards.
        foreach (var job in Downloads.ToArray()) job.Request?.Cancel();
        Downloads.Clear();
        StopPlayer(false);
        _catalogRequest?.Cancel();
        SectionCancel?.Cancel();
        DetailsCancel?.Cancel();
        SportsCancel?.Cancel();
        PlaylistName = null;
        OpenPlaylistId = null;
        SectionViews.Clear();
        EpgCache.Clear();
        _catalog = Catalog.Empty;
        _knownDetails.Clear();
        ClearDetail();
        ClearCatalogCards();
        UpdateSessionInfo(null, null, false);
        ShowView(StringTable.GetString105());
        // When no reason is given, the message of a new AccessRevokedException becomes the status
        // text.
        Status(reason ?? new AccessRevokedException().Message);
    }

    void StartSession(SourceSession session)
    {
        // EnsureAuthorized is called before any state is reset or replaced.
        session.EnsureAuthorized();
        StopPlayer(false);
        SectionCancel?.Cancel();
        DetailsCancel?.Cancel();
        SportsCancel?.Cancel();
        _knownDetails.Clear();
        // The previous session is revoked before the new one takes its place.
        _session?.Revoke();
        _session = session;
        // The next authorization check is set two minutes ahead in UTC.
        _nextAuthorizationCheck = DateTimeOffset.UtcNow.AddMinutes(2);
        SectionViews.Clear();
        _catalog = Catalog.Empty;
        _catalogStates.Clear();
        _catalogUpdatedAt.Clear();
        EpgCache.Clear();
        LoadingKinds.Clear();
        _sectionTasks.Clear();
        _catalogRequest?.Cancel();
        _catalogRequest?.Dispose();
        // The new catalog token is linked to ShutdownCancel, so closing the window also cancels
        // the session's catalog loads.
        _catalogRequest = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        _local.Preferences.LastProfileId = session.ProfileId;
        UpdateSessionInfo(session, null, true);
        LoadSubscriptionExpiryAsync(session, _catalogRequest.Token);
        QueueNextSmartDownloadAsync(false);
        // CurrentKind is set to Live before the view switch, and then all three sections are
        // queued for loading.
        CurrentKind = MediaKind.Live;
        ShowView(StringTable.GetString109());
        EnsureSectionLoaded(MediaKind.Live, false);
        EnsureSectionLoaded(MediaKind.Movie, false);
        EnsureSectionLoaded(MediaKind.Series, false);
        SaveLocalState();
    }

    void OnPairingDownloadsClick(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a sign-in is in progress.
        if (!_signingIn) ShowView(StringTable.GetString110());
    }

    void OnNavButtonClick(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a view name other than CurrentView switch the view, so
        // clicking the active view does nothing.
        if (sender is Button button && button.Tag is string view && view != CurrentView)
            ShowView(view);
    }

    void ShowView(string view)
    {
        if (view != StringTable.GetString111())
        {
            ResetParentalPinFields();
            ConnectionCancel?.Cancel();
        }
        // SaveViewState runs before CurrentSectionView is cleared, so the outgoing view's state is
        // the one saved.
        SaveViewState();
        if (view != StringTable.GetString112()) ClearFilmography();
        if (view != StringTable.GetString109()) ClearHomeRows(true);
        // Entering the pairing view, the one that shows PairingScroller, drops every saved section
        // state.
        if (view == StringTable.GetString105()) SectionViews.Clear();
        SearchDebounceTimer.Stop();
        CurrentSectionView = null;
        // The player keeps running only when the requested view equals CurrentView, which holds
        // the view currently shown.
        if (view != CurrentView && _player != null) StopPlayer(false);
        SectionCancel?.Cancel();
        ClearDetail();
        if (view != StringTable.GetString113()) SportsCancel?.Cancel();
        CurrentView = view;
        UpdateCatalogNotice();
        PairingScroller.IsVisible = view == StringTable.GetString105();
        ViewAreaGrid.IsVisible = !PairingScroller.IsVisible;

        // A view is a catalog view when its name parses as a MediaKind, e.g. "Movie" gives
        // MediaKind.Movie.
        var isCatalog = Enum.TryParse<MediaKind>(view, out var kind);
        ViewEyebrowText.IsVisible = ViewSubtitleText.IsVisible = !isCatalog && !IsFilmography && view != StringTable.GetString109();
        CatalogGrid.IsVisible = isCatalog || IsFilmography;
        FilmographyHeaderPanel.IsVisible = IsFilmography;
        LibraryFilterPanel.IsVisible = SortOrderCombo.IsVisible = ReloadSectionButton.IsVisible = CategoriesButton.IsVisible = !IsFilmography;
        SportsGrid.IsVisible = view == StringTable.GetString113();
        DownloadsScroller.IsVisible = view == StringTable.GetString110();
        // The storage timer runs only while the downloads view is visible.
        if (DownloadsScroller.IsVisible) _storageTimer.Start();
        else _storageTimer.Stop();
        SettingsScroller.IsVisible = view == StringTable.GetString111();
        HomeScroller.IsVisible = view == StringTable.GetString109();
        SectionButtonsPanel.IsVisible = _session != null;

        // In filmography mode the section button for CurrentKind stays highlighted, because no
        // section button has the filmography view as its tag.
        var activeTag = IsFilmography ? CurrentKind.ToString() : view;
        foreach (var button in new[] { HomeSectionButton, LiveSectionButton, MoviesSectionButton, SeriesSectionButton, SportsSectionButton, DownloadsSectionButton, SettingsSectionButton })
            button.Classes.Set(StringTable.GetString114(), Equals(button.Tag, activeTag));

        if (isCatalog)
        {
            // IsRestoringSection stays true while the search text, sort and group selection are
            // restored, so the change handlers ignore those edits; it is cleared before the single
            // RenderCatalog below.
            IsRestoringSection = true;
            // The state is null on a first visit, and each field then falls back to its default.
            var state = SectionViews.GetValueOrDefault(kind);
            CurrentKind = kind;
            ResetLibraryView();
            ActiveLibraryFilter = state?.Filter ?? LibraryFilter.All;
            SetActiveBrand(state?.Brand);
            SearchBox.Text = state?.Query ?? StringTable.GetString17();
            SearchDebounceTimer.Stop();
            CastPanel.IsVisible = kind == MediaKind.Series;
            PopulateCategories(state?.Category);
            // The saved sort index is clamped to the list, e.g. 5 with 3 items gives 2.
            // SortOrderCombo must hold at least one item, or Math.Clamp gets a maximum below its
            // minimum and throws.
            SortOrderCombo.SelectedIndex = Math.Clamp(state?.Sort ?? 0, 0, SortOrderCombo.Items.Count - 1);
            UpdateFilterButtons();
            UpdateSectionHeaders();
            ViewEyebrowText.Text = StringTable.GetString115();
            ViewTitleText.Text = GetMediaKindTitle(kind);
            ViewSubtitleText.Text = GetMediaKindDescription(kind);
            IsRestoringSection = false;
            // RenderCatalog(true) sets CurrentSectionView to null, so the saved state is assigned
            // again afterwards for PostRestoreViewState to restore the scroll position.
            RenderCatalog(true);
            CurrentSectionView = state;
            PostRestoreViewState();
            UpdateCatalogNotice();
            EnsureSectionLoaded(kind, false);
        }
        else if (IsFilmography)
        {
            ShowFilmography();
        }
        else
        {
            // Views that are not catalog views drop the catalog cards.
            ClearCatalogCards();
            if (view == StringTable.GetString109())
            {
                ViewTitleText.Text = StringTable.GetString116();
                RenderHome();
            }
            else if (view == StringTable.GetString110())
            {
                ViewEyebrowText.Text = StringTable.GetString117();
                ViewTitleText.Text = StringTable.GetString110();
                ViewSubtitleText.Text = StringTable.GetString118();
                RenderDownloads();
                if (_session == null) Status(StringTable.GetString119());
            }
            else if (view == StringTable.GetString111())
            {
                ViewEyebrowText.Text = StringTable.GetString120();
                ViewTitleText.Text = StringTable.GetString121();
                ViewSubtitleText.Text = StringTable.GetString122();
                UpdateRecentButtons();
            }
            else if (view == StringTable.GetString113())
            {
                ViewEyebrowText.Text = StringTable.GetString123();
                ViewTitleText.Text = StringTable.GetString124();
                ViewSubtitleText.Text = StringTable.GetString125();
                RefreshSportsAsync(false);
            }
        }

        ShowViewStatus();
        UpdateWindowLayout();
    }

    /// <summary>
    /// Lazy: parental filtering runs each time the result is enumerated.
    /// </summary>
    IEnumerable<CatalogItem> GetCatalogItems(MediaKind kind) =>
        FilterByParentalRules(_catalog.In(kind));

    IEnumerable<CatalogItem> FilterByParentalRules(IEnumerable<CatalogItem> items)
    {
        // The session is passed to the filter only while StoreContentPolicy.Enabled is set,
        // otherwise it is null.
        var filter = new CatalogFilterContext
        {
            Owner = this,
            BlockedCategories = CurrentLibrary?.HiddenCategories,
            HideAdult = _local.ParentalEnabled,
            Session = StoreContentPolicy.Enabled ? _session : null
        };
        // Where is deferred, so IsVisible runs only when the result is enumerated, using the
        // values captured in the filter above.
        return items.Where(filter.IsVisible);
    }

    void UpdateSectionHeaders(MediaKind? kind = null)
    {
        // A null kind updates all three headers; any other kind updates only its own header.
        if (kind is null or MediaKind.Live) UpdateSectionHeader(LiveSectionButton, LiveCountText, MediaKind.Live);
        if (kind is null or MediaKind.Movie) UpdateSectionHeader(MoviesSectionButton, MoviesCountText, MediaKind.Movie);
        if (kind is null or MediaKind.Series) UpdateSectionHeader(SeriesSectionButton, SeriesCountText, MediaKind.Series);
    }

    void PopulateCategories(string category = null)
    {
        var context = new GroupContext { Name = category };
        // IsSettingSelection keeps OnCategorySelectionChanged from reacting while the selection is set in
        // code.
        IsSettingSelection = true;
        // Materialized once, so the total count and the grouping use the same items.
        var items = GetCatalogItems(CurrentKind).ToArray();
        var groups = items
            .GroupBy(DelegateCache.Instance.CategoryOf)
            .OrderBy(DelegateCache.Instance.CategoryGroupKey, StringComparer.CurrentCultureIgnoreCase)
            .Select(DelegateCache.Instance.CreateCategoryGroup);
        // The first option has a null name and a label with the total count; it stands for all
        // categories.
        var options = new[] { new CategoryItem(null, StringTable.GetString126() + FormatNumber(items.Length)) }
            .Concat(groups)
            .ToArray();
        GroupCombo.ItemsSource = GroupListBox.ItemsSource = options;
        // FindIndex returns -1 when the saved category no longer exists, and Math.Max turns that
        // into 0, the all-categories entry.
        var index = Math.Max(0, Array.FindIndex(options, context.MatchesName));
        GroupCombo.SelectedIndex = GroupListBox.SelectedIndex = index;
        IsSettingSelection = false;
    }

    void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Returns when the text equals the last rendered query, so text restored in code does not
        // trigger a second render.
        if (!AcceptsUserChanges || IsRestoringSection || !CatalogGrid.IsVisible ||
            (SearchBox.Text ?? StringTable.GetString17()) == _renderedQuery)
            return;

        // Stop then Start restarts the interval, so steady typing delays rendering until a pause.
        SearchDebounceTimer.Stop();
        SearchDebounceTimer.Start();
    }

    void OnCategorySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!AcceptsUserChanges || IsSettingSelection || IsRestoringSection || !CatalogGrid.IsVisible) return;

        IsSettingSelection = true;
        // Both group lists are kept on the same index. IsSettingSelection stops this handler from
        // re-entering through the second list.
        GroupListBox.SelectedIndex = GroupCombo.SelectedIndex;
        IsSettingSelection = false;
        // Choosing a category clears any active brand.
        SetActiveBrand(null);
        ViewSubtitleText.Text = GetMediaKindDescription(CurrentKind);
        RenderCatalog(true);
    }

    void OnBrandButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;

        var category = button.Tag as string;
        SetActiveBrand(category);
        // The group lists are reset to the all-categories entry while IsSettingSelection is set,
        // so OnCategorySelectionChanged does not render a second time.
        IsSettingSelection = true;
        GroupCombo.SelectedIndex = GroupListBox.SelectedIndex = 0;
        IsSettingSelection = false;
        ViewSubtitleText.Text = category == null
            ? StringTable.GetString128()
            : StringTable.GetString127() + AutomationProperties.GetName(button);
        RenderCatalog(true);
    }

    void SetActiveBrand(string category)
    {
        ActiveBrand = category;
        // A null category leaves every brand button unhighlighted.
        foreach (var button in BrandPanel.Children.OfType<Button>())
            button.Classes.Set(StringTable.GetString114(), category != null && Equals(button.Tag, category));
    }

    void RenderCatalog(bool resetScroll = false)
    {
        var filter = new CatalogBrandFilter { Owner = this };
        // A reset also drops CurrentSectionView, so no saved scroll position is reapplied.
        if (resetScroll) CurrentSectionView = null;
        SearchDebounceTimer.Stop();
        filter.Category = (GroupCombo.SelectedItem as CategoryItem)?.Name;
        var query = SearchBox.Text ?? StringTable.GetString17();
        // Recording the query lets OnSearchTextChanged ignore events whose text is already
        // rendered.
        _renderedQuery = query;
        UpdateSearchBoxLabels();
        filter.Predicate = CatalogRules.Search(query);

        var filmography = CurrentFilmography;
        // In filmography mode only the query filters the works; the category and brand filter is
        // not applied.
        var items = filmography != null
            ? FilterFilmographyWorks(filmography, query)
            : FilterCatalog(GetCatalogItems(CurrentKind).Where(filter.Matches)).ToArray();
        // The offset is taken before any rebuild and restored afterwards; with resetScroll the
        // zero vector scrolls to the top.
        var offset = resetScroll ? default(Vector) : CatalogScroller.Offset;
        // TryUpdateCards is tried only without a reset, and the cards are rebuilt when it fails.
        if (resetScroll || !TryUpdateCards(items))
        {
            ClearCatalogCards();
            CatalogCards = items.Select(CreateCatalogCard).ToArray();
            UpdateSelectedCard();
            // Live channels use a flat list; the other kinds are split into rows after ColumnCount
            // is computed.
            if (CurrentKind == MediaKind.Live)
            {
                LiveChannelList.ItemsSource = new AvaloniaList<CatalogCard>(CatalogCards);
            }
            else
            {
                ColumnCount = ComputeColumnCount();
                CatalogRowList.ItemsSource = new AvaloniaList<CatalogRow>(BuildRows());
            }
        }
        CatalogScroller.Offset = offset;

        // The singular noun is used only for exactly one item, e.g. 0 and 2 both take the plural.
        var noun = IsFilmography
            ? items.Length == 1 ? StringTable.GetString134() : StringTable.GetString133()
            : CurrentKind == MediaKind.Live
                ? items.Length == 1 ? StringTable.GetString132() : StringTable.GetString131()
                : items.Length == 1 ? StringTable.GetString130() : StringTable.GetString129();
        ItemCountText.Text = FormatNumber(items.Length) + StringTable.GetString135() + noun;
        UpdateCatalogNotice();
        PostRestoreViewState();
    }

    void ClearCatalogCards()
    {
        // Container loads are cancelled before the lists are detached.
        CancelAllContainerLoads();
        CatalogRowList.ItemsSource = LiveChannelList.ItemsSource = null;
        CatalogCards = Array.Empty<CatalogCard>();
    }

    void OnCatalogCardClick(object sender, RoutedEventArgs args)
    {
        if (sender is not Button button || button.Tag is not CatalogItem item) return;

        // Resume is requested only in the Continue filter outside filmography, and only for a card
        // that has progress.
        var resume = !IsFilmography && ActiveLibraryFilter == LibraryFilter.Continue &&
                     button.DataContext is CatalogCard card && card.HasProgress;
        // The bookmark is null when the item has no saved progress.
        OpenDetailsAsync(item, SavedProgress.GetValueOrDefault(item.Key)?.Bookmark, resume);
    }

    void ClearDetail()
    {
        var context = new CardContainsFilter();
        ClearSuggestionRow(true);
        ClearCast();
        DetailPanelBorder.IsVisible = false;
        UpdateDetailOverlay();
        MovePlotPanel(false);
        FocusedCard = null;
        ResetBackdrop();
        context.Card = DetailCardHost.Content as CatalogCard;
        if (context.Card != null)
        {
            DetailCardHost.Content = null;
            // The host card is disposed only when no entry in CardLoadRequests still refers to it.
            if (!CardLoadRequests.Values.Any(context.ContainsCard))
                context.Card.Dispose();
        }
        DetailCardHost.IsVisible = false;
        SelectedItem = null;
        SelectedDetails = null;
        UpdateSelectedCard();
        DetailPlayButton.IsVisible = TrailerButton.IsVisible = DetailDownloadButton.IsVisible = false;
        EpisodesPanel.IsVisible = CastListPanel.IsVisible = DetailFavoriteButton.IsVisible = false;
        DetailFactsText.IsVisible = EpisodeResolutionText.IsVisible = false;
        CastStatusText.IsVisible = MetadataSourceButton.IsVisible = DownloadNoteText.IsVisible = DetailCancelDownloadButton.IsVisible = false;
        SeasonCombo.ItemsSource = null;
        ClearEpisodeCards();
    }

    void OnDetailCloseClick(object sender, RoutedEventArgs e)
    {
        var focused = FocusedCard;
        SectionCancel?.Cancel();
        ClearDetail();
        RestoreCardFocus(focused);
    }

    void UpdateSelectedCard()
    {
        // For live channels a card counts as selected only while a channel is playing; for other
        // kinds it follows SelectedItem.
        var key = CurrentKind == MediaKind.Live
            ? _livePlaying ? LiveChannel?.Key : null
            : SelectedItem?.Key;
        foreach (var card in CatalogCards) card.IsSelected = card.Item.Key == key;
    }

    void EnsureDetailCard(CatalogItem item, SourceSession session, CancellationToken cancel)
    {
        var filter = new CoverMatchFilter { Item = item };
        // Returns when the item has no cover or the host already shows a card.
        if (filter.Item.Cover == null || DetailCardHost.Content != null) return;

        // A catalog card with a matching cover is reused; otherwise a new card is created and its
        // cover load starts.
        var card = CatalogCards.FirstOrDefault(filter.HasMatchingCover);
        if (card == null)
        {
            card = new CatalogCard(filter.Item);
            LoadCardCoverAsync(card, session, cancel);
        }
        DetailCardHost.Content = card;
        DetailCardHost.IsVisible = true;
    }

    void CacheDetails(CatalogItem item, TitleDetails details)
    {
        // At the budget a new key evicts the first key in enumeration order, e.g. with a budget of
        // 50 and 50 entries one is removed and the count stays 50. An existing key is overwritten
        // without eviction.
        if (_knownDetails.Count >= _local.Budget.DesktopDetails && !_knownDetails.ContainsKey(item.Key))
            _knownDetails.Remove(_knownDetails.Keys.First());
        _knownDetails[item.Key] = details;
    }

    void RenderSports()
    {
        var context = new SportsContext
        {
            Owner = this,
            SportName = SportCombo.SelectedItem as string ?? StringTable.GetString136()
        };
        var events = _sports.Where(context.IsSportMatch).ToArray();
        // Now and Channels are set after filtering but before the rows are built, so every row is
        // built with the same timestamp and channel list.
        context.Now = DateTimeOffset.UtcNow;
        context.Channels = GetCatalogItems(MediaKind.Live).ToArray();
        var rows = events.Select(context.BuildRow).ToArray();
        SportsList.ItemsSource = rows;
        SportsMessageText.Text = StringTable.GetString137();
        // The message shows only when no rows were built.
        SportsMessageText.IsVisible = rows.Length == 0;
        ViewSubtitleText.Text = events.Length == 0
            ? StringTable.GetString140()
            : StringTable.GetString138() + FormatNumber(events.Length) + StringTable.GetString139();
    }
}
