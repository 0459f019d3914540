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
        void InitializeBindings2()
        {
            SubscribeLinuxPlacementEvents();
            SubscribeLinuxWindowEvents();
            TimeText.Bind(TextBlock.TextProperty, new Binding(StringTable.GetString222()) { Source = PairingText });
            BitrateText.Bind(TextBlock.TextProperty, new Binding(StringTable.GetString222()) { Source = ViewerText });
            AspectButton.Bind(ContentControl.ContentProperty, new Binding(StringTable.GetString223()) { Source = QueueButton });
            AspectButton.Bind(IsEnabledProperty, new Binding(StringTable.GetString224()) { Source = QueueButton });
            // SpeedSlider and SeekSlider mirror VolumeSlider and BufferSlider. TwoWay means
            // dragging the visible slider writes the value back to its source.
            SpeedSlider.Bind(RangeBase.ValueProperty, new Binding(StringTable.GetString225()) { Source = VolumeSlider, Mode = BindingMode.TwoWay });
            SpeedSlider.Bind(IsEnabledProperty, new Binding(StringTable.GetString224()) { Source = VolumeSlider });
            SpeedSlider.Bind(IsVisibleProperty, new Binding(StringTable.GetString226()) { Source = VolumeSlider });
            SeekSlider.Bind(RangeBase.ValueProperty, new Binding(StringTable.GetString225()) { Source = BufferSlider, Mode = BindingMode.TwoWay });
            // Tunnel routing lets the window see keys before the focused child does. The
            // PlayerGrid handler then sees the same event, and the Handled check in OnKeyDown
            // stops it from acting twice.
            AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            PlayerGrid.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            PlayerGrid.PointerMoved += OnPointerMoved;
            PlayerGrid.AddHandler(PointerPressedEvent, OnPointerPressed2, RoutingStrategies.Tunnel);
            // handledEventsToo makes sure the release still arrives when a child control has
            // already marked it handled, so a press started on PlayerGrid is always paired with a
            // release.
            PlayerGrid.AddHandler(PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
            PlayerGrid.PointerCaptureLost += OnPointerCaptureLost;
            _fullscreenIdle.Tick += OnFullscreenHideTick;
            PropertyChanged += OnWindowStateChanged;
        }

        static bool IsInsideOverlay(object? source)
        {
            // True when the source, or any visual ancestor of it, is an interactive control.
            return source is Control { } control
                && control.GetVisualAncestors().Prepend(control).Any(static item => item
                    is Button or Avalonia.Controls.Primitives.ToggleButton or ComboBox or ListBoxItem or Slider or ScrollBar);
        }

        void OnKeyDown(object? sender, KeyEventArgs event_)
        {
            if (event_.Handled || _player is null)
                return;
            // In split view, keys coming from inside FilmographyGrid are left to the catalog. F11
            // is the exception and still toggles fullscreen.
            if (IsLiveWorkspace && !IsVideoFullscreen && event_.Key is not Key.F11)
            {
                var eventSource = event_.Source as Control;
                if (eventSource?.GetVisualAncestors().Contains(FilmographyGrid) == true)
                    return;
            }
            // Escape backs out one layer per press: next-episode prompt, then picture-in-picture,
            // then fullscreen, and only after that it closes the player.
            if (event_.Key is Key.Escape)
            {
                if (ControlsBorder2.IsVisible)
                    OnNextEpisodeCancel(null, event_);
                else if (IsPictureInPicture)
                    RestorePictureInPicture(false);
                else if (IsVideoFullscreen)
                    ExitVideoFullscreen();
                else
                    ClosePlayer(null, event_);
                event_.Handled = true;
            }
            else if (event_.Key is Key.F11)
            {
                ToggleFullscreen(null, new());
                event_.Handled = true;
            }
            else
            {
                RevealFullscreenControls();
                // Space is left to buttons, toggles, combos, list items and sliders so they keep
                // their own behaviour. Elsewhere it is consumed even when QueueButton is disabled.
                if (event_.Key is Key.Space && !IsInsideOverlay(event_.Source))
                {
                    if (QueueButton.IsEnabled)
                        _player?.Pause();
                    event_.Handled = true;
                }
            }
        }

        void ToggleFullscreen(object? sender, RoutedEventArgs args)
        {
            if (_player is null)
                return;
            // From picture-in-picture, the fullscreen toggle restores the normal view instead of
            // going fullscreen.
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
                // Saved so ExitVideoFullscreen can return to the previous state.
                _beforeFullscreen = WindowState;
                WindowState = WindowState.FullScreen;
                UpdateLayout();
                // Posted so that focus is applied after the new fullscreen layout has been
                // processed.
                Dispatcher.UIThread.Post(FocusVideoIfFullscreen);
            }
        }

        void ExitVideoFullscreen()
        {
            if (WindowState == WindowState.FullScreen)
            {
                // The Linux placement record takes precedence. A saved state of FullScreen falls
                // back to Normal so that exiting never lands in fullscreen again.
                var target = _linuxFullscreenPlacement?.BeforeFullscreen ?? _beforeFullscreen;
                MarkFullscreenRestorePending();
                WindowState = target == WindowState.FullScreen ? WindowState.Normal : target;
                RestoreNormalPlacement();
            }
            // The saved normal placement is applied once and then cleared, which keeps a later
            // exit from reapplying a stale size.
            if (WindowState == WindowState.Normal && NormalPlacement is { } restored)
            {
                NormalPlacement = null;
                Width = restored.Size.Width;
                Height = restored.Size.Height;
                Position = restored.Position;
                _normalSize = restored.Size;
                _normalPosition = restored.Position;
            }
            UpdateLayout();
        }

        new void UpdateLayout()
        {
            var fullscreen = IsVideoFullscreen;
            var pictureInPicture = IsPictureInPicture;
            var splitVideo = IsLiveWorkspace && !fullscreen && !pictureInPicture;
            var playbackActive = _player is not null;

            // Split view gives video 59% and the side column 41%. For example, a 1000 px wide grid
            // becomes 590 and 410.
            RootGrid.ColumnDefinitions[0].Width = new(splitVideo ? .59 : 1, GridUnitType.Star);
            RootGrid.ColumnDefinitions[1].Width = splitVideo ? new(.41, GridUnitType.Star) : new(0);
            Grid.SetColumnSpan(FilmographyGrid, splitVideo ? 1 : 2);
            Grid.SetColumn(DeviceGrid, splitVideo ? 1 : 0);
            Grid.SetColumnSpan(DeviceGrid, splitVideo ? 1 : 2);
            DeviceGrid.IsVisible = playbackActive || splitVideo;
            // MainScroller and FilmographyGrid are keyed on the same PendingQuery comparison, so
            // at most one of them is shown.
            MainScroller.IsVisible = PendingQuery == StringTable.GetString105() && !playbackActive;
            FilmographyGrid.IsVisible = !pictureInPicture && PendingQuery != StringTable.GetString105() && (splitVideo || !playbackActive);
            UpdateNavigationFocus();
            TitleBarBorder.IsVisible = ResultBorder.IsVisible = !fullscreen && !pictureInPicture;
            PairingGrid.IsVisible = !fullscreen && !pictureInPicture;
            TrackGrid.IsVisible = !fullscreen && !pictureInPicture && playbackActive;
            InfoGrid.IsVisible = pictureInPicture && playbackActive;
            PairingButton.IsVisible = !splitVideo;
            ShareButton.IsVisible = UpgradeButton.IsVisible = playbackActive;
            ChannelInfoText.IsVisible = !splitVideo;
            ExportPanel.IsVisible = splitVideo && !playbackActive;
            FavoriteBorder.IsVisible = splitVideo && NowPlayingItem is not null;

            if (splitVideo && !playbackActive)
                PairingText.Text = StringTable.GetString151();
            IsCursorHidden = false;
            if (fullscreen)
                RevealFullscreenControls();
            else
                HideFullscreenControls();
        }

        void RevealFullscreenControls()
        {
            if (!IsVideoFullscreen)
                return;
            ControlsBorder.IsVisible = true;
            PlayerGrid.Cursor = Cursor.Default;
            // Stop followed by Start restarts the idle countdown, so any key press or reveal gives
            // the full delay again.
            _fullscreenIdle.Stop();
            _fullscreenIdle.Start();
        }

        void HideFullscreenControls()
        {
            _fullscreenIdle.Stop();
            ControlsBorder.IsVisible = false;
            PlayerGrid.Cursor = IsVideoFullscreen ? HiddenCursor : Cursor.Default;
        }

        void StartRefreshTimer() => ProgressSaveTimer.Tick += OnHomeTimerTick;

        void ResetRefreshTimer()
        {
            if (PendingQuery != StringTable.GetString109())
                return;
            // Restarts the timer, but only while PendingQuery matches the view RenderHome serves.
            ProgressSaveTimer.Stop();
            ProgressSaveTimer.Start();
        }

        void RenderHome()
        {
            if (PendingQuery != StringTable.GetString109() || _session is not { } session) return;
            var items = GetCatalogItems(MediaKind.Movie).Concat(GetCatalogItems(MediaKind.Series)).ToArray();
            // Cleared before marking resume points so progress from a previous profile or render
            // does not linger.
            SavedProgress.Clear();
            MarkResumePoints(session.ProfileId, items);
            // Keeps up to 24 tracked titles, most recently updated first.
            var continueCards = items
                .Where(IsCatalogItemTracked)
                .OrderByDescending(GetCatalogItemUpdatedAt)
                .Take(24)
                .Select(CreateTrackedCatalogCard)
                .ToArray();
            // Favourites also include live channels and are ordered by title using the language
            // comparer.
            var favoriteCards = GetCatalogItems(MediaKind.Live).Concat(items)
                .Where(IsFavorite)
                .OrderBy(item => item.Title, _languageComparer)
                .Take(24)
                .Select(CreateCatalogCard2)
                .ToArray();
            // Only dated items qualify. Equal dates are broken by title.
            var recentCards = items
                .Where(item => item.AddedAt is not null)
                .OrderByDescending(item => item.AddedAt)
                .ThenBy(item => item.Title, _languageComparer)
                .Take(24)
                .Select(CreatePlainCatalogCard)
                .ToArray();
            var hasRecent = recentCards.Length != 0;
            // With no dated items, the row falls back to the first 24 movies and series, or to
            // live channels if there are none.
            if (!hasRecent)
                recentCards = (items.Length == 0 ? GetCatalogItems(MediaKind.Live) : items)
                    .Take(24)
                    .Select(CreateUnmarkedCatalogCard)
                    .ToArray();
            OverviewText.Text = hasRecent ? StringTable.GetString228() : StringTable.GetString227();
            // Rows are rebuilt only when one of them differs. A rebuild disposes every featured
            // card, so unchanged rows keep their existing ones.
            if (!ItemsMatchCards(CatalogList, continueCards) ||
                !ItemsMatchCards(EpisodeList, favoriteCards) ||
                !ItemsMatchCards(ChannelList, recentCards))
            {
                // Details are not reset here because ShowDetails runs just below.
                ClearCatalogView(false);
                FeaturedCards = [.. continueCards, .. favoriteCards, .. recentCards];
                CatalogList.ItemsSource = continueCards;
                EpisodeList.ItemsSource = favoriteCards;
                ChannelList.ItemsSource = recentCards;
            }
            // Selects the first continue-watching card, otherwise the first recent card.
            // Favourites are never chosen here.
            var selected = CatalogList.Items.OfType<CatalogCard>().FirstOrDefault() ?? ChannelList.Items.OfType<CatalogCard>().FirstOrDefault();
            ShowDetails(selected);
            RenderSuggestionsAsync(false);

            ContinuePanel.IsVisible = continueCards.Length != 0;
            FavoritesPanel.IsVisible = favoriteCards.Length != 0;
            CastText.IsVisible = recentCards.Length == 0;
            SyncProgress.IsVisible = LoadingKinds.Count > 0;
            // Shown only when nothing is in LoadingKinds but IsCatalogLoading holds for some kind.
            BackButton.IsVisible = LoadingKinds.Count == 0 && Enum.GetValues<MediaKind>().Any(IsCatalogLoading);
            SeasonText.IsVisible = SyncProgress.IsVisible || BackButton.IsVisible;
            SeasonText.Text = SyncProgress.IsVisible ? StringTable.GetString230() : StringTable.GetString229();
        }

        void ShowDetails(CatalogCard? card)
        {
            SeasonButton.DataContext = card;
            PosterImage.DataContext = card;
            SeasonButton.IsVisible = card is not null;
            SeasonButton.Content = card?.HasProgress == true
                ? StringTable.GetString233()
                : card?.IsLive == true ? StringTable.GetString232() : StringTable.GetString231();
            DurationText.Text = card?.Item.Title ?? StringTable.GetString234();
            RatingText.Text = card?.HasProgress == true
                ? StringTable.GetString236()
                : card?.Badge ?? StringTable.GetString235();
            var details = new List<string>();
            if (!string.IsNullOrWhiteSpace(card?.Item.Year))
                details.Add(card.Item.Year);
            if (card?.Progress is { } progress)
            {
                details.Add(card.ProgressLabel);
                if (progress.Duration > progress.Milliseconds)
                    details.Add($"{Math.Ceiling((progress.Duration - progress.Milliseconds) / 60000d)}{StringTable.GetString237()}");
            }
            EpisodeText.Text = string.Join(StringTable.GetString202(), details);
            EpisodeText.IsVisible = details.Count > 0;
            DownloadProgress.Value = card?.ProgressPercent ?? 0;
            DownloadProgress.IsVisible = card?.HasDuration ?? false;
        }

        void ClearCatalogView(bool resetDetails = true)
        {
            if (resetDetails)
                ShowDetails(null);
            ClearCatalogRows(false);
            ProgressSaveTimer.Stop();
            var cards = FeaturedCards.ToHashSet();
            // Load requests that reference any featured card are released before those cards are
            // disposed.
            foreach (var entry in CardLoadRequests.Where(entry => entry.Value.Item1.Any(cards.Contains)).ToArray())
                ReleaseContainer2(entry.Key);
            // Lists are detached first so they stop showing cards that are about to be disposed.
            CatalogList.ItemsSource = EpisodeList.ItemsSource = ChannelList.ItemsSource = null;
            foreach (var card in FeaturedCards)
                card.Dispose();
            FeaturedCards = [];
        }

        void OnDetailsClick(object? sender, RoutedEventArgs args)
        {
            if (sender is not Button { DataContext: CatalogCard card } || _session is null)
                return;
            // The bookmark is read from the card before the view changes. Resuming is requested
            // only when one exists.
            var bookmark = card.Progress?.Bookmark;
            ShowView(card.Item.Kind.ToString());
            OpenDetailsAsync(card.Item, bookmark, bookmark is not null);
        }

        void OnLoadMissingCatalogs(object? sender, RoutedEventArgs args)
        {
            foreach (var kind in Enum.GetValues<MediaKind>())
            {
                // Also covers kinds that have no state entry yet.
                if (_catalogStates.GetValueOrDefault(kind)?.Complete != true)
                    EnsureSectionLoaded(kind, true);
            }
        }

        LocalLibraryProfile? CurrentLibrary => _session is { } session ? _local.Library(session.ProfileId) : null;

        void SubscribeSizeChanged() => ChannelGrid.SizeChanged += OnSizeChangedRefresh;

        void ResetLibraryView()
        {
            ActiveLibraryFilter = LibraryFilter.All;
            SavedProgress.Clear();
            var live = CurrentKind == MediaKind.Live;
            DownloadList.IsVisible = !live;
            HistoryList.IsVisible = live;
            UnpairButton.IsVisible = !live;
            SearchBox.Watermark = StringTable.GetString238();
            RefreshFilterItems(true);
            UpdateFilterButtons();
            UpdateResponsiveLayout();
        }

        void RefreshFilterItems(bool reset = false)
        {
            var hasRecent = CurrentKind != MediaKind.Live && _catalog.In(CurrentKind).Any(item => item.AddedAt is not null);
            // The combo holds three entries when the kind has dated items and two otherwise. It is
            // only rebuilt when that count changes or a reset is requested.
            if (!reset && LanguageCombo.Items.Count == (hasRecent ? 3 : 2))
                return;
            var selectedIndex = reset ? 0 : LanguageCombo.SelectedIndex;
            // While IsNavigating is set, handlers such as OnFilterSelectionChanged ignore the
            // programmatic selection change.
            IsNavigating = true;
            LanguageCombo.ItemsSource = hasRecent
                ? new[] { StringTable.GetString239(), StringTable.GetString240(), StringTable.GetString228() }
                : new[] { StringTable.GetString239(), StringTable.GetString240() };
            // The index is clamped to the new list. For example, index 2 with only two entries
            // becomes 0, and -1 also becomes 0.
            LanguageCombo.SelectedIndex = selectedIndex >= LanguageCombo.Items.Count ? 0 : Math.Max(0, selectedIndex);
            IsNavigating = false;
        }

        void UpdateResponsiveLayout()
        {
            if (!ChannelGrid.IsVisible)
                return;
            var width = ChannelGrid.Bounds.Width;
            // The wide threshold is 470 px for live and 890 px otherwise. At 600 px only the live
            // view counts as wide.
            var wide = !IsFilmography && width >= (CurrentKind == MediaKind.Live ? 470 : 890);
            PlaylistBox.IsVisible = wide;
            QualityCombo.IsVisible = !IsFilmography && !wide;
            GuideText.IsVisible = width >= 1000;
            var compact = width < 640;
            // The grid is only rearranged when the compact state flips at the 640 px boundary.
            if (ConfirmResult != compact)
            {
                ConfirmResult = compact;
                LibraryGrid.ColumnDefinitions = new ColumnDefinitions(compact ? StringTable.GetString242() : StringTable.GetString241());
                Grid.SetColumnSpan(SearchBox, compact ? 2 : 1);
                Grid.SetColumn(QualityCombo, compact ? 2 : 1);
                QualityCombo.Width = compact ? 125 : 175;
                LanguageCombo.Width = compact ? 130 : 150;
                Grid.SetColumn(LanguageCombo, compact ? 0 : 2);
                Grid.SetColumn(ToggleButton, compact ? 1 : 3);
                Grid.SetColumn(ExitButton, compact ? 2 : 4);
                foreach (var control in new Control[] { LanguageCombo, ToggleButton, ExitButton })
                    Grid.SetRow(control, compact ? 1 : 0);
            }
        }

        void OnSecondaryListSelectionChanged(object? sender, SelectionChangedEventArgs args)
        {
            // PlaylistBox (wide) and QualityCombo (narrow) hold the same choice, so the selection
            // is copied across.
            if (IsSearchOpen && !IsNavigating && PlaylistBox.SelectedIndex >= 0)
                QualityCombo.SelectedIndex = PlaylistBox.SelectedIndex;
        }

        void OnFilterButtonClick(object? sender, RoutedEventArgs args)
        {
            if (sender is not Button { Tag: string tag } || !Enum.TryParse<LibraryFilter>(tag, out var filter))
                return;
            ActiveLibraryFilter = filter;
            SetActiveCategory(null);
            GenreText.Text = GetMediaKindDescription(CurrentKind);
            // Both selectors are reset without firing their selection handlers. The catalog is
            // rendered once, below.
            IsNavigating = true;
            QualityCombo.SelectedIndex = PlaylistBox.SelectedIndex = 0;
            IsNavigating = false;
            UpdateFilterButtons();
            RenderCatalog(true);
        }

        void UpdateFilterButtons()
        {
            foreach (var button in new[] { SignInButton, PairButton, ConnectButton, UnpairButton })
                button.Classes.Set(StringTable.GetString114(), Equals(button.Tag, ActiveLibraryFilter.ToString()));
            // Language ordering applies only to the All and Favorites filters.
            LanguageCombo.IsEnabled = ActiveLibraryFilter is LibraryFilter.All or LibraryFilter.Favorites;
        }

        void OnFilterSelectionChanged(object? sender, SelectionChangedEventArgs args)
        {
            if (!IsSearchOpen || IsNavigating || IsSectionLoading || !ChannelGrid.IsVisible)
                return;
            RenderCatalog(true);
        }
    }
