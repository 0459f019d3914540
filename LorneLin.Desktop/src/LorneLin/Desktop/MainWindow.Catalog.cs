using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    /// <summary>Artwork larger than this is not decoded.</summary>
    private const int MaxImageBytes = 16 << 20;
    private const string DetailsFailedText = "The details of this title could not be loaded.";
    private const string DetailsBlockedText = "This title is hidden by the parental controls.";
    /// <summary>The trailer chip's label from the layout, put back for every opened title.</summary>
    private object? _trailerChipLabel;

    /// <summary>
    /// Cached delegates for the catalogue's group, guide and episode orderings, shared by every
    /// window so each call does not allocate a new lambda.
    /// </summary>
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();

        /// <summary>Groups are keyed by the exact category, as CatalogBrandFilter compares it.</summary>
        internal string CategoryOf(CatalogItem item) => item.Category;

        /// <summary>The sort key of a category group is its name.</summary>
        internal string CategoryGroupKey(IGrouping<string, CatalogItem> group) => group.Key;

        /// <summary>The group option is named by the category and labelled with its item count.</summary>
        internal CategoryItem CreateCategoryGroup(IGrouping<string, CatalogItem> group) =>
            new(group.Key, group.Key + StringTable.GetString47() + FormatNumber(group.Count()));

        /// <summary>The shown name of a filmography source.</summary>
        internal string SourceName(string source) => source.Trim();

        internal bool HasLength(string value) => value.Length > 0;

        internal DateTimeOffset? StartsAt(Programme programme) => programme.StartsAt;

        internal int SeasonNumber(Episode episode) => episode.Season;

        internal int EpisodeNumber(Episode episode) => episode.Number;

        internal long EpisodeId(Episode episode) => episode.Id;
    }

    /// <summary>
    /// The saved progress points of one profile, keyed by bookmark storage key; ProfileId is the profile
    /// id whose library decides which titles stay dismissed.
    /// </summary>
    private struct ProgressIndex
    {
        public Dictionary<string, ProgressPoint> ProgressPoints;
        public string ProfileId;
    }

    /// <summary>The library profile shared by the recent-list buttons of one update.</summary>
    private struct LibraryContext
    {
        public LocalLibraryProfile Profile;
    }

    /// <summary>Titles like the seeds (favourites, recent progress or one title), best first.</summary>
    private static CatalogItem[] RankSuggestions(CatalogItem[] items, string[] seeds) => Recommendations.Rank(items, seeds);

    private void ApplyLinuxNormalPlacement(int generation) =>
        new PlacementRestoreState { Generation = generation, Owner = this }.RestoreNormalPlacement();

    /// <summary>
    /// Opens the detail panel of a title. Live channels have no panel and start playing instead.
    /// The details come from the cache or the server; with resume set, the bookmarked episode or
    /// movie starts once they are shown. Every failure ends in a status message.
    /// </summary>
    private async Task OpenDetailsAsync(CatalogItem item, PlaybackBookmark? bookmark, bool resume)
    {
        if (_session is not { } session) return;
        if (item.Kind == MediaKind.Live)
        {
            await PlayLiveChannelAsync(item, false);
            return;
        }
        if (!_local.Allows(item.Adult))
        {
            Status(DetailsBlockedText);
            return;
        }

        // Read before ClearDetail, so closing the panel can give focus back to the chosen card.
        (Button, CatalogCard)? origin = FocusManager?.GetFocusedElement() is Button { DataContext: CatalogCard card } button
            ? (button, card)
            : null;
        SectionCancel?.Cancel();
        SectionCancel?.Dispose();
        SectionCancel = null;
        ClearDetail();
        // Linked to shutdown, so closing the window also stops the detail requests.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        SectionCancel = cancellation;
        var token = cancellation.Token;
        FocusedCard = origin;
        SelectedItem = item;
        UpdateSelectedCard();
        DetailTitleText.Text = item.Title;
        PlotText.Text = item.Plot;
        UpdateTitleInfo();
        UpdateFavoriteButton(DetailFavoriteButton, item);
        DetailFavoriteButton.IsVisible = true;
        ResetScrollAndShowPanel();

        try
        {
            var details = _knownDetails.GetValueOrDefault(item.Key)
                ?? await _catalogApi.DetailsAsync(session, item, token);
            // A newer title, a closed panel or another session replaces this request.
            if (token.IsCancellationRequested || _session != session || !ReferenceEquals(SelectedItem, item)) return;
            if (!_local.Allows(item.Adult || details.Adult))
            {
                CacheDetails(item, details);
                ClearDetail();
                Status(DetailsBlockedText);
                return;
            }

            CacheDetails(item, details);
            SelectedDetails = details;
            // A series without episodes has nothing to play.
            DetailPlayButton.IsVisible = item.Kind == MediaKind.Movie || details.Episodes.Length > 0;
            TrailerButton.IsVisible = !StoreContentPolicy.Enabled || details.Trailer is not null;
            // A lookup cancelled with the previous title can leave the chip disabled or showing
            // its not-found label, which would skip the lookup for this title.
            TrailerButton.IsEnabled = true;
            TrailerButton.Content = _trailerChipLabel ??= TrailerButton.Content;
            // Opens the bookmarked episode's season, or the first one.
            ShowEpisodes(details.Episodes, bookmark?.EpisodeId);
            if ((details.Backdrop ?? item.Cover) is { } art) _ = LoadBackdropAsync(item, session, art, token);
            var showing = CompleteTitleDetailsAsync(session, item, details, token);
            // With no bookmarked episode, PlayCatalogItemAsync starts the selected one from its
            // saved position.
            if (resume) await PlayCatalogItemAsync(item, SelectedEpisode());
            await showing;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            if (token.IsCancellationRequested || _session != session || !ReferenceEquals(SelectedItem, item)) return;
            // The panel keeps what the catalogue already knows about the title.
            CastStatusText.Text = Friendly(error, DetailsFailedText);
            CastStatusText.IsVisible = true;
            Status(CastStatusText.Text);
        }
    }

    /// <summary>
    /// Fetches and decodes one artwork image to the given width. Returns null for an address the
    /// session does not allow, a failed or oversized response, or undecodable data; a plain http
    /// address (also after a redirect) is fetched only when plainHttp allows it. Cancellation
    /// propagates.
    /// </summary>
    private async Task<Bitmap?> LoadImageAsync(SourceSession session, Uri uri, int width, bool plainHttp, CancellationToken cancellationToken)
    {
        if (!session.IsAuthorized || !session.AllowsArtwork(uri) || uri.Scheme == Uri.UriSchemeHttp && !plainHttp) return null;
        try
        {
            using var response = await _artHttp.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var address = response.RequestMessage?.RequestUri ?? uri;
            if (!response.IsSuccessStatusCode || !session.AllowsArtwork(address) || address.Scheme == Uri.UriSchemeHttp && !plainHttp
                || response.Content.Headers.ContentLength > MaxImageBytes
                || response.Content.Headers.ContentType?.MediaType is { } type && !type.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                return null;
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var data = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                // Checked before writing, so a body without a length header still stops at the limit.
                if (data.Length + read > MaxImageBytes) return null;
                data.Write(buffer, 0, read);
            }
            var loader = new PosterBitmapLoader { Data = data, Size = new ImageSize { Width = Math.Max(1, width) } };
            // Decoded off the UI thread.
            return await Task.Run(loader.Decode, cancellationToken);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }
    }
}

/// <summary>Names of the app's style classes: each name stands for itself.</summary>
internal static class Strings
{
    public static string Get(string name) => name;
}

/// <summary>The interface texts, shown as written.</summary>
internal static class Loc
{
    public static string T(string text) => text;
}
