/*
 * Nested helper classes hold the state that MainWindow's callbacks, lambdas and dialogs need:
 * caption search and download, catalog filtering, scroll restore and load completion, cast photo
 * matching, download job matching and progress, and filmography rebuilding. Caption search runs
 * through three of them. CaptionFetcher.Start first tries a subtitle track the player already has.
 * Otherwise it posts the query to the portal and adds one button per returned track, wired to
 * CaptionDownloader.Start, which downloads a WEBVTT file into a temp file and attaches it to the
 * player. When no track is found or the request fails, CaptionContext.OfferCaptions offers speech
 * captions instead. Several helpers compare their captured session, player or cancellation source
 * with the window's current one before touching the UI, so results from stale work are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LibVLCSharp.Shared;
using App.Core;
using App.Resources;
using MediaKind = LorneLin.Core.MediaKind;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class CaptionContext
    {
        /// <summary>
        /// Only the first element of the pair is compared with Language, using ordinal string
        /// equality; the second element is ignored.
        /// </summary>
        internal bool MatchesLanguage((string, string) item)
        {
            return item.Item1 == Language;
        }

        /// <summary>
        /// Cancelling Cancellation aborts an in-flight fetch, and any download too, because
        /// downloads link their token to it. Owner._captionDialog is cleared only while it still
        /// refers to this dialog, so a newer dialog opened meanwhile stays registered.
        /// </summary>
        internal void OnDialogClosed(object sender, EventArgs e)
        {
            Cancellation.Cancel();
            if (Owner._captionDialog == CaptionDialog)
            {
                Owner._captionDialog = null;
            }
        }

        /// <summary>
        /// The callback is wrapped in a ButtonAction so the Click event can invoke it. Buttons are
        /// appended to ButtonPanel in call order, and the button is returned so a caller can remove
        /// it later, as CaptionFetcher.Start does with SpeechButton.
        /// </summary>
        internal Button AddCaptionButton(string text, Action callback)
        {
            var action = new ButtonAction { Callback = callback };
            var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Stretch };
            button.Click += action.OnClick;
            ButtonPanel.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Status messages are appended with += so they follow the text the fetcher set earlier.
        /// The automatic flag is true after an empty result and false after a failed request, and
        /// only the automatic path can skip the dialog.
        /// </summary>
        internal void OfferCaptions(bool automatic)
        {
            // A non-null _speechCts means speech captions are already running, so nothing is
            // offered again.
            if (Owner._speechCts != null)
            {
                return;
            }
            if (!SpeechEngine.Available)
            {
                StatusText.Text += StringTable.CachedText1140();
                return;
            }
            // Speech captions are not offered while the player is muted or MainVolumeSlider is below
            // 1.
            if (Owner.MainVolumeSlider.Value < 1d || Player.Mute)
            {
                StatusText.Text += StringTable.CachedText1141();
                return;
            }
            // The dialog is skipped only on the automatic path, with the preference set, when the
            // current subtitle language equals the normalized Language.
            if (automatic && Owner._local.Preferences.CaptionAuto && MainWindow.GetAudioLanguage(Player) == MainWindow.NormalizeLanguageCode(Language))
            {
                CaptionDialog.Close();
                Owner.StartSpeechCaptionsAsync(Player, Language);
                return;
            }
            StatusText.Text += StringTable.CachedText1142();
            // At most one speech button exists at a time. CaptionFetcher.Start removes and nulls
            // it when a new search begins, which lets a later call add a fresh one.
            if (SpeechButton == null)
            {
                SpeechButton = AddCaptionButton(StringTable.CachedText1143() + LanguageName, PlayCaptionNow);
            }
        }

        /// <summary>
        /// The dialog is closed before speech starts. StartSpeechCaptionsAsync is not awaited, so
        /// this returns at once.
        /// </summary>
        internal void PlayCaptionNow()
        {
            CaptionDialog.Close();
            Owner.StartSpeechCaptionsAsync(Player, Language);
        }

        internal void StopAndClose()
        {
            Owner.StopCaptionSpeech();
            CaptionDialog.Close();
        }
    }

    /// <summary>
    /// Adapts a parameterless Action to the Click handler signature, which takes a sender and
    /// RoutedEventArgs.
    /// </summary>
    private sealed class ButtonAction
    {
        public Action Callback;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            Callback();
        }
    }

    private sealed class CaptionFetcher
    {
        public Button TriggerButton;

        public CaptionContext Context;

        /// <summary>
        /// Because this is async void, every exception has to be caught inside, which is what the
        /// two catch blocks do. The trigger is disabled at once to stop repeated submissions, and
        /// it is re-enabled only on the failure path.
        /// </summary>
        internal async void Start()
        {
            TriggerButton.IsEnabled = false;
            if (Context.SpeechButton != null)
            {
                Context.ButtonPanel.Children.Remove(Context.SpeechButton);
                Context.SpeechButton = null;
            }
            // When the player already has a subtitle track in the language, that track is selected
            // and no request is sent; speech captions stop and the dialog closes.
            if (MainWindow.SelectSubtitleTrack(Context.Player, Context.Language))
            {
                Context.Owner.StopCaptionSpeech();
                Context.Owner.Status(StringTable.CachedText1454());
                Context.CaptionDialog.Close();
                return;
            }
            Context.StatusText.Text = StringTable.CachedText1455();
            try
            {
                // The JSON body carries the query fields plus the language. The endpoint and the
                // header name come from StringTable.
                using var request = new HttpRequestMessage(HttpMethod.Post, StringTable.CachedText1456())
                {
                    Content = JsonContent.Create(new
                    {
                        Kind = Context.Query.Kind,
                        Title = Context.Query.Title,
                        Year = Context.Query.Year,
                        Imdb = Context.Query.Imdb,
                        Tmdb = Context.Query.Tmdb,
                        Season = Context.Query.Season,
                        Episode = Context.Query.Episode,
                        Language = Context.Language
                    })
                };
                request.Headers.TryAddWithoutValidation(StringTable.CachedText1457(), Context.Owner._portalHttp.BaseAddress.GetLeftPart(UriPartial.Authority));
                // Every await uses Context.Cancellation, so closing the dialog aborts the request,
                // the read and the parse.
                using var response = await Context.Owner._portalHttp.SendAsync(request, Context.Cancellation.Token);
                // A non-success status throws HttpRequestException, which the generic catch
                // handles.
                response.EnsureSuccessStatusCode();
                using var stream = await response.Content.ReadAsStreamAsync(Context.Cancellation.Token);
                using var document = await JsonDocument.ParseAsync(stream, default, Context.Cancellation.Token);
                CaptionTrack[] tracks = MainWindow.ParseCaptionTracks(document.RootElement, Context.Language);
                // By this point the dialog may have closed or the player may have been replaced;
                // in either case the parsed tracks are discarded without any status change.
                if (Context.Cancellation.IsCancellationRequested || Context.Player != Context.Owner._player)
                {
                    return;
                }
                // An empty result calls OfferCaptions(true), which may start speech captions
                // without showing the dialog.
                if (tracks.Length == 0)
                {
                    Context.StatusText.Text = StringTable.CachedText1458();
                    Context.OfferCaptions(true);
                }
                else
                {
                    Context.StatusText.Text = StringTable.CachedText1459();
                    foreach (CaptionTrack track in tracks)
                    {
                        var downloader = new CaptionDownloader { Parent = this, Track = track };
                        // The label joins the track label, the marker from CachedText1460 when
                        // HearingImpaired (otherwise StringTable.GetString17()), a separator and
                        // the credit. Each track gets its own CaptionDownloader that shares this
                        // fetcher's Context.
                        Context.AddCaptionButton(downloader.Track.Label + (downloader.Track.HearingImpaired ? StringTable.CachedText1460() : StringTable.GetString17()) + StringTable.GetString47() + downloader.Track.Credit, downloader.Start);
                    }
                }
            }
            catch (OperationCanceledException) when (Context.Cancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // This catch also receives OperationCanceledException that Context.Cancellation
                // did not cause, such as an HttpClient timeout. It stays silent if the dialog was
                // cancelled or the player changed; otherwise it shows an error, re-enables the
                // trigger for a retry and offers speech with automatic set to false, so the dialog
                // is not bypassed.
                if (Context.Cancellation.IsCancellationRequested || Context.Player != Context.Owner._player)
                {
                    return;
                }
                Context.StatusText.Text = StringTable.CachedText1461();
                TriggerButton.IsEnabled = true;
                Context.OfferCaptions(false);
            }
        }
    }

    private sealed class CaptionDownloader
    {
        public CaptionTrack Track;

        public CaptionFetcher Parent;

        /// <summary>
        /// Each click cancels the previous download in the same dialog, so only the latest click
        /// can attach a file. The linked source is also cancelled when Context.Cancellation fires,
        /// and the using disposes it when this method ends.
        /// </summary>
        internal async void Start()
        {
            CaptionContext context = Parent.Context;
            // Cancelling the earlier source makes that call's filtered catch match, so it ends
            // quietly without an error message.
            context.DownloadCancel?.Cancel();
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(context.Cancellation.Token);
            context.DownloadCancel = linkedCts;
            context.StatusText.Text = StringTable.CachedText1462();
            try
            {
                try
                {
                    // The address is resolved against the portal base address, with Track.Id
                    // between two StringTable fragments.
                    var uri = new Uri(context.Owner._portalHttp.BaseAddress, StringTable.CachedText1463() + Track.Id + StringTable.CachedText1464());
                    byte[] data = await context.Owner._portalHttp.GetByteArrayAsync(uri, linkedCts.Token);
                    // The payload is rejected if it exceeds 2097152 bytes (2 MiB) or does not
                    // begin with the ASCII bytes "WEBVTT". The size is checked only after the
                    // whole body has downloaded, and the InvalidDataException reaches the generic
                    // catch below.
                    if (data.Length > 2097152 || !data.AsSpan().StartsWith("WEBVTT"u8))
                    {
                        throw new InvalidDataException();
                    }
                    // A new GUID, in the format given by StringTable.GetString45(), makes each
                    // temp name unique, and the name ends with the same fragment used at the end
                    // of the request path.
                    string tempPath = Path.Combine(Path.GetTempPath(), StringTable.CachedText1465() + Guid.NewGuid().ToString(StringTable.GetString45()) + StringTable.CachedText1464());
                    try
                    {
                        await File.WriteAllBytesAsync(tempPath, data, linkedCts.Token);
                        // This check after the write stops a download that was cancelled during
                        // the write from being attached.
                        linkedCts.Token.ThrowIfCancellationRequested();
                        // The third AddSlave argument asks LibVLC to select the new subtitle. A
                        // player replaced during the download is treated like a rejection, so the
                        // file is then deleted.
                        if (context.Player != context.Owner._player || !context.Player.AddSlave(MediaSlaveType.Subtitle, new Uri(tempPath).AbsoluteUri, true))
                        {
                            throw new InvalidDataException();
                        }
                        // Recording the path here, before the finally runs, is what keeps the file
                        // on disk.
                        context.Owner.AttachedSubtitleFiles.Add(tempPath);
                    }
                    finally
                    {
                        // The temp file is deleted unless it was recorded in AttachedSubtitleFiles, so a
                        // failed write, a cancellation or a rejected AddSlave leaves no file
                        // behind. Once the file is attached it stays, because the player reads it
                        // from there.
                        if (!context.Owner.AttachedSubtitleFiles.Contains(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                    // Once real subtitles are attached, speech captions stop and the dialog
                    // closes.
                    context.Owner.StopCaptionSpeech();
                    context.Owner.Status(StringTable.CachedText1466());
                    context.CaptionDialog.Close();
                }
                catch (OperationCanceledException) when (linkedCts.IsCancellationRequested)
                {
                }
                catch (Exception)
                {
                    // The trigger button stays disabled here, but the other track buttons remain
                    // clickable for another attempt.
                    context.StatusText.Text = StringTable.CachedText1467();
                }
            }
            finally
            {
                // A newer Start may already have replaced DownloadCancel with its own source, so it
                // is cleared only if it still holds this call's source.
                if (context.DownloadCancel == linkedCts)
                {
                    context.DownloadCancel = null;
                }
            }
        }
    }

    /// <summary>
    /// Hides an item in two stages. With HideAdult set, items flagged Adult or whose Key is in
    /// HiddenKeys are hidden, and a null HiddenKeys counts as empty. HiddenKeys is not consulted
    /// while HideAdult is false. Next, an item is hidden when HiddenCategoryKey(kind, category) is
    /// in ExcludedCategories, and a null set hides nothing.
    /// </summary>
    private sealed class CatalogFilter
    {
        public bool HideAdult;

        public HashSet<string> HiddenKeys;

        public HashSet<string> ExcludedCategories;

        internal bool IsVisible(CatalogItem item)
        {
            if (HideAdult && (item.Adult || HiddenKeys?.Contains(item.Key) == true))
            {
                return false;
            }
            HashSet<string> excluded = ExcludedCategories;
            if (excluded == null)
            {
                return true;
            }
            return !excluded.Contains(MainWindow.HiddenCategoryKey(item.Kind, item.Category));
        }
    }

    private sealed class ReflowContext
    {
        public MainWindow Owner;

        public AvaloniaList<CatalogRow> Rows;

        public double SavedOffset;

        /// <summary>
        /// The saved offset is applied only while the list still shows the same Rows instance; if
        /// another source replaced it, the offset would belong to different content. The horizontal
        /// offset is reset to 0.
        /// </summary>
        internal void RestoreScroll()
        {
            if (Owner.CatalogRowList.ItemsSource == Rows)
            {
                Owner.CatalogScroller.Offset = new Vector(0d, SavedOffset);
            }
        }
    }

    private sealed class CatalogLoadContext
    {
        public CancellationToken Token;

        public MainWindow Owner;

        public SourceSession Session;

        public MediaKind Kind;

        /// <summary>
        /// A section is applied only if the load was not cancelled, the session is unchanged and
        /// the kind is still in LoadingKinds, so late results from an earlier session are dropped.
        /// </summary>
        internal void OnCatalogLoaded(CatalogLoad load)
        {
            if (!Token.IsCancellationRequested && Owner._session == Session && Owner.LoadingKinds.Contains(Kind))
            {
                Owner.ApplyCatalogSection(Kind, load);
            }
        }
    }

    private sealed class KnownDetailsFilter
    {
        public string Prefix;

        public Func<string, bool> Predicate;

        /// <summary>
        /// The comparison is ordinal, so it is case-sensitive and does not depend on culture.
        /// </summary>
        internal bool StartsWithPrefix(string value)
        {
            return value.StartsWith(Prefix, StringComparison.Ordinal);
        }
    }

    private sealed class ChromecastGuideContext
    {
        public Window Dialog;

        public TextBlock Message;

        public StackPanel Body;

        internal void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            Dialog.Close();
        }

        /// <summary>
        /// Escape closes the guide, and marking the event handled stops it from reaching other
        /// handlers.
        /// </summary>
        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Dialog.Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Both link handlers pass a StringTable target and the Message block to
        /// LaunchExternalPlayer.
        /// </summary>
        internal void OnFirstLinkClicked(object sender, RoutedEventArgs e)
        {
            MainWindow.LaunchExternalPlayer(StringTable.CachedText1144(), Message);
        }

        internal void OnSecondLinkClicked(object sender, RoutedEventArgs e)
        {
            MainWindow.LaunchExternalPlayer(StringTable.CachedText1145(), Message);
        }

        /// <summary>
        /// Headings use 18-point semi-bold text and body lines use 14-point normal text, each in
        /// its own colour from StringTable. Both use a 24-unit line height and wrap. The brush is
        /// parsed anew on each call.
        /// </summary>
        internal void AddLine(string text, bool heading = false)
        {
            Body.Children.Add(new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 24d,
                FontSize = heading ? 18 : 14,
                FontWeight = heading ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = Brush.Parse(heading ? StringTable.CachedText1147() : StringTable.CachedText1146())
            });
        }
    }

    private sealed class ImageSize
    {
        public int Width;
    }

    private sealed class PosterBitmapLoader
    {
        public MemoryStream Data;

        public ImageSize Size;

        /// <summary>
        /// Resetting Position to 0 lets the same MemoryStream be decoded again after an earlier
        /// read. DecodeToWidth scales the height to keep the aspect ratio, and Size.Width is read
        /// at decode time, so a width changed later on the shared ImageSize is the one used.
        /// </summary>
        internal Bitmap Decode()
        {
            Data.Position = 0L;
            return Bitmap.DecodeToWidth(Data, Size.Width, BitmapInterpolationMode.HighQuality);
        }
    }

    private sealed class ConnectionProgressHandler
    {
        public MainWindow Owner;

        public CancellationTokenSource Cancellation;

        /// <summary>
        /// Reports are ignored once a newer attempt has replaced ConnectionCancel or this attempt
        /// is cancelled. Bytes are shown in millions, so 2,500,000 bytes becomes 2.5, formatted
        /// with GetString19() in _culture.
        /// </summary>
        internal void OnProgress(ConnectionProgress progress)
        {
            if (Owner.ConnectionCancel != Cancellation || Cancellation.IsCancellationRequested)
            {
                return;
            }
            Owner.ConnectionProgressText.Text = progress.Download
                ? StringTable.CachedText1149() + (progress.Bytes / 1e6).ToString(StringTable.GetString19(), MainWindow._culture) + StringTable.CachedText1150()
                : StringTable.CachedText1148();
        }
    }

    private sealed class CastEnricher
    {
        public CastMember[] Members;

        /// <summary>
        /// A member that already has a photo is returned as is. Otherwise the first entry in
        /// Members with the same folded name supplies its photo and other fields, but the input's
        /// Name and Character are kept. If nothing matches, the input is returned unchanged.
        /// </summary>
        internal CastMember ResolvePhoto(CastMember member)
        {
            var matcher = new CastNameMatcher { Target = member };
            if (matcher.Target.Photo != null)
            {
                return matcher.Target;
            }
            CastMember found = Members.FirstOrDefault(matcher.MatchesName);
            if (found != null)
            {
                return found with { Name = matcher.Target.Name, Character = matcher.Target.Character };
            }
            return matcher.Target;
        }
    }

    private sealed class CastNameMatcher
    {
        public CastMember Target;

        internal bool MatchesName(CastMember member)
        {
            // Both names go through CatalogRules.Fold before the exact comparison, so spellings
            // that fold to the same string match.
            return CatalogRules.Fold(member.Name) == CatalogRules.Fold(Target.Name);
        }
    }

    private sealed class EpisodeJobMatcher
    {
        public MainWindow Owner;

        public long? EpisodeId;

        /// <summary>
        /// A job matches only when it belongs to the current session and to the selected item's
        /// key. A job with no episode then matches only when EpisodeId is empty; otherwise the
        /// episode Id must equal EpisodeId.
        /// </summary>
        internal bool MatchesJob(DownloadJob job)
        {
            if (job.Session == Owner._session && job.Item.Key == Owner.SelectedItem?.Key)
            {
                Episode episode = job.Episode;
                if (episode == null)
                {
                    return !EpisodeId.HasValue;
                }
                return episode.Id == EpisodeId;
            }
            return false;
        }
    }

    private sealed class DownloadStatusState
    {
        public string ItemId;

        public MainWindow Owner;

        /// <summary>
        /// Requires the id to match and the offline store to report a local path, so a record whose
        /// file is gone does not count.
        /// </summary>
        internal bool HasLocalFile(DownloadedTitle title)
        {
            return title.Id == ItemId && Owner._offline.LocalPath(title) != null;
        }
    }

    private sealed class DownloadJobHandler
    {
        public DownloadJob Job;

        public CancellationTokenSource Cancellation;

        public CancellationToken Token;

        public MainWindow Owner;

        /// <summary>
        /// A stale report is dropped when Job.Request no longer holds this source, which happens
        /// after a restart, or when the token is cancelled. The note is always stored on the job,
        /// but the text box is updated only while this job is the selected download.
        /// </summary>
        internal void OnProgress(double progress)
        {
            if (Job.Request != Cancellation || Token.IsCancellationRequested)
            {
                return;
            }
            Job.Note = StringTable.CachedText1151() + progress.ToString(StringTable.CachedText1152(), MainWindow._culture);
            if (Owner.FindSelectedDownload() == Job)
            {
                Owner.DownloadNoteText.Text = Job.Note;
            }
        }

        /// <summary>
        /// The job's session and the stream offset are passed on to EnsureDownloadAllowedAsync with
        /// the caller's token.
        /// </summary>
        internal Task FetchStream(long offset, CancellationToken token)
        {
            return Owner.EnsureDownloadAllowedAsync(Job.Session, offset, token);
        }

        /// <summary>
        /// Matches a different item with the same title, ignoring case; a null Downloadable passes,
        /// and only an explicit false is excluded. For example, "Dune" and "DUNE" with different
        /// Ids match.
        /// </summary>
        internal bool IsSameTitle(CatalogItem item)
        {
            if (item.Id != Job.Item.Id && item.Downloadable != false)
            {
                return string.Equals(item.Title, Job.Item.Title, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
    }

    private sealed class DownloadsViewState
    {
        public string ProfileId;

        public MainWindow Owner;

        public string TitleId;

        /// <summary>
        /// Jobs must belong to this profile and carry an adult flag that the local settings allow.
        /// </summary>
        internal bool MatchesSessionProfile(DownloadJob job)
        {
            return job.Session.ProfileId == ProfileId && Owner._local.Allows(job.Adult);
        }

        /// <summary>
        /// Titles also need a local file path, so downloads whose file is missing are left out.
        /// </summary>
        internal bool MatchesProfileAndLocal(DownloadedTitle title)
        {
            return title.ProfileId == ProfileId && Owner._local.Allows(title.Adult) && Owner._offline.LocalPath(title) != null;
        }

        internal bool MatchesTitleId(DownloadedTitle title)
        {
            return title.Id == TitleId;
        }
    }

    private sealed class CatalogFilterState
    {
        public FilmographyState View;

        public Func<CatalogItem, bool> Predicate;

        /// <summary>
        /// When View.Filter has a value, the item's Kind must equal it before Predicate is asked.
        /// </summary>
        internal bool PassesFilter(CatalogItem item)
        {
            if (View.Filter is { } kind && item.Kind != kind)
            {
                return false;
            }
            return Predicate(item);
        }
    }

    private sealed class FilmographyRefresher
    {
        public CancellationToken Token;

        public MainWindow Owner;

        public SourceSession Session;

        public FilmographyState State;

        public Dictionary<string, CatalogItem> ItemsByKey;

        public bool ShowLoading;

        /// <summary>
        /// A refresh is current only if it was not cancelled and both the session and the displayed
        /// filmography are still the ones captured.
        /// </summary>
        internal bool IsCurrent()
        {
            return !Token.IsCancellationRequested && Owner._session == Session && Owner.CurrentFilmography == State;
        }

        /// <summary>
        /// Items are sorted by Kind, then by Title with _languageComparer. If the result equals the
        /// existing Works element by element under the default equality, the re-render is skipped.
        /// A null Works becomes an empty span, so it differs from any non-empty result.
        /// </summary>
        internal void Rebuild()
        {
            if (!IsCurrent())
            {
                return;
            }
            CatalogItem[] items = ItemsByKey.Values
                .OrderBy(item => item.Kind)
                .ThenBy(item => item.Title, MainWindow._languageComparer)
                .ToArray();
            if (new ReadOnlySpan<CatalogItem>(State.Works).SequenceEqual(items))
            {
                return;
            }
            State.Works = items;
            Owner.RenderCatalog(false);
        }

        internal bool IsNew(CatalogItem item)
        {
            return !ItemsByKey.ContainsKey(item.Key);
        }

        /// <summary>
        /// The loading indicator appears only when ShowLoading is set and a catalog state for the
        /// kind exists and is incomplete; a missing state does not match the pattern.
        /// </summary>
        internal Task LoadKindAsync(MediaKind kind)
        {
            bool showLoading = ShowLoading && Owner._catalogStates.GetValueOrDefault(kind) is { Complete: false };
            return Owner.EnsureSectionLoaded(kind, showLoading);
        }
    }

    private sealed partial class FilmographyMatcher
    {
        public CatalogItem[] Items;

        public FilmographyIndex Index;

        public Dictionary<string, TitleDetails> Details;

        public List<CatalogItem> NeedsDetails;

        public CancellationTokenSource Cancellation;

        public FilmographyRefresher Refresh;

        public Func<CatalogItem, bool> Filter2;

        public Func<CatalogItem, Task<TitleDetails>> DetailLoader;

        /// <summary>
        /// Cancellation is checked before each item. Details are passed when known and null
        /// otherwise. Confirmed items are keyed by Key with ordinal comparison, so a later
        /// duplicate key overwrites the earlier one. Candidates go to NeedsDetails for a later
        /// details lookup, and any other result is dropped.
        /// </summary>
        internal Dictionary<string, CatalogItem> BuildIndex()
        {
            var result = new Dictionary<string, CatalogItem>(StringComparer.Ordinal);
            foreach (CatalogItem item in Items)
            {
                Refresh.Token.ThrowIfCancellationRequested();
                CreditMatch match = Index.Match(item, Details.GetValueOrDefault(item.Key));
                if (match == CreditMatch.Confirmed)
                {
                    result[item.Key] = item;
                }
                if (match == CreditMatch.Candidate)
                {
                    NeedsDetails.Add(item);
                }
            }
            return result;
        }

        /// <summary>
        /// True when no details have been loaded yet for the item's key.
        /// </summary>
        internal bool LacksDetails(CatalogItem item)
        {
            return !Details.ContainsKey(item.Key);
        }
    }
}
