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
    void WireItemsEvents()
    {
        ViewList.ContainerPrepared += OnEpisodeContainerPrepared;
        ViewList.ContainerClearing += OnEpisodeContainerCleared;
    }

    void ReleaseContainer(Control container)
    {
        // Containers without a pending request have nothing to release.
        if (!EpisodeCardRequests.Remove(container, out var entry)) return;

        // The source is cancelled before it is disposed, so a load still running is told to stop
        // first.
        entry.Item2.Cancel();
        entry.Item2.Dispose();
        entry.Item1.Dispose();
    }

    void ResetPreview()
    {
        ListFrameBorder.Classes.Set(StringTable.GetString104(), false);
        LogoBorder.IsVisible = false;
        LogoImage.Source = null;
        // CoverBitmap is set to null after disposal so a second reset does not dispose it again.
        CoverBitmap?.Dispose();
        CoverBitmap = null;
    }

    void ClearEpisodeCards()
    {
        // The keys are copied first because ReleaseContainer removes entries from
        // EpisodeCardRequests, which would break a live enumeration.
        foreach (var container in EpisodeCardRequests.Keys.ToArray()) ReleaseContainer(container);
        EpisodeLoadCancel?.Cancel();
        EpisodeLoadCancel?.Dispose();
        EpisodeLoadCancel = null;
        // The list is detached before the cards it shows are disposed.
        ViewList.ItemsSource = null;
        foreach (var card in EpisodeCards) card.Dispose();
        EpisodeCards = Array.Empty<EpisodeCard>();
    }

    void StartAuthorizationTimer()
    {
        // Each call adds another Tick handler, so this should run only once.
        _authorizationTimer.Tick += OnWindowOpenedAsync;
        _authorizationTimer.Start();
    }

    void EndUnauthorizedSession(SourceSession session, string reason = null)
    {
        // Only the current session is ended. A call for a session that has already been replaced
        // is ignored, so it cannot wipe the newer session's state.
        if (_session != session) return;

        session.Revoke();
        _session = null;
        _nextAuthorizationCheck = DateTimeOffset.MinValue;
        // Downloads is copied because it is cleared right after. Each in-flight request is
        // cancelled first.
        foreach (var job in Downloads.ToArray()) job.Request?.Cancel();
        Downloads.Clear();
        StopPlayer(false);
        _catalogRequest?.Cancel();
        SectionCancel?.Cancel();
        DetailsCancel?.Cancel();
        SearchCancel?.Cancel();
        PairingCode = null;
        PairedDeviceId = null;
        SectionViews.Clear();
        EpgCache.Clear();
        _catalog = Catalog.Empty;
        _knownDetails.Clear();
        ClearDetail();
        ClearCatalogCards();
        UpdateSessionInfo(null, null, false);
        ShowView(StringTable.GetString105());
        Status(reason ?? new AccessRevokedException().Message);
    }

    void StartSession(SourceSession session)
    {
        // Authorization is checked before any state is torn down, so if it throws, the current
        // session and views are left as they were.
        session.EnsureAuthorized();
        StopPlayer(false);
        SectionCancel?.Cancel();
        DetailsCancel?.Cancel();
        SearchCancel?.Cancel();
        _knownDetails.Clear();
        _session?.Revoke();
        _session = session;
        _nextAuthorizationCheck = DateTimeOffset.UtcNow.AddMinutes(2);
        SectionViews.Clear();
        _catalog = Catalog.Empty;
        _catalogStates.Clear();
        _catalogUpdatedAt.Clear();
        EpgCache.Clear();
        LoadingKinds.Clear();
        _sectionTasks.Clear();
        // The previous catalog request is cancelled and disposed before its replacement. The new
        // source is linked to ShutdownCancel, so closing the window also cancels catalog loads.
        _catalogRequest?.Cancel();
        _catalogRequest?.Dispose();
        _catalogRequest = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        _local.Preferences.LastProfileId = session.ProfileId;
        UpdateSessionInfo(session, null, true);
        // Neither load is awaited here. Both run while the view switches and the three sections
        // are requested below.
        LoadSessionAsync(session, _catalogRequest.Token);
        QueueNextSmartDownloadAsync(false);
        // CurrentKind is set before ShowView, which uses it to pick the highlighted button in
        // filmography mode.
        CurrentKind = MediaKind.Live;
        ShowView(StringTable.GetString109());
        EnsureSectionLoaded(MediaKind.Live, false);
        EnsureSectionLoaded(MediaKind.Movie, false);
        EnsureSectionLoaded(MediaKind.Series, false);
        SaveLocalState();
    }

    void OnSignInFinished(object sender, RoutedEventArgs e)
    {
        if (!_signingIn) ShowView(StringTable.GetString110());
    }

    void OnNavButtonClick(object sender, RoutedEventArgs e)
    {
        // Clicking the button for the view already shown does nothing.
        if (sender is Button button && button.Tag is string view && view != PendingQuery)
            ShowView(view);
    }

    void ShowView(string view)
    {
        if (view != StringTable.GetString111())
        {
            ResetParentalPinFields();
            ConnectionCancel?.Cancel();
        }
        // The outgoing view's state is saved before the clearing steps below reset it.
        SaveViewState();
        if (view != StringTable.GetString112()) ClearSelectedTitle();
        if (view != StringTable.GetString109()) ClearCatalogView(true);
        if (view == StringTable.GetString105()) SectionViews.Clear();
        SectionRefreshTimer.Stop();
        CurrentSectionView = null;
        // The player keeps running only when the requested view equals PendingQuery, which holds
        // the view currently shown.
        if (view != PendingQuery && _player != null) StopPlayer(false);
        SectionCancel?.Cancel();
        ClearDetail();
        if (view != StringTable.GetString113()) SearchCancel?.Cancel();
        PendingQuery = view;
        UpdateCatalogNotice();
        MainScroller.IsVisible = view == StringTable.GetString105();
        FilmographyGrid.IsVisible = !MainScroller.IsVisible;

        // A view name that parses as a MediaKind is a catalog section.
        var isCatalog = Enum.TryParse<MediaKind>(view, out var kind);
        ChannelText.IsVisible = GenreText.IsVisible = !isCatalog && !IsFilmography && view != StringTable.GetString109();
        ChannelGrid.IsVisible = isCatalog || IsFilmography;
        ConnectPanel.IsVisible = IsFilmography;
        TileWrapPanel.IsVisible = LanguageCombo.IsVisible = ToggleButton.IsVisible = ExitButton.IsVisible = !IsFilmography;
        LiveGrid.IsVisible = view == StringTable.GetString113();
        CategoryScroller.IsVisible = view == StringTable.GetString110();
        // The storage timer runs only while the category scroller is visible.
        if (CategoryScroller.IsVisible) _storageTimer.Start();
        else _storageTimer.Stop();
        SourceScroller.IsVisible = view == StringTable.GetString111();
        DetailScroller.IsVisible = view == StringTable.GetString109();
        ActionPanel.IsVisible = _session != null;

        // In filmography mode, the button for the current section stays highlighted instead of one
        // for the view name.
        var activeTag = IsFilmography ? CurrentKind.ToString() : view;
        foreach (var button in new[] { NextButton, PreviousButton, FullscreenButton, VolumeButton, SettingsButton, SubtitleButton, AudioButton })
            button.Classes.Set(StringTable.GetString114(), Equals(button.Tag, activeTag));

        if (isCatalog)
        {
            // IsSectionLoading stays true while the search text, sort and group selection are
            // restored, so the change handlers ignore those edits; it is cleared before the single
            // RenderCatalog below.
            IsSectionLoading = true;
            var state = SectionViews.GetValueOrDefault(kind);
            CurrentKind = kind;
            ResetLibraryView();
            ActiveLibraryFilter = state?.Filter ?? LibraryFilter.All;
            SetActiveCategory(state?.Brand);
            SearchBox.Text = state?.Query ?? StringTable.GetString17();
            SectionRefreshTimer.Stop();
            CastPanel.IsVisible = kind == MediaKind.Series;
            PopulateGroups(state?.Category);
            // The saved sort index is clamped to the list, e.g. 5 with 3 items gives 2.
            // LanguageCombo must hold at least one item, or Math.Clamp gets a maximum below its
            // minimum and throws.
            LanguageCombo.SelectedIndex = Math.Clamp(state?.Sort ?? 0, 0, LanguageCombo.Items.Count - 1);
            UpdateFilterButtons();
            UpdateSectionHeaders();
            ChannelText.Text = StringTable.GetString115();
            ProgrammeText.Text = GetMediaKindTitle(kind);
            GenreText.Text = GetMediaKindDescription(kind);
            IsSectionLoading = false;
            RenderCatalog(true);
            // RenderCatalog(true) sets CurrentSectionView to null, so the saved state is put back
            // only after rendering; set earlier, it would be wiped.
            CurrentSectionView = state;
            PostRestoreViewState();
            UpdateCatalogNotice();
            EnsureSectionLoaded(kind, false);
        }
        else if (IsFilmography)
        {
            ShowCatalogHome();
        }
        else
        {
            ClearCatalogCards();
            if (view == StringTable.GetString109())
            {
                ProgrammeText.Text = StringTable.GetString116();
                RenderHome();
            }
            else if (view == StringTable.GetString110())
            {
                ChannelText.Text = StringTable.GetString117();
                ProgrammeText.Text = StringTable.GetString110();
                GenreText.Text = StringTable.GetString118();
                RenderDownloads();
                if (_session == null) Status(StringTable.GetString119());
            }
            else if (view == StringTable.GetString111())
            {
                ChannelText.Text = StringTable.GetString120();
                ProgrammeText.Text = StringTable.GetString121();
                GenreText.Text = StringTable.GetString122();
                UpdateMediaSections();
            }
            else if (view == StringTable.GetString113())
            {
                ChannelText.Text = StringTable.GetString123();
                ProgrammeText.Text = StringTable.GetString124();
                GenreText.Text = StringTable.GetString125();
                RefreshCatalogAsync(false);
            }
        }

        ShowMediaKindStatus();
        UpdateLayout();
    }

    IEnumerable<CatalogItem> GetCatalogItems(MediaKind kind) =>
        FilterByParentalRules(_catalog.In(kind));

    IEnumerable<CatalogItem> FilterByParentalRules(IEnumerable<CatalogItem> items)
    {
        var filter = new CatalogFilterContext
        {
            Owner = this,
            BlockedCategories = CurrentLibrary?.HiddenCategories,
            HideAdult = _local.ParentalEnabled,
            Session = StoreContentPolicy.Enabled ? _session : null
        };
        return items.Where(filter.IsVisible);
    }

    void UpdateSectionHeaders(MediaKind? kind = null)
    {
        if (kind is null or MediaKind.Live) UpdateSectionHeader(PreviousButton, ElapsedText, MediaKind.Live);
        if (kind is null or MediaKind.Movie) UpdateSectionHeader(FullscreenButton, RemainingText, MediaKind.Movie);
        if (kind is null or MediaKind.Series) UpdateSectionHeader(VolumeButton, BufferText, MediaKind.Series);
    }

    void PopulateGroups(string category = null)
    {
        var context = new GroupContext { Name2 = category };
        // IsNavigating keeps OnGroupSelectionChanged from reacting while the selection is set in
        // code.
        IsNavigating = true;
        // The items are read once so the total count and the groups come from the same set.
        var items = GetCatalogItems(CurrentKind).ToArray();
        var groups = items
            .GroupBy(DelegateCache2.Instance.CategoryOf)
            .OrderBy(DelegateCache2.Instance.CreateSeasonGroup, StringComparer.CurrentCultureIgnoreCase)
            .Select(DelegateCache2.Instance.CreateCategoryGroup);
        // The first option has a null name and stands for every item, labelled with the total
        // count.
        var options = new[] { new CategoryItem(null, StringTable.GetString126() + FormatNumber(items.Length)) }
            .Concat(groups)
            .ToArray();
        QualityCombo.ItemsSource = PlaylistBox.ItemsSource = options;
        // FindIndex returns -1 when the saved category no longer exists, and Max turns that into
        // 0, the all-items option.
        var index = Math.Max(0, Array.FindIndex(options, context.MatchesName));
        QualityCombo.SelectedIndex = PlaylistBox.SelectedIndex = index;
        IsNavigating = false;
    }

    void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Text equal to the query already rendered does not restart the timer.
        if (!IsSearchOpen || IsSectionLoading || !ChannelGrid.IsVisible ||
            (SearchBox.Text ?? StringTable.GetString17()) == _renderedQuery)
            return;

        // Stop then Start restarts the interval on every edit instead of letting an earlier
        // countdown run out.
        SectionRefreshTimer.Stop();
        SectionRefreshTimer.Start();
    }

    void OnGroupSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsSearchOpen || IsNavigating || IsSectionLoading || !ChannelGrid.IsVisible) return;

        IsNavigating = true;
        // Both group lists are kept on the same index. IsNavigating stops this handler from
        // re-entering through the second list.
        PlaylistBox.SelectedIndex = QualityCombo.SelectedIndex;
        IsNavigating = false;
        SetActiveCategory(null);
        GenreText.Text = GetMediaKindDescription(CurrentKind);
        RenderCatalog(true);
    }

    void OnGroupButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;

        var category = button.Tag as string;
        SetActiveCategory(category);
        IsNavigating = true;
        // Choosing a group button returns the group lists to the all-items option.
        QualityCombo.SelectedIndex = PlaylistBox.SelectedIndex = 0;
        IsNavigating = false;
        GenreText.Text = category == null
            ? StringTable.GetString128()
            : StringTable.GetString127() + AutomationProperties.GetName(button);
        RenderCatalog(true);
    }

    void SetActiveCategory(string category)
    {
        CurrentStreamUrl = category;
        foreach (var button in StoragePanel.Children.OfType<Button>())
            button.Classes.Set(StringTable.GetString114(), category != null && Equals(button.Tag, category));
    }

    void RenderCatalog(bool resetScroll = false)
    {
        var filter = new CatalogBrandFilter { Owner = this };
        if (resetScroll) CurrentSectionView = null;
        SectionRefreshTimer.Stop();
        filter.Category3 = (QualityCombo.SelectedItem as CategoryItem)?.Name;
        var query = SearchBox.Text ?? StringTable.GetString17();
        // Recorded so OnSearchTextChanged can skip text that is already shown.
        _renderedQuery = query;
        UpdateSearchBoxLabels();
        filter.Predicate = CatalogRules.Search(query);

        var storage = LoadedStorage;
        var items = storage != null
            ? FilterCatalogItems(storage, query)
            : FilterCatalog(GetCatalogItems(CurrentKind).Where(filter.Matches)).ToArray();
        // The scroll offset is taken before the cards are rebuilt and put back afterwards. A reset
        // goes to the zero offset.
        var offset = resetScroll ? default(Vector) : PlaylistScroller.Offset;
        // Cards are updated in place when possible and rebuilt only on a reset or when the update
        // fails.
        if (resetScroll || !TryUpdateCards(items))
        {
            ClearCatalogCards();
            CatalogCards = items.Select(CreateCatalogCard).ToArray();
            UpdateSelectedCard();
            // Live titles use a flat list. Other kinds are laid out in rows sized by the column
            // count.
            if (CurrentKind == MediaKind.Live)
            {
                HistoryList.ItemsSource = new AvaloniaList<CatalogCard>(CatalogCards);
            }
            else
            {
                ResizeGeneration = ComputeColumnCount();
                DownloadList.ItemsSource = new AvaloniaList<CatalogRow>(BuildRows());
            }
        }
        PlaylistScroller.Offset = offset;

        // The singular noun is used only for exactly one item; zero takes the plural.
        var noun = IsFilmography
            ? items.Length == 1 ? StringTable.GetString134() : StringTable.GetString133()
            : CurrentKind == MediaKind.Live
                ? items.Length == 1 ? StringTable.GetString132() : StringTable.GetString131()
                : items.Length == 1 ? StringTable.GetString130() : StringTable.GetString129();
        FooterText.Text = FormatNumber(items.Length) + StringTable.GetString135() + noun;
        UpdateCatalogNotice();
        PostRestoreViewState();
    }

    void ClearCatalogCards()
    {
        CancelAllContainerLoads();
        DownloadList.ItemsSource = HistoryList.ItemsSource = null;
        CatalogCards = Array.Empty<CatalogCard>();
    }

    void ChooseCard(object sender, RoutedEventArgs args)
    {
        if (sender is not Button button || button.Tag is not CatalogItem item) return;

        // Resuming applies only outside filmography, under the Continue filter, for a card with
        // progress.
        var resume = !IsFilmography && ActiveLibraryFilter == LibraryFilter.Continue &&
                     button.DataContext is CatalogCard card && card.HasProgress;
        OpenDetailsAsync(item, SavedProgress.GetValueOrDefault(item.Key)?.Bookmark, resume);
    }

    void ClearDetail()
    {
        var context = new CardContainsFilter();
        ClearCatalogRows(true);
        ClearCast();
        ListBorder.IsVisible = false;
        UpdateNavigationFocus();
        SwitchPanelView(false);
        FocusedCard = null;
        ResetPreview();
        context.Card = HostContent.Content as CatalogCard;
        if (context.Card != null)
        {
            HostContent.Content = null;
            // The card is disposed only when no pending load request still holds it.
            if (!CardLoadRequests.Values.Any(context.ContainsCard))
                context.Card.Dispose();
        }
        HostContent.IsVisible = false;
        SelectedItem = null;
        SelectedDetails = null;
        UpdateSelectedCard();
        BadgeButton.IsVisible = ChipButton.IsVisible = TagDeleteButton.IsVisible = false;
        NavFooterPanel.IsVisible = MessagePanel.IsVisible = TagButton.IsVisible = false;
        LongText.IsVisible = ProgressText.IsVisible = false;
        MessageText.IsVisible = DismissButton.IsVisible = ChipText.IsVisible = NavButton.IsVisible = false;
        ViewCombo.ItemsSource = null;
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
        // For live titles, the highlighted card follows what is playing, and nothing is
        // highlighted when playback is stopped.
        var key = CurrentKind == MediaKind.Live
            ? _livePlaying ? NowPlayingItem?.Key : null
            : SelectedItem?.Key;
        foreach (var card in CatalogCards) card.IsSelected = card.Item.Key == key;
    }

    void EnsureDetailCard(CatalogItem item, SourceSession session, CancellationToken cancel)
    {
        var filter = new CoverMatchFilter { Item = item };
        // Nothing happens for a title without a cover, or when a card is already shown.
        if (filter.Item.Cover == null || HostContent.Content != null) return;

        // An existing card with the same cover is reused. Otherwise a new one is created and
        // loaded under the given session and token.
        var card = CatalogCards.FirstOrDefault(filter.HasMatchingCover);
        if (card == null)
        {
            card = new CatalogCard(filter.Item);
            OpenCardAsync(card, session, cancel);
        }
        HostContent.Content = card;
        HostContent.IsVisible = true;
    }

    void CacheDetails(CatalogItem item, TitleDetails details)
    {
        // The cache stays at the DesktopDetails budget. A new key at the limit drops whichever key
        // the collection enumerates first (budget 3, holding 3, one added: 3 remain). Overwriting
        // a cached key removes nothing.
        if (_knownDetails.Count >= _local.Budget.DesktopDetails && !_knownDetails.ContainsKey(item.Key))
            _knownDetails.Remove(_knownDetails.Keys.First());
        _knownDetails[item.Key] = details;
    }

    void RenderSports()
    {
        var context = new SportsContext
        {
            Owner = this,
            SportName = CategoryCombo.SelectedItem as string ?? StringTable.GetString136()
        };
        var events = _sports.Where(context.IsSportMatch).ToArray();
        context.Now = DateTimeOffset.UtcNow;
        context.Channels = GetCatalogItems(MediaKind.Live).ToArray();
        var rows = events.Select(context.BuildRow).ToArray();
        CategoryList.ItemsSource = rows;
        CategoryText.Text = StringTable.GetString137();
        // The empty-list message shows only when there are no rows.
        CategoryText.IsVisible = rows.Length == 0;
        GenreText.Text = events.Length == 0
            ? StringTable.GetString140()
            : StringTable.GetString138() + FormatNumber(events.Length) + StringTable.GetString139();
    }
}
