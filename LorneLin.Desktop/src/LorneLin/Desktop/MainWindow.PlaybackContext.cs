/*
 * Decides what happens when a video start fails, stalls or times out, and wires menus, dialogs,
 * downloads, catalog rows and sports listings to the window. PlaybackContext picks a fallback URI,
 * a single retry, a software restart or an error view, then awaits one StartPlaybackImplAsync
 * call. RetryAfterDelayAsync re-enters that logic 15 seconds after a start. Most other classes are
 * small holders: each bundles a few captured values with methods used as click, load or key
 * handlers or as LINQ predicates. Several handlers compare a captured player or session with the
 * window's current one and do nothing once it has changed.
 */
using App.Resources;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using LibVLCSharp.Shared;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class PlaybackContext
    {
        /// <summary>
        /// Decides what follows a failed, stalled or timed-out start: the fallback URI, one retry,
        /// a software-decoding restart, or the overlay with a message. <paramref name="restart"/>
        /// is set by the delayed retry and the start watchdog.
        /// </summary>
        internal async Task RunStartPlaybackAsync(bool restart)
        {
            PlaybackContext playback = this;
            var context = playback.Context;
            MainWindow window = context.Owner;
            // step selects the start that runs below: -1 none, 0 the fallback URI, 1 the one-time
            // retry, 2 a restart of the same URI in the reading case.
            int step = -1;
            long position = 0;
            bool reading = false;
            // Nothing happens unless this context still owns the window's current player, has not
            // already handed off and the video overlay is hidden; otherwise step stays -1 and the
            // method returns without starting anything.
            if (window._player == playback.Player && !playback.IsHandedOff && !window.VideoOverlayBorder.IsVisible)
            {
                // The fallback URI is checked before any retry rule, so a context that has one and
                // is still loading never reaches the retry branches.
                if (playback.FallbackUri != null && window.LoadingCardBorder.IsVisible)
                {
                    // Setting IsHandedOff makes the guard above fail for any later run on this same
                    // context.
                    playback.IsHandedOff = true;
                    step = 0;
                }
                else
                {
                    // A retry needs a seekable source, an input object and the loading card still
                    // on screen.
                    bool canRetry = playback.CanSeek && playback.Input != null && window.LoadingCardBorder.IsVisible;
                    // reading is true only when software retry is allowed, the input has recorded
                    // no failure and IsMediaReading reports the player still reading that input.
                    reading = playback.CanRetryInSoftware && playback.Input?.Failure == null &&
                        MainWindow.IsMediaReading(playback.Player, playback.Input);
                    // A retry happens at most once, because context.IsRetry blocks a second. It
                    // fires on restart, on media still reading, or on an IO, HTTP or cancellation
                    // failure.
                    bool retry = canRetry && !context.IsRetry &&
                        (restart || reading || playback.Input?.Failure is IOException or HttpRequestException
                            or OperationCanceledException);
                    if (retry)
                    {
                        playback.IsHandedOff = true;
                        // A positive pending seek wins over the stored position: pending seek 0
                        // with ResumePosition 120000 resumes at 120000.
                        position = window._pendingSeek > 0 ? window._pendingSeek : playback.ResumePosition;
                        // Hand-off to the retry start; the retry start below takes the
                        // software-decoding argument as true when reading is set.
                        step = 1;
                    }
                    else if (restart)
                    {
                        // A restart that cannot retry stops the input's reads and resets the view
                        // with text chosen by IsLive.
                        playback.Input?.CancelRead();
                        window.ResetPlaybackView(context.IsLive ? StringTable.CachedText1471() :
                            StringTable.CachedText1470(), true);
                    }
                    else if (reading && !canRetry)
                    {
                        playback.IsHandedOff = true;
                        // Live media restarts from 0. Otherwise the later of the pending seek and
                        // the player's clock is used: pending seek 0 and Time 45000 gives 45000.
                        position = context.IsLive ? 0L :
                            Math.Max(window._pendingSeek, playback.Player.Time);
                        // This branch is reached only when reading is true but canRetry is false,
                        // for example after the loading card has closed.
                        step = 2;
                    }
                    else
                    {
                        // Every remaining case ends at the reset view: with a friendly message
                        // when the input recorded a failure, or with null text when it did not.
                        window.ResetPlaybackView(playback.Input?.Failure is { } failure ?
                            MainWindow.Friendly(failure, StringTable.Oi()) : null, true);
                    }
                }
            }

            // step is 0 or more only after one of the branches above set IsHandedOff, so each
            // context starts a new playback at most once from here.
            if (step >= 0)
            {
                try
                {
                    // All three starts reuse the title. Step 0 uses the fallback URI with no
                    // progress key or bookmark and position 0. Step 1 reuses the URI, progress key
                    // and bookmark at the chosen position. Step 2 does the same and passes true
                    // where the other starts pass context.ForceSoftware.
                    await (step switch
                    {
                        0 => window.StartPlaybackImplAsync(context.Title, playback.FallbackUri!, null,
                            true, context.ForceSoftware, 0L, null, context.LiveChannel,
                            true, false, false, false),
                        1 => window.StartPlaybackImplAsync(context.Title, playback.Uri, context.ProgressKey, false,
                            context.ForceSoftware || reading, position, context.Bookmark, null, true, true, !reading, true),
                        _ => window.StartPlaybackImplAsync(context.Title, playback.Uri, context.ProgressKey, context.IsLive,
                            true, position, context.Bookmark, context.LiveChannel, true, false, false, context.AllowFallback),
                    });
                }
                catch (Exception error)
                {
                    // A failed start reaches the status bar instead of faulting this task. The
                    // fallback text is chosen by which start failed.
                    window.Status(MainWindow.Friendly(error, step switch
                    {
                        0 => StringTable.CachedText1468(),
                        1 => StringTable.CachedText1469(),
                        _ => StringTable.OI(),
                    }));
                }
            }
        }

        /// <summary>
        /// Gives the fallback source its chance when the first one has shown no picture after 15
        /// seconds.
        /// </summary>
        internal async Task RetryAfterDelayAsync()
        {
            // Waiting on the window's shutdown token lets a closing window end the wait early.
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(15), Context.Owner.ShutdownCancel.Token);
            }
            catch (OperationCanceledException)
            {
                // On shutdown the retry is skipped entirely.
                return;
            }

            MainWindow window = Context.Owner;
            // After the delay the restart runs only if this context still owns the current player
            // and the loading card is still visible.
            if (window._player == Player && window.LoadingCardBorder.IsVisible)
            {
                // Passing true lets RunStartPlaybackAsync retry even when there is no failure, or
                // reset the view when a retry is not allowed.
                await RunStartPlaybackAsync(true);
            }
        }
    }

    /// <summary>
    /// Carries the token, session, owner and URL needed to open one media connection.
    /// </summary>
    private sealed class MediaConnectionRequest
    {
        public CancellationToken CancelToken;
        public SourceSession Session;
        public MainWindow Owner;
        public Uri Url;

        internal async Task<HttpMediaConnection> OpenAsync(bool preferHttp, int timeoutSeconds)
        {
            using CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(CancelToken);
            // The linked source ends the open on either the caller's token or the timeout: with
            // timeoutSeconds 10 the open is cancelled after 10 seconds even if CancelToken never
            // fires.
            linkedSource.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            // The await finishes before the using disposes the linked source, so the token stays
            // valid for the whole open.
            return await Session.OpenMediaAsync(Owner._mediaHttp, Url, false, linkedSource.Token, preferHttp);
        }
    }

    private sealed class BookmarkEpisodeFilter
    {
        public PlaybackBookmark Bookmark;
        public Func<EpisodeCard, bool> Predicate;

        internal bool MatchesBookmark(EpisodeCard card)
        {
            // Picks the episode card whose episode id equals the bookmark's episode id.
            return card.Episode.Id == Bookmark.EpisodeId;
        }
    }

    /// <summary>
    /// Closes a dialog with true for confirm, false for cancel and null for Escape, so callers can
    /// tell Escape apart from a cancel click.
    /// </summary>
    private sealed class DialogCloseHandlers
    {
        public Window Dialog;
        public Button FocusTarget;

        internal void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            Dialog.Close(true);
        }

        internal void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Dialog.Close(false);
        }

        internal void OnLoadedFocus(object sender, EventArgs e)
        {
            // Moves keyboard focus to the chosen button once the dialog has loaded.
            FocusTarget.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }
            Dialog.Close(null);
            // Marking Escape handled stops it from reaching other handlers after the dialog
            // closes.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Shared by the layout and speed menu items; Player records which player the menu was built
    /// for.
    /// </summary>
    private sealed class MenuContext
    {
        public MediaPlayer Player;
        public MainWindow Owner;
    }

    private sealed class LayoutMenuItem
    {
        public string LayoutName;
        public MenuContext Holder;

        internal void OnLayoutClick(object sender, RoutedEventArgs e)
        {
            // Clicks from a menu built for an earlier player are ignored.
            if (Holder.Player == Holder.Owner._player)
            {
                Holder.Owner.SetVideoLayout(LayoutName);
            }
        }
    }

    private sealed class SpeedMenuItem
    {
        public float Speed;
        public MenuContext Holder;

        internal void OnSpeedClick(object sender, RoutedEventArgs e)
        {
            // As with layouts, the speed only changes while the menu's player is still current.
            if (Holder.Player == Holder.Owner._player)
            {
                Holder.Owner.SetVideoSpeed(Speed);
            }
        }
    }

    private sealed class FloatingWidthHandler
    {
        public double Width;
        public MainWindow Owner;

        internal void OnFloatingWidthClick(object sender, RoutedEventArgs e)
        {
            Owner.SaveFloatingPreferences();
            Owner._local.Preferences.FloatingWidth = Width;
            Owner.ApplyFloatingPlacement();
            // Local state is saved after the new width is applied, so the stored preferences hold
            // the chosen width.
            Owner.SaveLocalState();
        }
    }

    private sealed class FloatingPositionHandler
    {
        public double X;
        public double Y;
        public MainWindow Owner;

        internal void OnFloatingPositionClick(object sender, RoutedEventArgs e)
        {
            Owner.SaveFloatingPreferences();
            Owner._local.Preferences.FloatingX = X;
            // Both coordinates are set before a single placement update and save.
            Owner._local.Preferences.FloatingY = Y;
            Owner.ApplyFloatingPlacement();
            Owner.SaveLocalState();
        }
    }

    private sealed class DownloadedTitleFilter
    {
        public DownloadedTitle Target;

        internal bool IsSameTitle(DownloadedTitle title)
        {
            // Matches downloaded titles by id alone.
            return title.Id == Target.Id;
        }
    }

    private sealed class DownloadCleanupContext
    {
        public SourceSession Session;
        public MainWindow Owner;
    }

    private sealed class RemovableDownloadFilter
    {
        public DownloadedTitle Title;
        public DownloadCleanupContext Context;

        internal bool CanRemoveLocal(DownloadedTitle title)
        {
            // A title qualifies only when SmartDownloads.CanRemove accepts it against the captured
            // title and profile, and it still has a local file.
            return SmartDownloads.CanRemove(Title, title, Context.Session.ProfileId) && Context.Owner._offline.LocalPath(title) != null;
        }
    }

    private sealed class DownloadRequestContext
    {
        public SourceSession Session;
        public MainWindow Owner;
        public bool ForceRecheck;

        /// <summary>
        /// True only for a watched series title of the session's profile that the local settings
        /// allow and that has a local file. Its NextDownload must differ from the CachedText1160
        /// value or a recheck must be due, and no download with that id may have a local file yet.
        /// </summary>
        internal bool NeedsNextEpisode(DownloadedTitle title)
        {
            NextDownloadFilter filter = new NextDownloadFilter();
            filter.Parent = this;
            filter.Title = title;
            if (filter.Title.ProfileId == Session.ProfileId && filter.Title.Watched && filter.Title.Series != null &&
                Owner._local.Allows(filter.Title.Adult) && Owner._offline.LocalPath(filter.Title) != null)
            {
                if (filter.Title.NextDownload != StringTable.CachedText1160() ||
                    SmartDownloads.ShouldRecheck(filter.Title.LastEpisodeCheck, DateTimeOffset.UtcNow, ForceRecheck))
                {
                    // The next episode is needed only when no stored download with the
                    // NextDownload id has a local file.
                    return !Owner._local.Preferences.Downloads.Any(filter.IsNextDownload);
                }
            }
            return false;
        }
    }

    private sealed class DownloadMatchFilter
    {
        public string TitleId;
        public CatalogItem Item;
        public Episode Episode;
        public DownloadRequestContext Parent;

        internal bool IsDownloadedSameTitle(DownloadedTitle title)
        {
            // Matches the title id and requires a local file, so a record without a file does not
            // count as downloaded.
            return title.Id == TitleId && Parent.Owner._offline.LocalPath(title) != null;
        }

        internal bool MatchesJob(DownloadJob job)
        {
            // A job matches on the same session object, the same item key and the same episode id;
            // a job with no episode compares null to Episode.Id.
            if (job.Session == Parent.Session && job.Item.Key == Item.Key)
            {
                // A job with no episode compares null with Episode.Id.
                return job.Episode?.Id == Episode.Id;
            }
            return false;
        }
    }

    private sealed class NextDownloadFilter
    {
        public DownloadedTitle Title;
        public DownloadRequestContext Parent;

        internal bool IsNextDownload(DownloadedTitle title)
        {
            // Finds the stored download whose id is this title's NextDownload, provided it has a
            // local file.
            return title.Id == Title.NextDownload && Parent.Owner._offline.LocalPath(title) != null;
        }
    }

    private sealed class CardSetFilter
    {
        public HashSet<CatalogCard> Cards;
        public Func<KeyValuePair<Control, (CatalogCard[], CancellationTokenSource)>, bool> Predicate;

        internal bool HasAnyCard(KeyValuePair<Control, (CatalogCard[], CancellationTokenSource)> entry)
        {
            // True when any card in the entry's array is in the set.
            return entry.Value.Item1.Any(Cards.Contains);
        }
    }

    private sealed class CatalogRowContext
    {
        public SourceSession Session;
        public Catalog Catalog;
        public string Category;
        public string[] Categories;
        public CancellationToken CancelToken;
        public MainWindow Owner;

        internal bool IsSameProfile(ProgressPoint point)
        {
            // A point without a bookmark compares null with the profile id.
            return point.Bookmark?.ProfileId == Session.ProfileId;
        }

        internal bool MatchesRow((Catalog, string, string, CatalogItem[]) row)
        {
            // Rows are keyed by catalog, profile id and category; the item array in the fourth
            // slot is not compared.
            return row.Item1 == Catalog && row.Item2 == Session.ProfileId && row.Item3 == Category;
        }

        internal CatalogCard ToCard(CatalogItem item)
        {
            // Each card's favorite flag is read from the owner when the card is built.
            return new CatalogCard(item) { IsFavorite = Owner.IsFavorite(item) };
        }
    }

    private sealed class CatalogFetchContext
    {
        public CatalogItem[] Items;
        public CatalogRowContext Parent;

        internal CatalogItem[] RankItems()
        {
            // Ranks this fetch's items with the row's categories and cancel token.
            return Recommendations.Rank(Items, Parent.Categories, Parent.CancelToken);
        }
    }

    private sealed class CardMenuContext
    {
        public MainWindow Owner;
        public SourceSession Session;
        public CatalogCard Card;

        internal void OnDismissClick(object sender, RoutedEventArgs e)
        {
            // The event is marked handled before the session check, so a stale click still stops
            // bubbling.
            e.Handled = true;
            // A menu built for an earlier session does nothing.
            if (Owner._session != Session)
            {
                return;
            }
            try
            {
                Owner._local.SetContinueDismissed(Session.ProfileId, Card.Item.Key, true);
                // Re-renders whichever view is showing: home when CurrentView equals the
                // GetString109 value, otherwise the catalog.
                if (Owner.CurrentView == StringTable.GetString109())
                {
                    Owner.RenderHome();
                }
                else
                {
                    Owner.RenderCatalog(false);
                }
                Owner.Status(StringTable.CachedText1161());
            }
            catch
            {
                // Any exception from dismissing or rendering becomes a status message.
                Owner.Status(StringTable.CachedText1162());
            }
        }
    }

    private sealed class CatalogFilterContext
    {
        public SourceSession Session;
        public bool HideAdult;
        public MainWindow Owner;
        public HashSet<string> BlockedCategories;

        internal bool IsVisible(CatalogItem item)
        {
            // A null session yields null, which differs from true, so the item is treated as not
            // blocked.
            if (Session?.StoreTitleBlocked(item.Kind, item.Id) != true)
            {
                // With HideAdult set, an item is hidden if it is flagged adult or its known
                // details mark it adult; an empty details map skips the lookup.
                if (!HideAdult || !item.Adult && (Owner._knownDetails.Count == 0 ||
                    Owner._knownDetails.GetValueOrDefault(item.Key)?.Adult != true))
                {
                    // A null or empty blocked set lets every category through; otherwise the key
                    // built from kind and category must be absent.
                    return BlockedCategories == null || BlockedCategories.Count <= 0 ||
                        !BlockedCategories.Contains(MainWindow.HiddenCategoryKey(item.Kind, item.Category));
                }
            }
            return false;
        }
    }

    private sealed class GroupContext
    {
        public string Name;

        internal bool MatchesName(CategoryItem item)
        {
            // Matches category entries by exact name.
            return item.Name == Name;
        }
    }

    private sealed class CatalogBrandFilter
    {
        public string Category;
        public MainWindow Owner;
        public Func<CatalogItem, bool> Predicate;

        internal bool Matches(CatalogItem item)
        {
            // A null Category matches every category, and a null ActiveBrand skips the brand
            // check.
            if (Category == null || item.Category == Category)
            {
                // An item that passes both checks is finally tested with Predicate.
                if (Owner.ActiveBrand == null || CatalogRules.MatchesBrand(item, Owner.ActiveBrand))
                {
                    return Predicate(item);
                }
            }
            return false;
        }
    }

    private sealed class CardContainsFilter
    {
        public CatalogCard Card;

        internal bool ContainsCard((CatalogCard[], CancellationTokenSource) entry)
        {
            // True when the entry's card array holds this exact card.
            return entry.Item1.Contains(Card);
        }
    }

    private sealed class CoverMatchFilter
    {
        public CatalogItem Item;

        internal bool HasMatchingCover(CatalogCard card)
        {
            // Needs both the same item key and a loaded cover.
            return card.Item.Key == Item.Key && card.HasCover;
        }
    }

    private sealed class SportsContext
    {
        public string SportName;
        public CatalogItem[] Channels;
        public DateTimeOffset Now;
        public MainWindow Owner;

        internal bool IsSportMatch(SportsEvent sportsEvent)
        {
            // A SportName equal to the GetString136 value matches every event; otherwise names are
            // compared after NormalizeSportName on both sides.
            return SportName == StringTable.GetString136() ||
                MainWindow.NormalizeSportName(sportsEvent.Sport) == MainWindow.NormalizeSportName(SportName);
        }

        internal SportsRow BuildRow(SportsEvent sportsEvent)
        {
            MatchReminderFilter reminderFilter = new MatchReminderFilter();
            reminderFilter.Event = sportsEvent;
            // Looks up the event's channel among the loaded channels; null when none is found.
            CatalogItem channel = SportsChannels.Find(reminderFilter.Event, Channels);
            bool upcoming = reminderFilter.Event.StartsAt > Now;
            // A finished event gets its own text. With a found channel, the channel title follows
            // either a time-bearing upcoming prefix or a current prefix. Without one, the event's
            // channel names are joined after a prefix chosen by whether live media is still
            // loading. With no channel names a final text is used.
            string status = reminderFilter.Event.Finished
                ? StringTable.CachedText1170()
                : channel != null
                    ? (upcoming
                        ? StringTable.CachedText1168() + reminderFilter.Event.Time + StringTable.CachedText1169()
                        : StringTable.CachedText1167()) + channel.Title
                    : reminderFilter.Event.Channels.Length != 0
                        ? (Owner.LoadingKinds.Contains(MediaKind.Live) ? StringTable.CachedText1165() : StringTable.CachedText1164()) +
                          string.Join(StringTable.CachedText1166(), reminderFilter.Event.Channels)
                        : StringTable.CachedText1163();
            // Reminders can be offered only for upcoming events while a session is active.
            bool canRemind = MatchReminder.Upcoming(reminderFilter.Event, Now) && Owner._session != null;
            SourceSession session = Owner._session;
            // The reminded flag is true when the session's match list holds a reminder whose key
            // matches this event.
            return new SportsRow(reminderFilter.Event, channel, status, canRemind,
                session != null && Owner._local.Library(Owner.MatchListKey(session)).MatchReminders.Any(reminderFilter.IsReminderForEvent));
        }
    }

    private sealed class MatchReminderFilter
    {
        public SportsEvent Event;

        internal bool IsReminderForEvent(MatchReminder reminder)
        {
            // Reminders are matched by the key MatchReminder.KeyFor builds for the event.
            return reminder.Key == MatchReminder.KeyFor(Event);
        }
    }
}
