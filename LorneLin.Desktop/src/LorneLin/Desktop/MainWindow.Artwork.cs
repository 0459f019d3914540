/*
 * Loads cover, backdrop and episode artwork for the main window, and rebuilds a person's
 * filmography from the local catalog plus an optional public credit lookup. Every artwork loader
 * goes through LoadArtworkAsync, then disposes the bitmap if its request was cancelled or went
 * stale before handing it on. LoadFilmographyAsync cancels any earlier request through
 * DetailsCancel, loads both catalog kinds, matches titles against credits on a worker thread, and
 * fetches a few missing title details. It calls Rebuild after each stage so results appear as they
 * arrive.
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
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using LorneLin.Core;

namespace LorneLin.Desktop
{
    public partial class MainWindow : Window
    {
        private async Task<Bitmap?> LoadArtworkAsync(SourceSession session, Uri uri, int width, CancellationToken cancellationToken)
        {
            // Set only after WaitAsync succeeds, so a wait cancelled before acquiring never
            // releases a slot it did not take.
            var semaphoreHeld = false;
            var budget = _local.Budget;
            // Under a reduced budget, artwork loads queue on MetadataLock instead of CatalogLock.
            var semaphore = budget.Reduced ? MetadataLock : CatalogLock;
            var decodeWidth = budget.DesktopWidth(width);
            try
            {
                await semaphore.WaitAsync(cancellationToken);
                semaphoreHeld = true;
                if (uri.Scheme == Uri.UriSchemeHttp)
                {
                    var secure = new UriBuilder(uri) {Scheme = Uri.UriSchemeHttps, Port = uri.IsDefaultPort ? -1 : uri.Port}.Uri;
                    var bitmap = await LoadImageAsync(session, secure, decodeWidth, false, cancellationToken);
                    if (bitmap is not null)
                        return bitmap;
                }
                // Reached when the https attempt returned null or the URI was not http. The last
                // argument is true only for this plain-http retry.
                return await LoadImageAsync(session, uri, decodeWidth, uri.Scheme == Uri.UriSchemeHttp, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation while waiting or loading yields null, which each caller here treats
                // as no image.
                return null;
            }
            finally
            {
                if (semaphoreHeld)
                    semaphore.Release();
            }
        }

        private async Task LoadCardCoverAsync(CatalogCard card, SourceSession session, CancellationToken cancellationToken)
        {
            if (card.Item.Cover is not { } uri)
                return;
            var bitmap = await LoadArtworkAsync(session, uri, 240, cancellationToken);
            if (bitmap is null)
                return;
            // A cancelled load never reaches the card, so the bitmap is disposed here instead.
            if (cancellationToken.IsCancellationRequested)
            {
                bitmap.Dispose();
                return;
            }
            card.SetCover(bitmap);
        }

        private async Task LoadBackdropAsync(CatalogItem item, SourceSession session, Uri uri, CancellationToken cancellationToken)
        {
            var bitmap = await LoadArtworkAsync(session, uri, 1280, cancellationToken);
            // Selection may have moved to another title during the load. A stale backdrop is
            // discarded rather than shown on the wrong item.
            if (cancellationToken.IsCancellationRequested || !ReferenceEquals(SelectedItem, item))
            {
                bitmap?.Dispose();
                return;
            }
            // Only landscape images serve as a backdrop. A 600x900 poster or a 500x500 square
            // fails this test and falls back to the detail card.
            if (bitmap is null || bitmap.PixelSize.Width <= bitmap.PixelSize.Height)
            {
                bitmap?.Dispose();
                EnsureDetailCard(item, session, cancellationToken);
                return;
            }
            CoverBitmap = bitmap;
            BackdropImage.Source = bitmap;
            ArtworkFrameBorder.Classes.Set(StringTable.GetString104(), true);
            BackdropBorder.IsVisible = true;
        }

        private async Task LoadEpisodeThumbnailAsync(EpisodeCard card, SourceSession session, Uri uri, CancellationToken cancellationToken)
        {
            var bitmap = await LoadArtworkAsync(session, uri, 180, cancellationToken);
            if (bitmap is null)
                return;
            if (cancellationToken.IsCancellationRequested)
            {
                bitmap.Dispose();
                return;
            }
            card.SetThumbnail(bitmap);
        }

        private async Task LoadFilmographyAsync(FilmographyState state, SourceSession session, bool forceRefresh)
        {
            var refresher = new FilmographyRefresher
            {
                Owner = this,
                Session = session,
                State = state,
                ShowLoading = forceRefresh
            };
            // Supersedes the previous request. That call still disposes its own source in its
            // outer finally.
            DetailsCancel?.Cancel();
            // Linked to ShutdownCancel so that closing the window also stops this request.
            var invocation = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
            try
            {
                DetailsCancel = invocation;
                refresher.Token = invocation.Token;
                refresher.State.Loading = true;
                SetFilmographyStatus(StringTable.CachedText1201(), false);
                UpdateCatalogNotice();
                refresher.ItemsByKey = new Dictionary<string, CatalogItem>(StringComparer.Ordinal);
                try
                {
                    var builder = new FilmographyMatcher { Refresh = refresher };
                    var emptyIndex = new FilmographyIndex(refresher.State.Name, []);
                    // With no works listed yet, titles whose cached details already match are
                    // shown before any loading starts.
                    if (refresher.State.Works.Length == 0)
                    {
                        foreach (var item in GetCatalogItems(MediaKind.Movie).Concat(GetCatalogItems(MediaKind.Series)))
                        {
                            if (_knownDetails.TryGetValue(item.Key, out var known) && emptyIndex.Match(item, known) == CreditMatch.Confirmed)
                                refresher.ItemsByKey[item.Key] = item;
                        }
                        refresher.Rebuild();
                    }
                    // WaitAsync lets a superseded request stop waiting even if a kind load does
                    // not observe the token.
                    await Task.WhenAll(refresher.LoadKindAsync(MediaKind.Movie), refresher.LoadKindAsync(MediaKind.Series)).WaitAsync(refresher.Token);
                    Filmography? filmography = null;
                    try
                    {
                        if (refresher.Session.AllowsPublicLookup(new[] { refresher.State.Name }))
                            filmography = await _portal.FilmographyAsync(refresher.State.Name, refresher.Token);
                    }
                    catch (Exception exception) when (exception is HttpRequestException or JsonException or OperationCanceledException or IOException or PlayerException)
                    {
                        // A credit outage must not hide direct titles already loaded.
                    }
                    // The catch above also swallows cancellation, so the token is checked again
                    // here to stop a superseded request.
                    refresher.Token.ThrowIfCancellationRequested();
                    // A failed or disallowed lookup keeps earlier metadata instead of clearing it.
                    refresher.State.Metadata = filmography ?? refresher.State.Metadata;
                    var metadata = refresher.State.Metadata;
                    builder.Index = metadata is not null
                        ? new FilmographyIndex(refresher.State.Name, metadata.Credits)
                        : emptyIndex;
                    // The worker thread gets an item array and a copy of _knownDetails rather than
                    // the window's live collections.
                    builder.Items = GetCatalogItems(MediaKind.Movie).Concat(GetCatalogItems(MediaKind.Series)).ToArray();
                    builder.Details = new Dictionary<string, TitleDetails>(_knownDetails);
                    builder.NeedsDetails = new List<CatalogItem>();
                    // BuildIndex replaces ItemsByKey wholesale. The detail loop below reads
                    // whatever BuildIndex left in NeedsDetails.
                    refresher.ItemsByKey = await Task.Run(builder.BuildIndex, refresher.Token);
                    refresher.Token.ThrowIfCancellationRequested();
                    refresher.Rebuild();
                    builder.Cancellation = CancellationTokenSource.CreateLinkedTokenSource(refresher.Token);
                    try
                    {
                        // The 18-second cap cancels only this linked source, not refresher.Token,
                        // so a timeout ends the loop instead of failing the request.
                        builder.Cancellation.CancelAfter(TimeSpan.FromSeconds(18));
                        // At most 12 titles lacking details are fetched, three at a time; for
                        // example, 7 titles give pages of 3, 3 and 1. The deadline is checked only
                        // between pages.
                        foreach (var page in builder.NeedsDetails.Where(builder.LacksDetails).Take(12).Chunk(3))
                        {
                            if (builder.Cancellation.IsCancellationRequested)
                                break;
                            var pageDetails = await Task.WhenAll(page.Select(builder.LoadTitleDetailsAsync));
                            refresher.Token.ThrowIfCancellationRequested();
                            for (var position = 0; position < pageDetails.Length; position++)
                            {
                                if (pageDetails[position] is not { } result)
                                    continue;
                                var item = page[position];
                                CacheDetails(item, result);
                                // Details are always cached. A title joins the results only if
                                // adult content is allowed and its credits confirm the match.
                                if (_local.Allows(result.Adult) && builder.Index.Match(item, result) == CreditMatch.Confirmed)
                                    refresher.ItemsByKey[item.Key] = item;
                            }
                            refresher.Rebuild();
                        }
                        // A newer request may have taken over during the fetch, and its status
                        // must not be overwritten.
                        if (!refresher.IsCurrent())
                            return;
                        // The list is incomplete if the lookup is missing or partial, a needed
                        // title is still new, or either catalog has not fully loaded.
                        var incomplete = (filmography?.Partial ?? true)
                            || builder.NeedsDetails.Any(refresher.IsNew)
                            || _catalogStates.GetValueOrDefault(MediaKind.Movie)?.Complete != true
                            || _catalogStates.GetValueOrDefault(MediaKind.Series)?.Complete != true;
                        SetFilmographyStatus(filmography is null ? StringTable.CachedText1203() : incomplete ? StringTable.CachedText1202() : StringTable.GetString17(), incomplete);
                        var sources = (refresher.State.Metadata?.Sources ?? Array.Empty<string>())
                            .Select(DelegateCache.Instance.SourceName)
                            .Where(DelegateCache.Instance.HasLength);
                        var sourceSummary = string.Join(StringTable.CachedText1166(), sources);
                        FilmographySourcesText.Text = StringTable.CachedText1204() + sourceSummary;
                        // The sources line is hidden when no source has a non-empty name.
                        FilmographySourcesText.IsVisible = sourceSummary.Length > 0;
                    }
                    finally
                    {
                        builder.Cancellation?.Dispose();
                    }
                }
                catch (OperationCanceledException) when (refresher.Token.IsCancellationRequested)
                {
                    // A new search or closing the window replaced this request.
                }
                catch (Exception)
                {
                    // Any other failure shows an error status, but only while this request is
                    // still current.
                    if (refresher.IsCurrent())
                        SetFilmographyStatus(StringTable.CachedText1205(), true);
                }
                finally
                {
                    // Only the current request clears Loading, so a superseded call cannot end a
                    // newer request's loading state.
                    if (refresher.IsCurrent())
                    {
                        refresher.State.Loading = false;
                        UpdateCatalogNotice();
                    }
                    // Cleared only if no newer call has already replaced DetailsCancel with its
                    // own source.
                    if (ReferenceEquals(DetailsCancel, invocation))
                        DetailsCancel = null;
                }
            }
            finally
            {
                // Each call disposes the source it created, whether it finished, failed or was
                // superseded.
                invocation.Dispose();
            }
        }
    }
}
