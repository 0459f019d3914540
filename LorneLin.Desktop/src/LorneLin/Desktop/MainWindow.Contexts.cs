/*
 * Small holder classes nested in MainWindow keep the values that event handlers, LINQ predicates
 * and dispatcher callbacks need, and the caller fills their fields before handing their methods
 * out as delegates. They cover catalog and guide filtering, dialog buttons, the audio and subtitle
 * track menu, retried window-placement restores, scroll restoration in the catalog, and the
 * playback lifecycle. Several classes store the delegate for one of their own methods in a `??=`
 * field, so repeated posts or searches reuse one instance. PlaybackContext flags player events
 * with Interlocked, then posts work to the UI thread, where every step first checks that its
 * player is still the owner's current one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using System.ComponentModel;
using System.Text.Json;
using App.Resources;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class FilmographyMatcher
    {
        /// <summary>
        /// Links the shared Cancellation token with a five-second limit. It returns null on HTTP,
        /// JSON, cancellation, IO or PlayerException failures, so callers see a failed or slow
        /// lookup as missing details. Any other exception type still propagates.
        /// </summary>
        internal async Task<TitleDetails?> LoadTitleDetailsAsync(CatalogItem item)
        {
            using CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(Cancellation.Token);
            // Without this limit a stalled details request would hold up the caller until
            // Cancellation fired.
            source.CancelAfter(TimeSpan.FromSeconds(5));
            try { return await Refresh.Owner._catalogApi.DetailsAsync(Refresh.Session, item, source.Token); }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException or IOException or PlayerException) { return null; }
        }
    }

    private sealed class ClearContext
    {
        public HashSet<CatalogCard> Cards = null!;
        public Func<KeyValuePair<Control, (CatalogCard[], CancellationTokenSource)>, bool>? EntryFilter;

        /// <summary>
        /// True when the entry's card array shares at least one card with Cards. An empty array
        /// gives false.
        /// </summary>
        internal bool HasSelectedCard(KeyValuePair<Control, (CatalogCard[], CancellationTokenSource)> entry) =>
            entry.Value.Item1.Any(Cards.Contains);
    }

    private sealed class LinkDialog
    {
        public Window Dialog = null!;
        public Uri Link = null!;
        public Button LinkButton = null!;

        internal void OnCloseClicked(object? sender, RoutedEventArgs e)
        {
            Dialog.Close();
        }

        /// <summary>
        /// This is an async void event handler, so the known launcher exceptions are caught here.
        /// When the launch returns false or throws one of them, the button text becomes a
        /// StringTable prefix plus the link's host and path, so the user can still see where it
        /// points.
        /// </summary>
        internal async void OnOpenLinkClicked(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (await Dialog.Launcher.LaunchUriAsync(Link))
                {
                    return;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
            LinkButton.Content = StringTable.CachedText1309() + Link.Host + Link.AbsolutePath;
        }

        internal void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Only Escape is handled. Marking it handled stops the key from reaching other
            // handlers after the dialog closes.
            if (e.Key == Key.Escape)
            {
                Dialog.Close();
                e.Handled = true;
            }
        }
    }

    private sealed class FilterContext
    {
        public MainWindow Owner = null!;
        public LocalLibraryProfile Profile = null!;

        internal bool IsInLibrary(CatalogItem item) => Owner.SavedProgress.ContainsKey(item.Key);

        /// <summary>
        /// The indexer runs with no presence check, so callers should filter with IsInLibrary
        /// first.
        /// </summary>
        internal DateTimeOffset GetUpdatedAt(CatalogItem item) => Owner.SavedProgress[item.Key].UpdatedAt;

        internal bool IsFavorite(CatalogItem item) => Profile.Favorites.Contains(item.Key);
    }

    private sealed class CatalogLookup
    {
        public Dictionary<string, CatalogItem> Catalog = null!;

        /// <summary>
        /// Dictionary indexing throws KeyNotFoundException for an unknown key.
        /// </summary>
        internal CatalogItem GetItemByKey(string key) => Catalog[key];
    }

    private sealed class CardKeyMatcher
    {
        public CatalogItem Target = null!;
        public Func<CatalogCard, bool>? Predicate;

        /// <summary>
        /// Compares keys rather than references, so a card built from another instance of the same
        /// item still matches.
        /// </summary>
        internal bool MatchesItemKey(CatalogCard card) => card.Item.Key == Target.Key;
    }

    private sealed class CategoryFilterContext
    {
        public MainWindow Owner = null!;
        public LocalLibraryProfile Profile = null!;
        public MediaKind Kind;
        public Window Dialog = null!;

        /// <summary>
        /// The adult check is left to the owner's local settings, and this method does not read the
        /// Profile field.
        /// </summary>
        internal bool IsAllowedForProfile(CatalogItem item) => Owner._local.Allows(item.Adult);

        /// <summary>
        /// The hidden set is keyed by HiddenCategoryKey(Kind, category), not the bare name, so the
        /// box starts checked unless that combined key is hidden.
        /// </summary>
        internal CheckBox CreateCategoryCheckBox(string category) => new()
        {
            Content = category,
            IsChecked = !Profile.HiddenCategories.Contains(HiddenCategoryKey(Kind, category)),
        };

        /// <summary>
        /// The true or false passed to Close becomes the result seen by whoever awaits the dialog.
        /// </summary>
        internal void OnConfirm(object? sender, RoutedEventArgs e)
        {
            Dialog.Close(true);
        }

        internal void OnCancel(object? sender, RoutedEventArgs e)
        {
            Dialog.Close(false);
        }
    }

    private sealed class EpisodeIdFilter
    {
        public long? EpisodeId;
        public Func<Episode, bool>? EpisodeMatch;

        /// <summary>
        /// Creates the id predicate on first use and keeps it in EpisodeMatch for later calls.
        /// </summary>
        internal bool HasEpisodeWithId(SeasonGroup group) => group.Episodes.Any(EpisodeMatch ??= MatchesEpisodeId);

        internal bool MatchesEpisodeId(Episode episode) => episode.Id == EpisodeId;

        internal bool DoesNotMatchEpisodeId(Episode episode) => episode.Id != EpisodeId;
    }

    private sealed class EpisodeCardIdFilter
    {
        public long? EpisodeId;

        internal bool MatchesEpisodeCard(EpisodeCard card) => card.Episode.Id == EpisodeId;
    }

    private sealed class NextEpisodeState
    {
        public Episode Episode = null!;

        internal bool MatchesSeason(SeasonGroup group) => group.Number == Episode.Season;
    }

    private sealed class PlacementRestoreState
    {
        public int Generation;
        public MainWindow Owner = null!;

        /// <summary>
        /// Generation is captured when the restore is queued. Once the owner's counter has moved
        /// on, this callback is stale and does nothing, not even clearing the queued flag.
        /// </summary>
        internal void RestoreNormalPlacement()
        {
            if (Generation != Owner.PlacementRestoreGeneration)
            {
                return;
            }

            Owner.IsPlacementRestoreQueued = false;
            // A restore only makes sense for a normal, non-picture-in-picture window that is not
            // shutting down.
            if (Owner.ShutdownCancel.IsCancellationRequested || Owner.WindowState != Avalonia.Controls.WindowState.Normal || Owner.IsPictureInPicture)
            {
                return;
            }

            var placement = Owner._linuxNormalPlacementRestore;
            if (placement is null)
            {
                return;
            }

            // After at least one attempt, a window that already shows the saved size and position
            // means the restore is done. The pending placement is dropped and fullscreen restore
            // is disarmed.
            if (Owner.PlacementRestoreAttempts > 0 && Owner.ClientSize == placement.Size && Owner.Position == placement.Position)
            {
                Owner._linuxNormalPlacementRestore = null;
                Owner.IsFullscreenRestoreArmed = false;
                return;
            }

            // Attempt counts 1 to 8 apply the placement. The call that would make it 9 gives up,
            // resets the Linux placement state and saves whatever placement the window has now.
            if (++Owner.PlacementRestoreAttempts > 8)
            {
                Owner.ResetLinuxPlacementState();
                Owner.SaveNormalPlacement();
                return;
            }

            // The normal size and position are updated before the window is moved, so later saves
            // record the target placement.
            Owner._normalSize = placement.Size;
            Owner._normalPosition = placement.Position;
            Owner.Width = placement.Size.Width;
            Owner.Height = placement.Size.Height;
            Owner.Position = placement.Position;
            // Checks right away, because the window manager may accept the change at once. If it
            // has not, the pending placement stays set.
            if (Owner.ClientSize == placement.Size && Owner.Position == placement.Position)
            {
                Owner._linuxNormalPlacementRestore = null;
                Owner.IsFullscreenRestoreArmed = false;
            }
        }
    }

    private sealed class ChannelMatchState
    {
        public string Key = null!;

        internal bool MatchesKey(CatalogItem item) => item.Key == Key;
    }

    private sealed class GuideContext
    {
        public DateTimeOffset Time;

        internal bool IsAiring(Programme programme) => programme.IsOn(Time);

        /// <summary>
        /// When StartsAt is null the lifted comparison is false, so a programme with no start never
        /// counts as starting later.
        /// </summary>
        internal bool StartsAfterTime(Programme programme) => programme.StartsAt > Time;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true whenever the start is unknown, and
        /// otherwise only when the end is unknown and the start is at or before Time.
        /// </summary>
        internal bool IsOpenEndedAndStarted(Programme programme) =>
            !programme.StartsAt.HasValue || !programme.EndsAt.HasValue && programme.StartsAt <= Time;
    }

    private sealed class TrackMenuBuilder
    {
        public MainWindow Owner = null!;
        public MenuFlyout Flyout = null!;
        public MediaPlayer Player = null!;

        internal void OnTracksMenuClosed(object? sender, EventArgs e)
        {
            // Clears the owner's reference only if it still points at this flyout, so a newer
            // track menu opened in the meantime keeps its reference.
            if (ReferenceEquals(Owner._tracksMenu, Flyout))
            {
                Owner._tracksMenu = null;
            }
            Owner.RevealFullscreenControls();
        }

        /// <summary>
        /// Each item gets its own handler that holds the track index and selection callback. A
        /// blank name falls back to a StringTable label plus the index, and the header prefix shows
        /// whether value equals selected.
        /// </summary>
        internal void AddTrackMenuItem(MenuItem parent, int value, string name, int selected, Func<int, bool> select)
        {
            var handler = new TrackMenuItemHandler { Builder = this, IsTrackSelected = select, TrackIndex = value };
            var itemName = string.IsNullOrWhiteSpace(name) ? StringTable.CachedText1153() + handler.TrackIndex.ToString() : name;
            MenuItem item = new()
            {
                Header = (handler.TrackIndex == selected ? StringTable.GetString315() : StringTable.GetString17()) + itemName,
            };
            item.Click += handler.OnTrackSelected;
            parent.Items.Add(item);
        }

        internal void AddSubmenu(MenuItem section, string title)
        {
            // An empty section gets one disabled entry showing the title. The section is added to
            // the flyout either way.
            if (section.Items.Count == 0)
            {
                section.Items.Add(new MenuItem { Header = title, IsEnabled = false });
            }

            Flyout.Items.Add(section);
        }
    }

    private sealed class TrackMenuItemHandler
    {
        public Func<int, bool> IsTrackSelected = null!;
        public int TrackIndex;
        public TrackMenuBuilder Builder = null!;

        internal void OnTrackSelected(object? sender, RoutedEventArgs e)
        {
            // Clicks from a menu built for an earlier player are ignored.
            if (!ReferenceEquals(Builder.Owner._player, Builder.Player))
            {
                return;
            }

            // The callback reports whether the track switch worked. Success stops caption speech,
            // and failure shows a status message.
            if (IsTrackSelected(TrackIndex))
            {
                Builder.Owner.StopCaptionSpeech();
                return;
            }

            Builder.Owner.Status(StringTable.CachedText1154());
        }
    }

    private sealed class PositionTimerContext
    {
        public MainWindow Owner = null!;
        public DispatcherTimer Timer = null!;

        internal void OnVisibilityChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Reacts only to IsVisible changes while a reminder is pending. The move is posted
            // instead of run inline, so it happens on a later dispatcher pass.
            if (e.Property == Visual.IsVisibleProperty && Owner.PendingReminder != null)
            {
                Dispatcher.UIThread.Post(Owner.MoveReminderPanel);
            }
        }

        internal void OnReminderTick(object? sender, EventArgs e)
        {
            Owner.CheckMatchReminders();
        }

        internal void OnStopTimer(object? sender, EventArgs e)
        {
            Timer.Stop();
        }
    }

    private sealed class CardScroller
    {
        public MediaKind Kind;
        public MainWindow Owner = null!;
        public BrowseState Request = null!;
        public CatalogCard[] Cards = null!;
        public Predicate<CatalogCard>? Match;
        public Action? ScrollAction;

        /// <summary>
        /// Non-live kinds reflow the grid first. The scroll is posted at Loaded priority, so it
        /// runs after the reflowed layout is in place.
        /// </summary>
        internal void ScheduleScroll()
        {
            if (!IsStillCurrent())
            {
                return;
            }

            if (Kind != MediaKind.Live)
            {
                Owner.ReflowCatalog();
            }

            Dispatcher.UIThread.Post(ScrollAction ??= ScrollToItem, DispatcherPriority.Loaded);
        }

        internal void ScrollToItem()
        {
            if (!IsStillCurrent())
            {
                return;
            }

            // Without a FirstItem the index is -1, so the saved pixel Offset is used. Match is
            // created once and reused.
            int index = Request.FirstItem == null ? -1 : Array.FindIndex(Cards, Match ??= MatchesFirstItem);
            // The row is found by integer division. With 4 columns and index 10, the row is 2,
            // giving 2 × 314 = 628 plus RowOffset. Live views, or an item that was not found, use
            // Request.Offset instead.
            double offset = Kind != MediaKind.Live && index >= 0 ? index / Owner.ColumnCount * 314d + Request.RowOffset : Request.Offset;
            Owner.CatalogScroller.Offset = new Vector(0d, offset);
            // Clearing the section view makes IsStillCurrent false from now on, so this restore
            // applies only once.
            Owner.CurrentSectionView = null;
        }

        internal bool MatchesFirstItem(CatalogCard card) => card.Item.Key == Request.FirstItem;

        /// <summary>
        /// Every condition must hold. A new card array, another section request, a hidden grid or a
        /// kind change all cancel the pending scroll.
        /// </summary>
        internal bool IsStillCurrent() =>
            Owner.CatalogCards == Cards &&
            ReferenceEquals(Owner.CurrentSectionView, Request) &&
            Owner.CatalogGrid.IsVisible &&
            Owner.CurrentKind == Kind;
    }

    private sealed class EpisodeIdMatcher
    {
        public long EpisodeId;

        internal bool MatchesId(Episode episode) => episode.Id == EpisodeId;
    }

    private sealed class SeasonOfEpisodeFilter
    {
        public Episode Episode = null!;

        internal bool MatchesSeason(SeasonGroup group) => group.Number == Episode.Season;
    }

    private sealed class PairingDialogContext
    {
        public SubscriptionContact? Contact;
        public MainWindow Owner = null!;
        public TextBlock ContactText = null!;
        public Button WhatsAppButton = null!;
        public Window Dialog = null!;
        public CancellationTokenSource Cancellation = null!;

        /// <summary>
        /// Does nothing without a contact. Launch failures of the two known exception types are
        /// swallowed, because this async void handler has no caller to report them to.
        /// </summary>
        internal async void OnWhatsAppClicked(object? sender, RoutedEventArgs e)
        {
            if (Contact == null)
            {
                return;
            }

            try
            {
                await Owner.Launcher.LaunchUriAsync(Contact.WhatsAppUri);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        }

        internal void RefreshContactText()
        {
            // The text and the WhatsApp button's visibility both depend on Contact, so this should
            // be called again whenever Contact changes.
            ContactText.Text = Contact == null ? StringTable.CachedText1156() : Contact.Brand + StringTable.CachedText1155() + Contact.Whatsapp;
            WhatsAppButton.IsVisible = Contact != null;
        }

        internal void OnCloseClicked(object? sender, RoutedEventArgs e)
        {
            Dialog.Close();
        }

        internal void OnCancelRequested(object? sender, EventArgs e)
        {
            Cancellation.Cancel();
        }
    }

    private sealed class PairedPlaylistIdMatcher
    {
        public Guid? FirstId;
        public Guid? SecondId;

        internal bool MatchesFirstId(PairedPlaylist playlist) => playlist.Id == FirstId;

        internal bool MatchesSecondId(PairedPlaylist playlist) => playlist.Id == SecondId;
    }

    private sealed class PlaybackRequest
    {
        public MainWindow Owner = null!;
        public Uri Uri = null!;
        public string Title = null!;
        public string ProgressKey = null!;
        public bool ForceSoftware;
        public PlaybackBookmark? Bookmark;
        public CatalogItem? LiveChannel;
        public bool IsRetry;
        public bool IsLive;
        public bool AllowFallback;

        /// <summary>
        /// A download matches when it belongs to the session's profile, or to the last-used profile
        /// when there is no session, and its offline path equals this request's local path.
        /// </summary>
        internal bool MatchesDownloadedTitle(DownloadedTitle download) =>
            download.ProfileId == (Owner._session?.ProfileId ?? Owner._local.Preferences.LastProfileId) &&
            Owner._offline.LocalPath(download) == Uri.LocalPath;
    }

    private sealed partial class PlaybackContext
    {
        public MediaPlayer Player = null!;
        public long ResumePosition;
        public Uri Uri = null!;
        public bool IsHandedOff;
        public Uri? FallbackUri;
        public bool CanSeek;
        public global::App.Core.HttpMediaInput? Input;
        public bool CanRetryInSoftware;
        /// <summary>
        /// HasOpened and HasFailed are int flags (0 or 1). Player events set them with Interlocked,
        /// and the UI thread reads them with Volatile.Read.
        /// </summary>
        public int HasOpened;
        public int HasFailed;
        public PlaybackRequest Context = null!;
        public Action? ApplyRateAction;
        public Action? RetryAction;
        public Action? CheckPlaybackAction;

        internal Task RestartFromPositionAsync()
        {
            var owner = Context.Owner;
            // The resume point is chosen in order: a positive pending seek first, then the
            // player's current time while a resume is pending, then ResumePosition.
            long position = owner._pendingSeek > 0 ? owner._pendingSeek : owner.IsResumePending ? Player.Time : ResumePosition;
            return owner.StartPlaybackCoreAsync(Context.Title, Uri, Context.ProgressKey, false, Context.ForceSoftware, position, Context.Bookmark, null, true);
        }

        internal void OnOpened(object? sender, EventArgs e)
        {
            // Marks the open before posting, so an end-reached check that runs later can see it.
            Interlocked.Exchange(ref HasOpened, 1);
            Dispatcher.UIThread.Post(ApplyRateAction ??= ApplyPlaybackRate);
        }

        internal void ApplyPlaybackRate()
        {
            // A newer player may have replaced this one before the posted call ran.
            if (!ReferenceEquals(Context.Owner._player, Player))
            {
                return;
            }

            Context.Owner.ApplyVideoCrop();
            // Once IsLivePlayback is set, playback runs at normal speed instead of the
            // preferred speed.
            Player.SetRate(Context.Owner.IsLivePlayback ? 1f : Context.Owner._local.Preferences.PlaybackSpeed);
        }

        internal void OnEncounteredError(object? sender, EventArgs e)
        {
            // Sets the failure flag that HandleEndReached also checks, then posts a retry through
            // RunStartPlaybackAsync(false).
            Interlocked.Exchange(ref HasFailed, 1);
            Dispatcher.UIThread.Post(RetryAction ??= RetryAfterError);
        }

        internal void RetryAfterError()
        {
            RunStartPlaybackAsync(false);
        }

        internal void OnEndReached(object? sender, EventArgs e)
        {
            Dispatcher.UIThread.Post(CheckPlaybackAction ??= HandleEndReached);
        }

        internal void HandleEndReached()
        {
            var owner = Context.Owner;
            // Stale players, handed-off playback and a visible video overlay skip all end-of-media
            // handling.
            if (!ReferenceEquals(owner._player, Player) || IsHandedOff || owner.VideoOverlayBorder.IsVisible)
            {
                return;
            }

            // Restart when playback failed, never opened, reported an input failure, or shows video
            // without decoded media.
            if (Volatile.Read(ref HasFailed) != 0 || Volatile.Read(ref HasOpened) == 0 ||
                Input?.Failure != null || owner.LoadingCardBorder.IsVisible && !HasDecodedMedia(Player))
            {
                RunStartPlaybackAsync(false);
                return;
            }

            // A live stream that ends resets the view with a message and saves no progress.
            if (Context.IsLive)
            {
                owner.ResetPlaybackView(StringTable.CachedText1157(), true);
                return;
            }

            // Both values take the larger of the player's report and the owner's tracked value.
            // With length 3,600,000 ms, a time of 3,590,000 is below 3,595,000, so playback counts
            // as cut short. A length of 0 skips this check.
            long length = Math.Max(Player.Length, owner.MediaDurationMs);
            long time = Math.Max(Player.Time, owner.LastPositionMs);
            if (length > 0 && time < length - 5000)
            {
                owner.ResetPlaybackView(StringTable.CachedText1158(), true);
                return;
            }

            // From here on the title counts as finished. Progress is saved as zero and the key is
            // cleared, so it is not saved again.
            var path = owner.CurrentProgressKey;
            if (path != null)
            {
                owner.SaveProgressAsync(path, 0, 0, true, null);
            }
            owner.CurrentProgressKey = null;

            var download = owner.CurrentDownload;
            if (download != null)
            {
                owner.MarkDownloadWatched(download);
            }

            // When a next-episode countdown starts, it takes over and the player stays open.
            if (owner.TryShowNextEpisodeCountdown())
            {
                return;
            }

            owner.ClosePlayer(null, new RoutedEventArgs());
            owner.Status(StringTable.CachedText1159());
        }

        internal Task RestartPlaybackAsync() => RunStartPlaybackAsync(true);
    }
}
