/*
 * Drives the title detail panel, the download queue and the filmography view of the main window.
 * Selecting a title fills the plot, the facts line and the cast cards, and reuses existing cards
 * when the cast has not changed. Download jobs live in the shared Downloads collection, and most
 * changes to a job end with UpdateDownloadButton so the detail panel stays in step. A requeued job
 * goes through StartPendingDownloads, which starts queued jobs up to the parallel limit. The
 * filmography view reuses the catalog list with its own kind filter and counts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using LibVLCSharp.Shared;
using VLCVideoView = global::LibVLCSharp.Avalonia.VideoView;
using VLCMediaPlayer = global::LibVLCSharp.Shared.MediaPlayer;
using LorneLin.Core;
using App.Resources;
using System.Threading.Channels;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
 /// <summary>
 /// True when a player object exists or at least one download job reports Running.
 /// </summary>
 private bool HasActivePlaybackOrDownload()
 {
  return _player != null || Downloads.Any(x => x.Running);
 }

 private void OnStorageTick(object sender, RoutedEventArgs args) => ConnectionCancel?.Cancel();

 /// <summary>
 /// Fills the detail panel for a loaded title, and leaves it untouched if the request was already
 /// cancelled.
 /// </summary>
 private void ShowTitleDetails(SourceSession session, TitleDetails details, CancellationToken cancellation)
 {
  if (cancellation.IsCancellationRequested) return;
  UpdateTitleInfo();
  RenderSuggestionsAsync(true);
  // An empty plot falls back to a fixed table string rather than showing a blank block.
  PlotText.Text = details.Plot.Length > 0 ? details.Plot : StringTable.GetString195();
  MetadataSourceButton.Content = details.MetadataSource;
  MetadataSourceButton.Tag = details.MetadataLink;
  // The source button stays hidden without a link, and its Tag carries that link.
  MetadataSourceButton.IsVisible = details.MetadataLink != null;
  CastStatusText.IsVisible = details.Cast.Length == 0;
  CastStatusText.Text = StringTable.GetString196();
  // If the new cast equals the people behind the current cards, the cards and their loaded photos
  // are kept. An empty cast against no cards also returns here.
  if (ActorCards.Select(x => x.Person).SequenceEqual(details.Cast)) return;
  ClearCast();
  ActorCards = details.Cast.Select(x => new ActorCard(x)).ToArray();
  CastListPanel.IsVisible = ActorCards.Length != 0;
  CastList.ItemsSource = ActorCards;
  // Photo loads are started without awaiting, so the cards show at once and only people with a
  // photo get a load.
  foreach (ActorCard card in ActorCards)
   if (card.Person.Photo != null) LoadActorPhotoAsync(card, session, cancellation);
 }

 private void ClearCast()
 {
  // The list is detached before the cards are disposed, and the empty array left behind makes the
  // next cast comparison start from nothing.
  CastList.ItemsSource = null;
  foreach (ActorCard card in ActorCards) card.Dispose();
  ActorCards = Array.Empty<ActorCard>();
 }

 private void UpdateTitleInfo()
 {
  CatalogItem? item = SelectedItem;
  if (item == null) return;
  bool movie = item.Kind == MediaKind.Movie;
  Episode? episode = movie ? null : SelectedEpisode();
  TitleDetails? details = SelectedDetails;
  // A saved resolution is looked up only with a session and either a movie or a chosen episode. A
  // series with no episode selected gets null.
  VideoResolution? saved = _session is { } session && (movie || episode != null)
   ? _local.ResolutionAt(CreateBookmark(session.ProfileId, item, episode, false)) : null;
  // Order of preference: the saved value first. Movies then use the details resolution and then
  // the item's. Series use the episode's resolution. Example: a movie with nothing saved and no
  // details resolution shows item.Resolution.
  VideoResolution? resolution = saved ?? (movie ? details?.Resolution ?? item.Resolution : episode?.Resolution);
  // The badge is for episodes only; a movie's resolution goes into the facts line instead.
  EpisodeResolutionText.Text = episode == null ? null : resolution?.Label;
  EpisodeResolutionText.IsVisible = EpisodeResolutionText.Text != null;
  ToolTip.SetTip(EpisodeResolutionText, saved != null ? StringTable.GetString198() : StringTable.GetString197());
  DateOnly? released = details?.ReleaseDate ?? item.ReleaseDate;
  // Year comes from the formatted release date, else a non-empty details.Year, else item.Year.
  string? year = released?.ToString(StringTable.GetString199(), _culture)
   ?? (!string.IsNullOrEmpty(details?.Year) ? details.Year : item.Year);
  DateTimeOffset? added = details?.AddedAt ?? item.AddedAt;
  decimal? rating = details?.Rating ?? item.Rating;
  // Entries may be null. Rating and added date get prefixes, and the added time is converted to
  // local time before formatting.
  string?[] parts =
  [
   year,
   details?.Duration,
   details?.Genre,
   rating is { } score ? StringTable.GetString200() + score.ToString(StringTable.GetString19(), _culture) : null,
   movie ? resolution?.Label : null,
   added is { } addedAt ? StringTable.GetString201() + addedAt.ToLocalTime().ToString(StringTable.GetString199(), _culture) : null,
  ];
  // Null or whitespace parts are dropped so no separator doubles up. If every part is dropped, the
  // text is empty and the line is hidden.
  DetailFactsText.Text = string.Join(StringTable.GetString202(), parts.Where(x => !string.IsNullOrWhiteSpace(x)));
  DetailFactsText.IsVisible = DetailFactsText.Text.Length > 0;
 }

 private static bool CanLookupPublicly(SourceSession session, CatalogItem item, TitleDetails details)
 {
  // Titles, ids, the original title and every cast name are passed together, and the session alone
  // decides from them.
  List<string> keys = [item.Title, item.LookupTitle, item.TmdbId, item.ImdbId, details.OriginalTitle, details.TmdbId, details.ImdbId];
  keys.AddRange(details.Cast.Select(x => x.Name));
  return session.AllowsPublicLookup(keys.ToArray());
 }

 private void ResetScrollAndShowPanel()
 {
  DetailPanelBorder.IsVisible = true;
  DetailPanelScroller.Offset = default;
  // The overlay depends on the panel's visibility, so it is re-evaluated after showing it.
  UpdateDetailOverlay();
 }

 private void MovePlotPanel(bool showEpisodes)
 {
  // The episodes border's visibility records where PlotPanel currently sits, so an unchanged state
  // needs no move.
  if (EpisodesBorder.IsVisible == showEpisodes) return;
  Border from = showEpisodes ? PlotBorder : SidePlotBorder;
  Border to = showEpisodes ? SidePlotBorder : PlotBorder;
  // A control can have only one parent, so it is detached from the old border before being
  // attached to the new one.
  from.Child = null;
  to.Child = PlotPanel;
  PlotBorder.IsVisible = !showEpisodes;
  EpisodesBorder.IsVisible = showEpisodes;
 }

 private void UpdateDetailOverlay()
 {
  // The overlay shows only when the panel, the view area and the catalog grid are all visible.
  bool visible = DetailPanelBorder.IsVisible && ViewAreaGrid.IsVisible && CatalogGrid.IsVisible;
  // Returning on no change means the close button takes focus only when the overlay has just
  // appeared.
  if (DetailOverlayGrid.IsVisible == visible) return;
  DetailOverlayGrid.IsVisible = visible;
  if (visible) DetailCloseButton.Focus();
 }

 private void OnDetailGridSizeChanged(object sender, SizeChangedEventArgs args)
 {
  // The style class is set below a height of 770 and cleared at or above it.
  DetailOverlayGrid.Classes.Set(StringTable.GetString203(), args.NewSize.Height < 770);
 }

 private void OnDetailScrimPressed(object sender, PointerPressedEventArgs args)
 {
  // Only a left press on the scrim closes the panel.
  if (args.GetCurrentPoint(DetailOverlayGrid).Properties.IsLeftButtonPressed) OnDetailCloseClick(sender, args);
 }

 private void RestoreCardFocus((Button Button, CatalogCard Card)? origin)
 {
  // Focus goes back to the card's button only if it is still in this window and still bound to the
  // same card. A recycled button now showing another card fails this check. If the button refuses
  // focus, the search box gets it instead.
  if (origin is { } target && ReferenceEquals(target.Button.GetVisualRoot(), this)
   && ReferenceEquals(target.Button.DataContext, target.Card) && target.Button.Focus())
   return;
  SearchBox.Focus();
 }

 private void StartBackgroundServices()
 {
  // Cleanup of interrupted downloads runs on the thread pool, and its task is kept for later use.
  DownloadCleanupTask = Task.Run(() => _offline.CleanInterruptedDownloads());
  _storageTimer.Tick += OnStorageTimerTick;
  Closed += OnClosedStopStorageTimer;
 }

 private void OnRefreshStorageClicked(object sender, RoutedEventArgs args) => _ = RefreshDownloadStorageAsync();

 /// <summary>The storage panel of the downloads view: its figures are read again off the UI thread.</summary>
 private Task RefreshDownloadStorageAsync() => RefreshStorageAsync();

 /// <summary>
 /// Uses decimal steps of 1000 and clamps negatives to zero. Example: 1,500,000 becomes 1500 then
 /// 1.5, giving "1.5 MB". 999 gives "999 B", and values past TB keep growing in TB.
 /// </summary>
 private static string FormatByteSize(long bytes)
 {
  string[] units = ["B", "KB", "MB", "GB", "TB"];
  double value = Math.Max(0, bytes);
  int unit = 0;
  while (value >= 1000 && unit < units.Length - 1) { value /= 1000.0; unit++; }
  return value.ToString(unit == 0 ? "0" : "F1", _culture) + " " + units[unit];
 }

 private DownloadJob? FindSelectedDownload()
 {
  long? episodeId = SelectedEpisode()?.Id;
  // For a movie the episode id is null, so only jobs without an episode match.
  return Downloads.FirstOrDefault(job => job.ItemId == SelectedItem?.Id && job.EpisodeId == episodeId);
 }

 private void UpdateDownloadButton()
 {
  Episode? episode = SelectedEpisode();
  CatalogItem? item = SelectedItem;
  // Live items, titles without loaded details and series without a chosen episode cannot be
  // downloaded.
  bool eligible = item != null && item.Kind != MediaKind.Live && SelectedDetails != null
   && (item.Kind == MediaKind.Movie || episode != null);
  DownloadJob? job = eligible ? FindSelectedDownload() : null;
  string? downloadId = eligible && _session is { } session ? OfflineLibrary.DownloadId(session, SelectedItem, episode) : null;
  // A stored record counts only if its local file still exists, so a record whose file is gone can
  // be downloaded again.
  bool downloaded = downloadId != null && _local.Preferences.Downloads.Any(x => x.Id == downloadId && _offline.HasLocalFile(x));
  string? restriction = eligible ? OfflineLibrary.Restriction(SelectedItem, SelectedDetails, episode) : null;
  DetailDownloadButton.IsVisible = eligible;
  DetailDownloadButton.Content = downloaded ? StringTable.GetString212()
   : job == null || job.Failed ? StringTable.GetString210() : StringTable.GetString211();
  // Downloading is possible only when nothing is stored and there is either no job or a failed
  // one.
  DetailDownloadButton.IsEnabled = !downloaded && (job == null || job.Failed);
  DetailCancelDownloadButton.IsVisible = job != null && !job.Failed;
  // A job's note takes precedence over the offline restriction text.
  DownloadNoteText.Text = job?.Note ?? restriction;
  DownloadNoteText.IsVisible = eligible && !string.IsNullOrEmpty(DownloadNoteText.Text);
 }

 private void RequeueDownload(DownloadJob job)
 {
  // Ignored if the session changed since the job was made or the adult setting no longer allows
  // it.
  if (!ReferenceEquals(_session, job.Session) || !_local.Allows(job.Adult)) return;
  Downloads.Remove(job);
  job.Failed = false;
  job.Note = StringTable.GetString46();
  Downloads.Add(job);
  Status(job.Title + StringTable.GetString213());
  RefreshDownloadsView();
  StartPendingDownloads();
 }

 private void StartPendingDownloads()
 {
  if (ShutdownCancel.IsCancellationRequested) return;
  // Free slots are the limit minus running jobs; Take with zero or less starts nothing. Example:
  // limit 2 with one running starts at most one queued job.
  int capacity = OfflineLibrary.ParallelLimit - Downloads.Count(x => x.Running);
  DownloadJob[] starting = Downloads.Where(x => x.Queued).Take(capacity).ToArray();
  foreach (DownloadJob job in starting)
  {
   // Each run gets a token linked to shutdown, so closing the app cancels every run.
   var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
   job.Request = cancellation;
   // Continuations run asynchronously so awaiters of Completion do not run inline in whatever
   // completes it.
   job.Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
   ConnectionCancel?.Cancel();
   job.Note = StringTable.GetString214();
   _ = RunDownloadAsync(job, cancellation);
  }
  UpdateDownloadButton();
 }

 private void RefreshDownloadsView()
 {
  // The list is re-rendered only while the downloads view is shown, but the detail button is
  // always refreshed.
  if (CurrentView == StringTable.GetString110()) RenderDownloads();
  UpdateDownloadButton();
 }

 private void RetryDownload(object sender, RoutedEventArgs args)
 {
  DownloadJob? job = (sender as Button)?.DataContext as DownloadJob;
  // Only failed jobs are requeued.
  if (job?.Failed == true) RequeueDownload(job);
 }
 /// <summary>Cancels the active run or forgets an entry that has not started yet.</summary>
 private void CancelDownload(object sender, RoutedEventArgs args)
 {
  // A row button supplies its own job; otherwise the job for the current selection is used.
  DownloadJob? job = (sender as Button)?.DataContext as DownloadJob ?? FindSelectedDownload();
  if (job == null) return;
  // A job with a Request has been started, so its token is cancelled. A job without one is simply
  // removed.
  if (job.Request is { } cancellation)
  {
   cancellation.Cancel();
   job.Note = StringTable.GetString215();
  }
  else Downloads.Remove(job);
  RefreshDownloadsView();
 }
 private void RenderDownloads()
 {
  _ = RefreshDownloadStorageAsync();
  // Without a session, the last used profile decides which jobs and titles are listed.
  string profileId = _session?.ProfileId ?? _local.Preferences.LastProfileId;
  DownloadJob[] jobs = Downloads.Where(x => x.UserId == profileId).ToArray();
  DownloadJobList.ItemsSource = jobs;
  DownloadJobsBorder.IsVisible = jobs.Length > 0;
  string? selectedId = (DownloadedList.SelectedItem as DownloadedTitle)?.Id;
  // Completed titles are shown newest first, and the previous selection is restored by id after
  // rebinding.
  DownloadedTitle[] videos = _local.Preferences.Downloads.Where(x => x.UserId == profileId)
   .OrderByDescending(x => x.CompletedAt).ToArray();
  DownloadedList.ItemsSource = videos;
  DownloadedList.SelectedItem = videos.FirstOrDefault(x => x.Id == selectedId);
  NoDownloadsPanel.IsVisible = videos.Length == 0;
  // Separate texts are used for none, one, or a formatted count.
  ViewSubtitleText.Text = videos.Length == 0 ? StringTable.GetString218() :
   videos.Length == 1 ? StringTable.GetString217() : FormatNumber(videos.Length) + StringTable.GetString216();
 }
 private bool IsFilmography => CurrentView == StringTable.GetString112();

 private void ShowFilmography()
 {
  ViewTitleText.Text = StringTable.GetString219();
  FilmographyNameText.Text = CurrentFilmography?.Name;
  FilmographyStatusText.IsVisible = FilmographySourcesText.IsVisible = FilmographyRetryButton.IsVisible = false;
  CastPanel.IsVisible = LiveChannelList.IsVisible = false;
  CatalogRowList.IsVisible = true;
  SavedProgress.Clear();
  // The flag is raised only while the search box text is assigned.
  IsRestoringSection = true;
  SearchBox.Text = StringTable.GetString17();
  IsRestoringSection = false;
  UpdateResponsiveLayout();
  RenderCatalog(true);
  FilmographyAllButton.Focus();
 }

 private void LeaveFilmography(object? sender, RoutedEventArgs args)
 {
  // Does nothing outside the filmography, and otherwise returns to the view for the current kind.
  if (!IsFilmography) return;
  ShowView(CurrentKind.ToString());
  SearchBox.Focus();
 }

 private void ClearFilmography()
 {
  CurrentFilmography = null;
  // The token source is cancelled and then cleared, so later code finds none.
  DetailsCancel?.Cancel();
  DetailsCancel = null;
 }

 private void OnFilmographyFilterClick(object sender, RoutedEventArgs args)
 {
  if (CurrentFilmography is not { } filmography || sender is not Button { Tag: string tag }) return;
  // A tag that is not a MediaKind name clears the filter and shows all works.
  filmography.Filter = Enum.TryParse(tag, out MediaKind kind) ? kind : null;
  RenderCatalog(true);
 }

 private CatalogItem[] FilterFilmographyWorks(FilmographyState filmography, string query)
 {
  // Counts use the works left after parental rules but before the kind filter and query, so typing
  // does not change them.
  CatalogItem[] works = FilterByParentalRules(filmography.Works).ToArray();
  int movies = works.Count(x => x.Kind == MediaKind.Movie);
  SetFilterButton(FilmographyAllButton, StringTable.GetString220(), works.Length, !filmography.Filter.HasValue);
  SetFilterButton(FilmographyMoviesButton, StringTable.GetString152(), movies, filmography.Filter == MediaKind.Movie);
  // The series count is the total minus movies, so every non-movie work counts here.
  SetFilterButton(FilmographySeriesButton, StringTable.GetString153(), works.Length - movies, filmography.Filter == MediaKind.Series);

  // An empty folded query matches everything; otherwise the match is an ordinal substring test on
  // HaystackFolded.
  string folded = CatalogRules.Fold(query.Trim());
  return works.Where(x => (!filmography.Filter.HasValue || x.Kind == filmography.Filter)
   && (folded.Length == 0 || x.HaystackFolded.Contains(folded, StringComparison.Ordinal)))
   .ToArray();
 }
 private static void SetFilterButton(Button button, string text, int count, bool selected)
 {
  button.Content = text + "  " + FormatNumber(count) + StringTable.GetString38();
  button.Classes.Set("selected", selected);
 }

 private void SetFilmographyStatus(string text, bool showButton = false)
 {
  FilmographyStatusText.Text = text;
  // Empty status text hides the line, while the retry button's visibility is set separately.
  FilmographyStatusText.IsVisible = text.Length > 0;
  FilmographyRetryButton.IsVisible = showButton;
 }

 /// <summary>
 /// True only with a player, outside picture-in-picture, while the window is full screen.
 /// </summary>
 private bool IsVideoFullscreen => _player != null && !IsPictureInPicture && WindowState == WindowState.FullScreen;
}
