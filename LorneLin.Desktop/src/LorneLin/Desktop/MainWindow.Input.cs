/*
 * Wires keyboard, pointer and window-state handling for the player, lays out the fullscreen,
 * picture-in-picture and split views, builds the home rows, and drives the catalog's filter, sort
 * and width-dependent layout. InitializePlayerInput binds the fullscreen and picture-in-picture
 * copies of the transport controls to the main ones, and registers tunnel handlers so the window
 * sees input before child controls do. ToggleFullscreen and ExitVideoFullscreen change WindowState
 * and then call UpdateWindowLayout, which sets region visibility from IsVideoFullscreen,
 * IsPictureInPicture, IsLiveWorkspace and whether _player exists. RenderHome replaces the home
 * rows only when their cards change, and ClearHomeRows releases and disposes the old cards. The
 * shared IsSettingSelection flag is raised around code-driven selection changes so that the
 * selection handlers skip them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LorneLin.Core;

namespace LorneLin.Desktop;
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every call adds the handlers and bindings again, so repeated calls would run OnKeyDown
        /// and the pointer handlers more than once per event.
        /// </summary>
        void InitializePlayerInput()
        {
            SubscribeLinuxPlacementEvents();
            SubscribeLinuxWindowEvents();
            // Each binding names a Source control, so the fullscreen and picture-in-picture copies
            // follow the main controls with no extra update code.
            PipTitleText.Bind(TextBlock.TextProperty, new Binding(StringTable.GetString222()) { Source = PlayerTitleText });
            FullscreenPositionText.Bind(TextBlock.TextProperty, new Binding(StringTable.GetString222()) { Source = PositionText });
            FullscreenPlayPauseButton.Bind(ContentControl.ContentProperty, new Binding(StringTable.GetString223()) { Source = PlayPauseButton });
            FullscreenPlayPauseButton.Bind(IsEnabledProperty, new Binding(StringTable.GetString224()) { Source = PlayPauseButton });
            // FullscreenPositionSlider and FullscreenVolumeSlider mirror PositionSlider and MainVolumeSlider. TwoWay means
            // dragging the visible slider writes the value back to its source.
            FullscreenPositionSlider.Bind(RangeBase.ValueProperty, new Binding(StringTable.GetString225()) { Source = PositionSlider, Mode = BindingMode.TwoWay });
            FullscreenPositionSlider.Bind(IsEnabledProperty, new Binding(StringTable.GetString224()) { Source = PositionSlider });
            FullscreenPositionSlider.Bind(IsVisibleProperty, new Binding(StringTable.GetString226()) { Source = PositionSlider });
            FullscreenVolumeSlider.Bind(RangeBase.ValueProperty, new Binding(StringTable.GetString225()) { Source = MainVolumeSlider, Mode = BindingMode.TwoWay });
            // Tunnel routing lets OnKeyDown see a key before the focused child handles it. The
            // handler is on both the window and PlayerGrid, so it can run twice for one key, but
            // the second run returns at once because e.Handled is set.
            AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            PlayerGrid.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            PlayerGrid.PointerMoved += OnPointerMoved;
            PlayerGrid.AddHandler(PointerPressedEvent, OnPlayerPointerPressed, RoutingStrategies.Tunnel);
            // With handledEventsToo, the release still reaches OnPointerReleased when a child
            // control has already handled it.
            PlayerGrid.AddHandler(PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
            PlayerGrid.PointerCaptureLost += OnPointerCaptureLost;
            _fullscreenIdle.Tick += OnFullscreenHideTick;
            PropertyChanged += OnWindowStateChanged;
        }

        /// <summary>
        /// Checks the source and each of its visual ancestors. For example, a TextBlock inside a
        /// Button yields true. A source that is not a Control yields false.
        /// </summary>
        static bool IsInsideOverlay(object? source)
        {
            return source is Control { } control
                && control.GetVisualAncestors().Prepend(control).Any(static item => item
                    is Button or Avalonia.Controls.Primitives.ToggleButton or ComboBox or ListBoxItem or Slider or ScrollBar);
        }

        void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // With no _player, every key is ignored here, F11 included.
            if (e.Handled || _player is null)
                return;
            // In split view, keys coming from inside ViewAreaGrid are left to the catalog. F11
            // is the exception and still toggles fullscreen.
            if (IsLiveWorkspace && !IsVideoFullscreen && e.Key is not Key.F11)
            {
                var eventSource = e.Source as Control;
                if (eventSource?.GetVisualAncestors().Contains(ViewAreaGrid) == true)
                    return;
            }
            // Escape takes only the first action that applies: cancel the countdown, leave
            // picture-in-picture, leave fullscreen, or close the player. In fullscreen with the
            // countdown showing, the first press cancels the countdown and a second press leaves
            // fullscreen.
            if (e.Key is Key.Escape)
            {
                if (NextEpisodeCountdownBorder.IsVisible)
                    OnNextEpisodeCancel(null, e);
                else if (IsPictureInPicture)
                    RestorePictureInPicture(false);
                else if (IsVideoFullscreen)
                    ExitVideoFullscreen();
                else
                    ClosePlayer(null, e);
                e.Handled = true;
            }
            else if (e.Key is Key.F11)
            {
                ToggleFullscreen(null, new());
                e.Handled = true;
            }
            else
            {
                // Any other key restarts the idle timer that hides the fullscreen controls.
                // Outside fullscreen this call does nothing.
                RevealFullscreenControls();
                // Space is left to buttons, toggles, combos, list items and sliders so they keep
                // their own behaviour. Elsewhere it is consumed even when PlayPauseButton is disabled.
                if (e.Key is Key.Space && !IsInsideOverlay(e.Source))
                {
                    if (PlayPauseButton.IsEnabled)
                        _player?.Pause();
                    e.Handled = true;
                }
            }
        }

        void ToggleFullscreen(object? sender, RoutedEventArgs args)
        {
            if (_player is null)
                return;
            // In picture-in-picture, the toggle restores the normal player instead of entering
            // fullscreen.
            if (IsPictureInPicture)
            {
                RestorePictureInPicture(false);
                return;
            }
            if (IsVideoFullscreen)
                ExitVideoFullscreen();
            else
            {
                ResetLinuxPlacementState();
                // The state before fullscreen is saved, for example Maximized, so that
                // ExitVideoFullscreen can return to it.
                _beforeFullscreen = WindowState;
                WindowState = WindowState.FullScreen;
                UpdateWindowLayout();
                // Focus is posted to the dispatcher so it runs after the state and layout change
                // has been processed.
                Dispatcher.UIThread.Post(FocusVideoIfFullscreen);
            }
        }

        void ExitVideoFullscreen()
        {
            if (WindowState == WindowState.FullScreen)
            {
                // The placement-tracked state takes priority and _beforeFullscreen is the
                // fallback. If either one reads FullScreen, Normal is used so that leaving
                // fullscreen cannot stay fullscreen.
                var target = _linuxFullscreenPlacement?.BeforeFullscreen ?? _beforeFullscreen;
                MarkFullscreenRestorePending();
                WindowState = target == WindowState.FullScreen ? WindowState.Normal : target;
                RestoreNormalPlacement();
            }
            // A saved NormalPlacement is applied only once the window is Normal, then cleared so
            // it is used once. _normalSize and _normalPosition are updated to match it.
            if (WindowState == WindowState.Normal && NormalPlacement is { } restored)
            {
                NormalPlacement = null;
                Width = restored.Size.Width;
                Height = restored.Size.Height;
                Position = restored.Position;
                _normalSize = restored.Size;
                _normalPosition = restored.Position;
            }
            UpdateWindowLayout();
        }

        /// <summary>
        /// Recomputes every region from the current mode. In split view the columns are 0.59 and
        /// 0.41 stars, about 590 and 410 pixels in a 1000-pixel-wide grid. Otherwise column 1 is
        /// zero width and both areas span both columns.
        /// </summary>
        new void UpdateWindowLayout()
        {
            var fullscreen = IsVideoFullscreen;
            var pictureInPicture = IsPictureInPicture;
            var splitVideo = IsLiveWorkspace && !fullscreen && !pictureInPicture;
            var playbackActive = _player is not null;

            RootGrid.ColumnDefinitions[0].Width = new(splitVideo ? .59 : 1, GridUnitType.Star);
            RootGrid.ColumnDefinitions[1].Width = splitVideo ? new(.41, GridUnitType.Star) : new(0);
            Grid.SetColumnSpan(ViewAreaGrid, splitVideo ? 1 : 2);
            Grid.SetColumn(PlayerAreaGrid, splitVideo ? 1 : 0);
            Grid.SetColumnSpan(PlayerAreaGrid, splitVideo ? 1 : 2);
            // The player area also shows in split view with nothing playing, so that
            // SplitPlaceholderPanel and the placeholder title are visible.
            PlayerAreaGrid.IsVisible = playbackActive || splitVideo;
            // PairingScroller and ViewAreaGrid are keyed on the same CurrentView comparison, so
            // at most one of them is shown.
            PairingScroller.IsVisible = CurrentView == StringTable.GetString105() && !playbackActive;
            ViewAreaGrid.IsVisible = !pictureInPicture && CurrentView != StringTable.GetString105() && (splitVideo || !playbackActive);
            UpdateDetailOverlay();
            TitleBarBorder.IsVisible = StatusLineBorder.IsVisible = !fullscreen && !pictureInPicture;
            PlayerHeaderGrid.IsVisible = !fullscreen && !pictureInPicture;
            TransportGrid.IsVisible = !fullscreen && !pictureInPicture && playbackActive;
            PipGrid.IsVisible = pictureInPicture && playbackActive;
            PlayerCloseButton.IsVisible = !splitVideo;
            ChromecastButton.IsVisible = TracksButton.IsVisible = playbackActive;
            ChannelInfoText.IsVisible = !splitVideo;
            SplitPlaceholderPanel.IsVisible = splitVideo && !playbackActive;
            LiveControlsBorder.IsVisible = splitVideo && LiveChannel is not null;

            if (splitVideo && !playbackActive)
                PlayerTitleText.Text = StringTable.GetString151();
            // Pointer-down state is dropped on every layout change, so a press begun in one mode
            // is not carried into the next.
            IsPointerDown = false;
            if (fullscreen)
                RevealFullscreenControls();
            else
                HideFullscreenControls();
        }

        /// <summary>
        /// Calling Stop then Start restarts the full idle interval, so the hide tick comes only
        /// after a whole interval with no activity.
        /// </summary>
        void RevealFullscreenControls()
        {
            if (!IsVideoFullscreen)
                return;
            FullscreenControlsBorder.IsVisible = true;
            PlayerGrid.Cursor = Cursor.Default;
            _fullscreenIdle.Stop();
            _fullscreenIdle.Start();
        }

        void HideFullscreenControls()
        {
            _fullscreenIdle.Stop();
            FullscreenControlsBorder.IsVisible = false;
            // The cursor is hidden only in fullscreen. In the other modes it stays the default.
            PlayerGrid.Cursor = IsVideoFullscreen ? HiddenCursor : Cursor.Default;
        }

        void HookHomeRenderTimer() => HomeRenderTimer.Tick += OnHomeTimerTick;

        void RestartHomeRenderTimer()
        {
            if (CurrentView != StringTable.GetString109())
                return;
            // Restarts the timer, but only while CurrentView matches the view RenderHome serves.
            HomeRenderTimer.Stop();
            HomeRenderTimer.Start();
        }

        /// <summary>
        /// Each row is capped at 24 cards. Continue holds tracked movies and series, newest update
        /// first. Favorites also include live channels, ordered by title with _languageComparer.
        /// Recent holds items with AddedAt, newest first and then by title.
        /// </summary>
        void RenderHome()
        {
            if (CurrentView != StringTable.GetString109() || _session is not { } session) return;
            var items = GetCatalogItems(MediaKind.Movie).Concat(GetCatalogItems(MediaKind.Series)).ToArray();
            SavedProgress.Clear();
            MarkResumePoints(session.ProfileId, items);
            var continueCards = items
                .Where(IsCatalogItemTracked)
                .OrderByDescending(GetCatalogItemUpdatedAt)
                .Take(24)
                .Select(CreateTrackedCatalogCard)
                .ToArray();
            var favoriteCards = GetCatalogItems(MediaKind.Live).Concat(items)
                .Where(IsFavorite)
                .OrderBy(item => item.Title, _languageComparer)
                .Take(24)
                .Select(CreateFavoriteCard)
                .ToArray();
            var recentCards = items
                .Where(item => item.AddedAt is not null)
                .OrderByDescending(item => item.AddedAt)
                .ThenBy(item => item.Title, _languageComparer)
                .Take(24)
                .Select(CreatePlainCatalogCard)
                .ToArray();
            var hasRecent = recentCards.Length != 0;
            // When no item has AddedAt, the first 24 items are shown unmarked instead, or live
            // channels when there are no movies or series. The heading text switches to match.
            if (!hasRecent)
                recentCards = (items.Length == 0 ? GetCatalogItems(MediaKind.Live) : items)
                    .Take(24)
                    .Select(CreateUnmarkedCatalogCard)
                    .ToArray();
            RecentHeadingText.Text = hasRecent ? StringTable.GetString228() : StringTable.GetString227();
            // The rows are replaced only if any of them differs from its list, so the cards
            // already shown are kept rather than disposed and rebuilt.
            if (!ItemsMatchCards(ContinueList, continueCards) ||
                !ItemsMatchCards(FavoritesList, favoriteCards) ||
                !ItemsMatchCards(RecentList, recentCards))
            {
                // Details are not reset here because ShowHomeHighlight runs just below.
                ClearHomeRows(false);
                FeaturedCards = [.. continueCards, .. favoriteCards, .. recentCards];
                ContinueList.ItemsSource = continueCards;
                FavoritesList.ItemsSource = favoriteCards;
                RecentList.ItemsSource = recentCards;
            }
            // The first Continue card is highlighted, or else the first Recent card. With neither,
            // null gives the empty highlight.
            var selected = ContinueList.Items.OfType<CatalogCard>().FirstOrDefault() ?? RecentList.Items.OfType<CatalogCard>().FirstOrDefault();
            ShowHomeHighlight(selected);
            RenderSuggestionsAsync(false);

            ContinuePanel.IsVisible = continueCards.Length != 0;
            FavoritesPanel.IsVisible = favoriteCards.Length != 0;
            RecentEmptyText.IsVisible = recentCards.Length == 0;
            HomeLoadingBar.IsVisible = LoadingKinds.Count > 0;
            // Shown only when nothing is in LoadingKinds but IsCatalogIncomplete holds for some kind.
            LoadMissingButton.IsVisible = LoadingKinds.Count == 0 && Enum.GetValues<MediaKind>().Any(IsCatalogIncomplete);
            HomeLoadingText.IsVisible = HomeLoadingBar.IsVisible || LoadMissingButton.IsVisible;
            HomeLoadingText.Text = HomeLoadingBar.IsVisible ? StringTable.GetString230() : StringTable.GetString229();
        }

        /// <summary>
        /// The button label picks progress first, then live, then the default. The facts line joins
        /// the year, the progress label and the minutes left.
        /// </summary>
        void ShowHomeHighlight(CatalogCard? card)
        {
            HomeOpenButton.DataContext = card;
            HomePosterImage.DataContext = card;
            HomeOpenButton.IsVisible = card is not null;
            HomeOpenButton.Content = card?.HasProgress == true
                ? StringTable.GetString233()
                : card?.IsLive == true ? StringTable.GetString232() : StringTable.GetString231();
            HomeTitleText.Text = card?.Item.Title ?? StringTable.GetString234();
            HomeBadgeText.Text = card?.HasProgress == true
                ? StringTable.GetString236()
                : card?.Badge ?? StringTable.GetString235();
            var details = new List<string>();
            if (!string.IsNullOrWhiteSpace(card?.Item.Year))
                details.Add(card.Item.Year);
            if (card?.Progress is { } progress)
            {
                details.Add(card.ProgressLabel);
                // Minutes left are rounded up. A duration of 5,400,000 ms at 1,230,000 ms leaves
                // 4,170,000 / 60000 = 69.5, shown as 70. Nothing is added when the position has
                // reached the duration.
                if (progress.Duration > progress.Milliseconds)
                    details.Add($"{Math.Ceiling((progress.Duration - progress.Milliseconds) / 60000d)}{StringTable.GetString237()}");
            }
            HomeFactsText.Text = string.Join(StringTable.GetString202(), details);
            HomeFactsText.IsVisible = details.Count > 0;
            // Without a card, the bar is reset to 0 and hidden.
            HomeProgressBar.Value = card?.ProgressPercent ?? 0;
            HomeProgressBar.IsVisible = card?.HasDuration ?? false;
        }

        /// <summary>
        /// Order matters: card load requests are released, then the lists are detached from their
        /// ItemsSource, and only then are the cards disposed, so no list still shows a disposed
        /// card.
        /// </summary>
        void ClearHomeRows(bool resetDetails = true)
        {
            if (resetDetails)
                ShowHomeHighlight(null);
            ClearSuggestionRow(false);
            HomeRenderTimer.Stop();
            var cards = FeaturedCards.ToHashSet();
            // The matching entries are copied into an array first, so the loop does not enumerate
            // CardLoadRequests while ReleaseCardLoadRequest runs.
            foreach (var entry in CardLoadRequests.Where(entry => entry.Value.Cards.Any(cards.Contains)).ToArray())
                ReleaseCardLoadRequest(entry.Key);
            ContinueList.ItemsSource = FavoritesList.ItemsSource = RecentList.ItemsSource = null;
            foreach (var card in FeaturedCards)
                card.Dispose();
            FeaturedCards = [];
        }

        void OnHomeHighlightClick(object? sender, RoutedEventArgs args)
        {
            if (sender is not Button { DataContext: CatalogCard card } || _session is null)
                return;
            // When the card has saved progress, its bookmark is passed, and the flag tells
            // OpenDetailsAsync that one exists.
            var bookmark = card.Progress?.Bookmark;
            ShowView(card.Item.Kind.ToString());
            OpenDetailsAsync(card.Item, bookmark, bookmark is not null);
        }

        void OnLoadMissingCatalogs(object? sender, RoutedEventArgs args)
        {
            foreach (var kind in Enum.GetValues<MediaKind>())
            {
                // A kind with no state entry counts as incomplete, because a null Complete is not
                // true.
                if (_catalogStates.GetValueOrDefault(kind)?.Complete != true)
                    EnsureSectionLoaded(kind, true);
            }
        }

        /// <summary>
        /// With no _session there is no library, so this returns null.
        /// </summary>
        LocalLibraryProfile? CurrentLibrary => _session is { } session ? _local.Library(session.ProfileId) : null;

        void SubscribeSizeChanged() => CatalogGrid.SizeChanged += OnCatalogGridSizeChanged;

        /// <summary>
        /// Returns to the All filter, shows either the catalog rows or the live list depending on
        /// the kind, and resets the sort choice to its first option.
        /// </summary>
        void ResetLibraryView()
        {
            ActiveLibraryFilter = LibraryFilter.All;
            SavedProgress.Clear();
            var live = CurrentKind == MediaKind.Live;
            CatalogRowList.IsVisible = !live;
            LiveChannelList.IsVisible = live;
            RecentFilterButton.IsVisible = !live;
            SearchBox.Watermark = StringTable.GetString238();
            RefreshSortOptions(true);
            UpdateFilterButtons();
            UpdateResponsiveLayout();
        }

        void RefreshSortOptions(bool reset = false)
        {
            // The third sort option is offered only for non-live kinds where at least one item has
            // AddedAt.
            var hasRecent = CurrentKind != MediaKind.Live && _catalog.In(CurrentKind).Any(item => item.AddedAt is not null);
            // The combo is rebuilt only on reset or when the option count must change.
            if (!reset && SortOrderCombo.Items.Count == (hasRecent ? 3 : 2))
                return;
            var selectedIndex = reset ? 0 : SortOrderCombo.SelectedIndex;
            // While IsSettingSelection is set, handlers such as OnSortSelectionChanged ignore the
            // programmatic selection change.
            IsSettingSelection = true;
            SortOrderCombo.ItemsSource = hasRecent
                ? new[] { StringTable.GetString239(), StringTable.GetString240(), StringTable.GetString228() }
                : new[] { StringTable.GetString239(), StringTable.GetString240() };
            // The old index is clamped. For example, index 2 falls back to 0 when the list shrinks
            // to two options, and -1 becomes 0.
            SortOrderCombo.SelectedIndex = selectedIndex >= SortOrderCombo.Items.Count ? 0 : Math.Max(0, selectedIndex);
            IsSettingSelection = false;
        }

        void UpdateResponsiveLayout()
        {
            if (!CatalogGrid.IsVisible)
                return;
            var width = CatalogGrid.Bounds.Width;
            // The width for the wide layout is 470 for live and 890 otherwise. In filmography,
            // neither group control shows. At width 700 for movies, GroupCombo is shown, the
            // layout is not compact and GuideText is hidden.
            var wide = !IsFilmography && width >= (CurrentKind == MediaKind.Live ? 470 : 890);
            GroupListBox.IsVisible = wide;
            GroupCombo.IsVisible = !IsFilmography && !wide;
            GuideText.IsVisible = width >= 1000;
            var compact = width < 640;
            // The search row is rearranged only when the compact state flips, not on every size
            // change.
            if (IsCompactLayout != compact)
            {
                IsCompactLayout = compact;
                SearchRowGrid.ColumnDefinitions = new ColumnDefinitions(compact ? StringTable.GetString242() : StringTable.GetString241());
                Grid.SetColumnSpan(SearchBox, compact ? 2 : 1);
                Grid.SetColumn(GroupCombo, compact ? 2 : 1);
                GroupCombo.Width = compact ? 125 : 175;
                SortOrderCombo.Width = compact ? 130 : 150;
                Grid.SetColumn(SortOrderCombo, compact ? 0 : 2);
                Grid.SetColumn(ReloadSectionButton, compact ? 1 : 3);
                Grid.SetColumn(CategoriesButton, compact ? 2 : 4);
                // In compact layout, sort, reload and categories move to the second row.
                foreach (var control in new Control[] { SortOrderCombo, ReloadSectionButton, CategoriesButton })
                    Grid.SetRow(control, compact ? 1 : 0);
            }
        }

        void OnCategoryListSelectionChanged(object? sender, SelectionChangedEventArgs args)
        {
            // GroupListBox (wide) and GroupCombo (narrow) hold the same choice, so the selection
            // is copied across.
            if (AcceptsUserChanges && !IsSettingSelection && GroupListBox.SelectedIndex >= 0)
                GroupCombo.SelectedIndex = GroupListBox.SelectedIndex;
        }

        void OnFilterButtonClick(object? sender, RoutedEventArgs args)
        {
            // The filter comes from the button's Tag, and any tag that does not parse as a
            // LibraryFilter is ignored.
            if (sender is not Button { Tag: string tag } || !Enum.TryParse<LibraryFilter>(tag, out var filter))
                return;
            ActiveLibraryFilter = filter;
            SetActiveBrand(null);
            ViewSubtitleText.Text = GetMediaKindDescription(CurrentKind);
            // The group controls return to index 0 under IsSettingSelection, so their handlers
            // skip it and RenderCatalog runs only once.
            IsSettingSelection = true;
            GroupCombo.SelectedIndex = GroupListBox.SelectedIndex = 0;
            IsSettingSelection = false;
            UpdateFilterButtons();
            RenderCatalog(true);
        }

        void UpdateFilterButtons()
        {
            foreach (var button in new[] { AllFilterButton, FavoritesFilterButton, ContinueFilterButton, RecentFilterButton })
                button.Classes.Set(StringTable.GetString114(), Equals(button.Tag, ActiveLibraryFilter.ToString()));
            // Sorting is enabled only for the All and Favorites filters.
            SortOrderCombo.IsEnabled = ActiveLibraryFilter is LibraryFilter.All or LibraryFilter.Favorites;
        }

        void OnSortSelectionChanged(object? sender, SelectionChangedEventArgs args)
        {
            // Code-driven changes, section restores and a hidden catalog grid do not trigger a
            // re-render.
            if (!AcceptsUserChanges || IsSettingSelection || IsRestoringSection || !CatalogGrid.IsVisible)
                return;
            RenderCatalog(true);
        }
    }
