/*
 * Builds and maintains the catalog grid's cards and rows, and supplies the caption, language,
 * status and formatting helpers used elsewhere in the window. CatalogCards holds the flat card
 * list. TryUpdateCards extends it in place, and BuildRows and ReflowCatalog cut it into rows of
 * ColumnCount cards. ComputeColumnCount derives that count from the scroller width.
 * SubscribeContainerEvents wires OnContainerPrepared, which starts cover loads for each realized
 * container and records them in CardLoadRequests so that ReleaseCardLoadRequest and
 * CancelAllContainerLoads can later cancel them and dispose the cards. The caption code parses
 * track lists from JSON, builds a CaptionSession from a bookmark or the active download, picks
 * LibVLC subtitle tracks by normalized language, and tracks speech captions through _speechCts and
 * SpeechGeneration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using App.Resources;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private void OnSportSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // Ignores selection changes raised while AcceptsUserChanges is false, and re-renders only
        // when the current view equals the same view string that ApplyCatalogSection checks before
        // calling RenderSports.
        if (AcceptsUserChanges && CurrentView == StringTable.GetString113()) RenderSports();
    }

    private void OnSportsRefreshClick(object sender, RoutedEventArgs args)
    {
        RefreshSportsAsync(true);
    }

    private static string NormalizeSportName(string value)
    {
        // Folds the name first, then collapses three folded spellings into one canonical string
        // and maps one more onto a replacement; any other folded value is returned unchanged.
        string folded = CatalogRules.Fold(value);
        return folded == StringTable.GetString141() || folded == StringTable.GetString142() || folded == StringTable.GetString143()
            ? StringTable.GetString143()
            : folded == StringTable.GetString144() ? StringTable.GetString145() : folded;
    }

    private void Status(string message)
    {
        StatusLineText.Text = message;
    }

    private static string Friendly(Exception error, string fallback)
    {
        // PlayerException messages pass through unchanged. Cancellation, 401 or 403, 429 and other
        // HTTP failures each get their own table string, and every other exception type yields the
        // caller's fallback. The status-specific HttpRequestException arms must come before the
        // general one, or the general arm would subsume them.
        return error switch
        {
            PlayerException failure => failure.Message,
            OperationCanceledException => StringTable.GetString146(),
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } => StringTable.GetString147(),
            HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } => StringTable.GetString148(),
            HttpRequestException => StringTable.GetString149(),
            _ => fallback
        };
    }

    private static string FormatNumber(int value)
    {
        return value.ToString(StringTable.GetString150(), _culture);
    }

    private static string GetMediaKindTitle(MediaKind kind)
    {
        // Live and Movie have their own strings; every other kind, Series included, falls to the
        // default arm, and the same holds in GetMediaKindDescription.
        return kind switch
        {
            MediaKind.Live => StringTable.GetString151(),
            MediaKind.Movie => StringTable.GetString152(),
            _ => StringTable.GetString153()
        };
    }

    private static string GetMediaKindDescription(MediaKind kind)
    {
        return kind switch
        {
            MediaKind.Live => StringTable.GetString154(),
            MediaKind.Movie => StringTable.GetString155(),
            _ => StringTable.GetString156()
        };
    }

    private void SaveLocalState()
    {
        // Only IO and access-denied failures are caught and reported in the status line; any other
        // exception from _local.Save reaches the caller.
        try
        {
            _local.Save();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Status(StringTable.GetString157());
        }
    }

    private static CaptionTrack[] ParseCaptionTracks(JsonElement root, string language)
    {
        var entries = root.GetProperty(StringTable.GetString158());
        var tracks = new List<CaptionTrack>();
        // Reads at most the first 25 entries. One bad entry (wrong language, blank label or
        // credit, or an id that is missing or fails the pattern) throws InvalidDataException for
        // the whole response instead of being skipped. A missing property throws
        // KeyNotFoundException from GetProperty, and a non-string value throws from GetString.
        foreach (var row in entries.EnumerateArray().Take(25))
        {
            string? trackId = row.GetProperty(StringTable.GetString159()).GetString();
            string? label = row.GetProperty(StringTable.GetString160()).GetString();
            string? credit = row.GetProperty(StringTable.GetString161()).GetString();
            if (row.GetProperty(StringTable.GetString162()).GetString() != language
                || string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(credit)
                || trackId is null || !System.Text.RegularExpressions.Regex.IsMatch(trackId, StringTable.GetString163()))
            {
                throw new InvalidDataException(StringTable.GetString164());
            }

            // GetBoolean throws unless the value is a JSON true or false.
            tracks.Add(new CaptionTrack(trackId, language, label, row.GetProperty(StringTable.GetString165()).GetBoolean(), credit));
        }

        return tracks.ToArray();
    }

    private void OnCaptionPreferencesChanged(object sender, RoutedEventArgs args)
    {
        // A SelectedIndex of -1 would index _languageOptions out of range. The index is used
        // directly, so the combo items must stay in the same order as _languageOptions.
        if (!AcceptsUserChanges || CaptionLanguageCombo.SelectedIndex < 0) return;

        _local.Preferences.CaptionSearch = CaptionSearchCheck.IsChecked == true;
        _local.Preferences.CaptionAuto = CaptionAutoCheck.IsChecked == true;
        _local.Preferences.CaptionLanguage = _languageOptions[CaptionLanguageCombo.SelectedIndex].Code;
        // Running caption speech is stopped so that it does not continue under the old language or
        // settings.
        StopCaptionSpeech();
        SaveLocalState();
    }

    private CaptionSession? BuildCaptionQuery(string title, PlaybackBookmark? bookmark)
    {
        CatalogItem? saved = bookmark is null
            ? null
            : _catalog.Movies.Concat(_catalog.Series).FirstOrDefault(item => item.Key == bookmark.ItemKey);
        if (saved is null && SelectedItem?.Key == bookmark?.ItemKey) saved = SelectedItem;
        DownloadedEpisode? activeEpisode = CurrentDownload?.Series;
        // A series item, an active downloaded episode, or a bookmark with an episode id takes the
        // episode path. That path needs both season and episode numbers, and each is read from the
        // bookmark before the download.
        if (saved?.Kind == MediaKind.Series || activeEpisode is not null || bookmark?.EpisodeId is not null)
        {
            if ((bookmark?.Season ?? activeEpisode?.Episode.Season) is int season && (bookmark?.EpisodeNumber ?? activeEpisode?.Episode.Number) is int episode)
            {
                return new CaptionSession(
                    StringTable.GetString166(), saved?.Title ?? activeEpisode?.Name ?? title,
                    saved?.Year ?? StringTable.GetString17(), saved?.ImdbId ?? StringTable.GetString17(), saved?.TmdbId ?? StringTable.GetString17(), season, episode);
            }
        }

        // When the episode numbers are missing, a series item or a bookmarked episode yields null
        // rather than falling back to a movie-style query. Titles fall back from the saved item to
        // the download to the given title, and a missing year or id becomes the same table string.
        return saved?.Kind != MediaKind.Series && bookmark?.EpisodeId is null
            ? new CaptionSession(StringTable.GetString167(), saved?.Title ?? CurrentDownload?.Title ?? title, saved?.Year ?? StringTable.GetString17(), saved?.ImdbId ?? StringTable.GetString17(), saved?.TmdbId ?? StringTable.GetString17(), null, null)
            : null;
    }

    private static string NormalizeLanguageCode(string? lang)
    {
        // Lowercases the tag and keeps only the part before the first '-' or '_', so a tag "ab-CD"
        // or "ab_CD" becomes "ab" before the mappings below are applied.
        string? code = lang?.ToLowerInvariant().Split('-', '_')[0];
        if (code == StringTable.GetString168() || code == StringTable.GetString169()) return StringTable.GetString172();
        if (code == StringTable.GetString170()) return StringTable.GetString96();
        if (code == StringTable.GetString171()) return StringTable.GetString99();
        return code ?? StringTable.GetString17();
    }

    private static string GetAudioLanguage(LibVLCSharp.Shared.MediaPlayer player)
    {
        using var media = player.Media;
        // Matches the audio track whose id equals the player's current audio track. With no media
        // or no match, the null language falls through to NormalizeLanguageCode's fallback string.
        LibVLCSharp.Shared.MediaTrack? track = media?.Tracks.FirstOrDefault(item => item.TrackType == LibVLCSharp.Shared.TrackType.Audio && item.Id == player.AudioTrack);
        return NormalizeLanguageCode(track?.Language);
    }

    private static bool SelectSubtitleTrack(LibVLCSharp.Shared.MediaPlayer player, string code)
    {
        using var media = player.Media;
        // Tracks are tried in order. A match that SetSpu rejects does not end the search, and the
        // next matching text track is tried.
        foreach (var track in media?.Tracks ?? Array.Empty<LibVLCSharp.Shared.MediaTrack>())
        {
            if (track.TrackType != LibVLCSharp.Shared.TrackType.Text) continue;
            string? trackCode = track.Language?.Replace('_', '-').ToLowerInvariant();
            // For one particular code, the full lowercased tag (with '_' turned into '-') is
            // compared against two exact values instead of against the normalized base code.
            bool matches = code == StringTable.GetString20()
                ? trackCode == StringTable.GetString173() || trackCode == StringTable.GetString169()
                : NormalizeLanguageCode(trackCode) == code;
            if (matches && player.SetSpu(track.Id)) return true;
        }

        return false;
    }

    private void StopCaptionSpeech()
    {
        // _speechCts is cleared before it is cancelled, so UpdateCaptionPosition already returns
        // early by the time cancellation callbacks run.
        var speech = _speechCts;
        _speechCts = null;
        speech?.Cancel();
        _speechInfo = StringTable.GetString17();
        SpeechCaptionHideAt = 0;
        SpeechCaptionText.IsVisible = false;
        SpeechCaptionText.Text = StringTable.GetString17();
        // SpeechGeneration is the same counter that UpdateCaptionPosition increments when it hides
        // a caption after a jump.
        Interlocked.Increment(ref SpeechGeneration);
    }

    private void UpdateCaptionPosition(long time)
    {
        if (_speechCts is null) return;
        // A move backward by more than 400 or forward by more than 2500 from the last seen time
        // counts as a jump: the caption is hidden and the generation is bumped. With a last time
        // of 10000, a new time of 9500 triggers this and 12000 does not. A negative
        // LastSpeechPlayerTime skips the check.
        if (LastSpeechPlayerTime >= 0 && (time < LastSpeechPlayerTime - 400 || time > LastSpeechPlayerTime + 2500))
        {
            SpeechCaptionText.IsVisible = false;
            Interlocked.Increment(ref SpeechGeneration);
        }

        // SpeechCaptionHideAt is a TickCount64 deadline, and 0 means no deadline.
        if (SpeechCaptionHideAt != 0 && Environment.TickCount64 > SpeechCaptionHideAt) SpeechCaptionText.IsVisible = false;
        LastSpeechPlayerTime = time;
    }

    private Func<CatalogItem, bool> BuildCatalogFilter()
    {
        // HiddenKeys is filled only when parental filtering is on, from the _knownDetails entries
        // flagged Adult. The returned delegate is bound to this filter snapshot, so later changes
        // to the library or details need a new call.
        var filter = new CatalogFilter { HideAdult = _local.ParentalEnabled };
        filter.ExcludedCategories = CurrentLibrary?.HiddenCategories.ToHashSet(StringComparer.Ordinal);
        filter.HiddenKeys = filter.HideAdult
            ? _knownDetails.Where(pair => pair.Value.Adult).Select(pair => pair.Key).ToHashSet(StringComparer.Ordinal)
            : null;
        return filter.IsVisible;
    }

    private CatalogCard CreateCatalogCard(CatalogItem item)
    {
        // IsSelected compares the key against the playing live channel for Live (null when nothing
        // plays) and against SelectedItem for other kinds. The progress lookup is skipped when
        // SavedProgress is empty.
        return new CatalogCard(item)
        {
            Progress = SavedProgress.Count > 0 ? SavedProgress.GetValueOrDefault(item.Key) : null,
            IsFavorite = CurrentLibrary?.Favorites.Contains(item.Key) ?? false,
            ShowFilmographyInfo = IsFilmography,
            IsSelected = item.Key == (CurrentKind == MediaKind.Live ? (_livePlaying ? LiveChannel?.Key : null) : SelectedItem?.Key)
        };
    }

    private bool TryUpdateCards(CatalogItem[] items)
    {
        // Existing cards are reused only when the new array starts with the very same item objects
        // and none of them has changed its filmography, progress or favorite state. Otherwise, or
        // when there are no cards, fewer items, a list of the wrong type, or a changed column
        // count, it returns false.
        if (CatalogCards.Length == 0 || items.Length < CatalogCards.Length) return false;
        var targetCards = LiveChannelList.ItemsSource as AvaloniaList<CatalogCard>;
        var targetRows = CatalogRowList.ItemsSource as AvaloniaList<CatalogRow>;
        // Under the conditional operator, Live checks only targetCards; other kinds fail when
        // targetRows is missing or the column count has changed.
        if (CurrentKind == MediaKind.Live ? targetCards is null : targetRows is null || ColumnCount != ComputeColumnCount()) return false;

        HashSet<string>? favorites = CurrentLibrary?.Favorites;
        bool hasFavorites = favorites is not null && favorites.Count > 0;
        for (int index = 0; index < CatalogCards.Length; index++)
        {
            CatalogCard card = CatalogCards[index];
            CatalogItem item = items[index];
            if (!ReferenceEquals(card.Item, item) || card.ShowFilmographyInfo != IsFilmography
                || card.Progress != (SavedProgress.Count > 0 ? SavedProgress.GetValueOrDefault(item.Key) : null)
                || card.IsFavorite != (hasFavorites && favorites!.Contains(item.Key))) return false;
        }

        if (items.Length == CatalogCards.Length) return true;

        int count = CatalogCards.Length;
        Array.Resize(ref CatalogCards, items.Length);
        for (int index = count; index < items.Length; index++)
            CatalogCards[index] = CreateCatalogCard(items[index]);
        if (CurrentKind == MediaKind.Live)
        {
            targetCards!.AddRange(CatalogCards.Skip(count));
        }
        else
        {
            // A partly filled last row is rebuilt and the remainder is appended as new rows. With
            // 4 columns and 10 old cards, row 2 is rebuilt from cards 8 to 11, and cards from 12
            // onward are chunked into new rows.
            int groupIndex = count / ColumnCount;
            if (count % ColumnCount != 0)
            {
                targetRows![groupIndex] = new CatalogRow(CatalogCards.Skip(groupIndex * ColumnCount).Take(ColumnCount).ToArray(), ColumnCount);
                groupIndex++;
            }

            targetRows!.AddRange(CatalogCards.Skip(groupIndex * ColumnCount).Chunk(ColumnCount).Select(BuildCatalogRow));
        }

        return true;
    }

    private void SubscribeContainerEvents()
    {
        // Each call attaches these handlers again, so repeated calls would run them more than once
        // per event.
        foreach (ItemsControl itemsControl in new ItemsControl[] { CatalogRowList, LiveChannelList, ContinueList, FavoritesList, RecentList, HomeSuggestionsList, DetailSuggestionsList })
        {
            itemsControl.ContainerPrepared += OnContainerPrepared;
            itemsControl.ContainerClearing += OnCatalogContainerCleared;
        }

        _resizeTimer.Tick += OnResizeTimerTick;
    }

    private void OnCatalogScrollerSizeChanged(object? sender, SizeChangedEventArgs args)
    {
        if (!AcceptsUserChanges || !CatalogGrid.IsVisible) return;
        // Restarting the timer on each size change means a tick comes only after the size has
        // stayed unchanged for one full interval.
        _resizeTimer.Stop();
        _resizeTimer.Start();
    }

    private int ComputeColumnCount()
    {
        double width = CatalogScroller.Bounds.Width;
        // Each column takes 156 after 14 of padding, clamped to 1 to 18 columns. A width of 800
        // gives 786/156 ≈ 5.04, which becomes 5. A zero, negative or NaN width keeps the current
        // ColumnCount.
        return !(width > 0) ? ColumnCount : Math.Clamp((int)((width - 14) / 156), 1, 18);
    }

    private CatalogRow[] BuildRows()
    {
        // The last row holds the remainder and can be shorter than ColumnCount.
        return CatalogCards.Chunk(ColumnCount).Select(BuildSecondaryCatalogRow).ToArray();
    }

    private void ReflowCatalog()
    {
        int columns = ComputeColumnCount();
        if (columns == ColumnCount) return;
        double offset = CatalogScroller.Offset.Y;
        // Rows are treated as 314 tall. The first card of the top visible row is found so it stays
        // in view after reflow.
        int firstCard = (int)(offset / 314) * ColumnCount;
        ColumnCount = columns;
        // Loads for the old containers are cancelled and their cards released before the rows are
        // replaced.
        CancelAllContainerLoads();

        var rows = new AvaloniaList<CatalogRow>(BuildRows());
        CatalogRowList.ItemsSource = rows;
        // The offset becomes the new row of that card plus the same offset within the row. For
        // example, offset 1000 with 4 columns gives card 12; with 6 columns that is row 2, so 628
        // + 58 = 686.
        double restoreOffset = firstCard / columns * 314d + offset % 314;
        Dispatcher.UIThread.Post(() =>
        {
            // Posting at Loaded priority lets the new rows lay out first. The reference check
            // skips the restore if the source has been replaced again in the meantime.
            if (ReferenceEquals(CatalogRowList.ItemsSource, rows)) CatalogScroller.Offset = new Vector(CatalogScroller.Offset.X, restoreOffset);
        }, DispatcherPriority.Loaded);
    }

    private void OnContainerPrepared(object? sender, ContainerPreparedEventArgs args)
    {
        var session = _session;
        if (session is null || sender is not ItemsControl itemsControl) return;
        // A row container covers all of its cards, while the other lists hold one card per
        // container.
        CatalogCard[] cards = itemsControl.Items[args.Index] switch
        {
            CatalogRow row => row.Cards,
            CatalogCard card => new[] { card },
            _ => Array.Empty<CatalogCard>()
        };
        if (cards.Length == 0) return;
        // The linked source lets both window shutdown and the release of this container cancel
        // these cover loads.
        var cardLifetime = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        CardLoadRequests.Add(args.Container, (cards, cardLifetime));
        foreach (var card in cards)
        {
            if (card.Item.Cover is not null && !card.HasCover) _ = LoadCardCoverAsync(card, session, cardLifetime.Token);
        }
    }

    private void ReleaseCardLoadRequest(Control control)
    {
        // An unknown control is ignored, so releasing the same container twice has no further
        // effect.
        if (!CardLoadRequests.Remove(control, out var request)) return;
        request.Cts.Cancel();
        request.Cts.Dispose();

        foreach (var card in request.Cards)
        {
            // The card currently shown in DetailCardHost is left undisposed.
            if (!ReferenceEquals(card, DetailCardHost.Content)) card.Dispose();
        }
    }

    private void CancelAllContainerLoads()
    {
        // Copied first because ReleaseCardLoadRequest removes entries while the loop runs.
        foreach (Control control in CardLoadRequests.Keys.ToArray()) ReleaseCardLoadRequest(control);
    }
}
