/*
 * Checks OfflineLibrary's downloads against a local XtreamStandIn server, then drives the same
 * flows through MainWindow in a headless window. Each test instance gets its own server, temporary
 * directory, LocalState and authorized SourceSession, and Dispose removes them all afterwards. The
 * Title helper gives the tests a real CatalogItem and its TitleDetails to pass to DownloadAsync.
 * The tests cover several things: the saved download list and files on disk, storage figures and
 * the container header check. They also cover cleanup after cancellation, failure or interruption,
 * when two episode downloads count as the same, and the window's queue, cancel, retry, play,
 * delete and smart download behaviour.
 */
using System.Reflection;
using App.Resources;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using LibVLCSharp.Shared;
using LorneLin.Core;
using LorneLin.Desktop;
using Stubs.Xtream;

namespace LorneLin.Tests;

public sealed class DownloadTests : IDisposable
{
    /// <summary>
    /// Started in the field initializer, so the constructor can already authorize a session against
    /// it.
    /// </summary>
    readonly XtreamStandIn server = new XtreamStandIn().Start();
    /// <summary>
    /// Each test gets its own directory; LocalState keeps preferences and downloaded files under
    /// it, and Dispose deletes it recursively with whatever is left inside.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("x3-downloads-").FullName;
    readonly HttpClient http = new();
    readonly SourceSession session;
    readonly LocalState state;

    public DownloadTests()
    {
        session = TestWindow.Authorized(server);
        // Tests that check persistence build a second LocalState over this directory, so they read
        // what was written to disk rather than this instance's memory.
        state = new LocalState(dir);
    }

    /// <summary>
    /// The directory is deleted recursively, so downloaded files left behind do not make the delete
    /// fail.
    /// </summary>
    public void Dispose() { http.Dispose(); server.Dispose(); Directory.Delete(dir, true); }

    /// <summary>
    /// Loads the whole section for the kind and takes the single item with the id (Single throws if
    /// it is missing or repeated), then fetches that item's details.
    /// </summary>
    async Task<(CatalogItem Item, TitleDetails Details)> Title(MediaKind kind, long id)
    {
        var catalog = new XtreamCatalog(http);
        var item = (await catalog.LoadSectionAsync(session, kind, default)).Items.Single(item => item.Id == id);
        return (item, await catalog.DetailsAsync(session, item, default));
    }

    [Fact]
    public async Task FilmAndEpisodeAreSavedListedAndCountedOnDisk()
    {
        var library = new OfflineLibrary(state, http);
        var (movie, movieDetails) = await Title(MediaKind.Movie, 201);
        var (show, showDetails) = await Title(MediaKind.Series, 301);
        var film = await library.DownloadAsync(session, movie, movieDetails, null, null, default);
        var episode = await library.DownloadAsync(session, show, showDetails, showDetails.Episodes.Single(e => e.Id == 3021), null, default);
        // Read back through a fresh LocalState: the list on disk holds the film and then the
        // episode, in the order they were saved.
        Assert.Equal([film.Id, episode.Id], new LocalState(dir).Preferences.Downloads.Select(entry => entry.Id));
        // The episode entry records the session's ProfileId as its UserId and keeps episode 3021,
        // so the entry is tied to one profile and episode.
        Assert.Equal((session.ProfileId, 3021L), (episode.UserId, episode.Series!.Episode.Id));
        Assert.True(library.HasLocalFile(film) && library.HasLocalFile(episode));
        var storage = DownloadStorage.Read(state.DownloadsDirectory)!;
        // The storage figures for the downloads directory equal the sum of both entries' Bytes and
        // are reported as complete.
        Assert.Equal((film.Bytes + episode.Bytes, true), (storage.DownloadBytes, storage.DownloadSizeComplete));
        // With the file removed but the entry kept, HasLocalFile turns false, so it looks at the
        // disk and not only at the list.
        File.Delete(library.LocalPath(film)!);
        Assert.False(library.HasLocalFile(film));
    }

    /// <summary>Asks the stand-in for the same stream in another container, so the bytes don't match the name.</summary>
    sealed class Swap(string asked, string served) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Replace changes every occurrence of the asked extension in the address; when asked
            // and served are equal the address is unchanged, which gives the cases that are kept.
            request.RequestUri = new Uri(request.RequestUri!.AbsoluteUri.Replace("." + asked, "." + served));
            return base.SendAsync(request, token);
        }
    }

    [Theory]
    [InlineData("avi", "avi", true)]
    [InlineData("m2ts", "m2ts", true)]
    [InlineData("avi", "mkv", false)]
    [InlineData("mkv", "avi", false)]
    [InlineData("mp4", "mkv", false)]
    public async Task OnlyAFileWhoseHeaderMatchesItsContainerIsKept(string asked, string served, bool kept)
    {
        using var swapped = new HttpClient(new Swap(asked, served));
        var library = new OfflineLibrary(state, swapped);
        var (movie, details) = await Title(MediaKind.Movie, 201);
        // The item's Extension is set to the asked container, so the download is named for it
        // while Swap may fetch other bytes; the task is kept unawaited so each branch awaits it in
        // its own way.
        var download = library.DownloadAsync(session, movie with { Extension = asked }, details, null, null, default);
        if (kept) Assert.True(library.HasLocalFile(await download));
        else
        {
            // A rejected file leaves no list entry and no file at all in the downloads directory,
            // not even a partial one.
            await Assert.ThrowsAsync<PlayerException>(() => download);
            Assert.Empty(state.Preferences.Downloads);
            Assert.Empty(Directory.EnumerateFiles(state.DownloadsDirectory));
        }
    }

    [Fact]
    public async Task CancelledOrFailedDownloadLeavesNoEntryNorFile()
    {
        var library = new OfflineLibrary(state, http);
        var (movie, details) = await Title(MediaKind.Movie, 201);
        // ThrowsAnyAsync also accepts subclasses of OperationCanceledException, such as
        // TaskCanceledException, which cancellation may raise.
        using var cancel = new CancellationTokenSource();
        // Cancelled once the server has told the size and the space is reserved.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => library.DownloadAsync(session, movie, details, null, null, cancel.Token,
            (bytes, _) => { if (bytes > 0) cancel.Cancel(); return Task.CompletedTask; }));
        // The server has no movie 999, so opening the download fails; the two checks below cover
        // both this failure and the earlier cancellation.
        await Assert.ThrowsAsync<MediaUnavailableException>(() => library.DownloadAsync(session, movie with { Id = 999 }, details, null, null, default));
        Assert.Empty(state.Preferences.Downloads);
        Assert.Empty(Directory.EnumerateFiles(state.DownloadsDirectory));
    }

    [Fact]
    public async Task InterruptedFileIsPutBackWhenRecordedAndSweptWhenNot()
    {
        var library = new OfflineLibrary(state, http);
        var (movie, details) = await Title(MediaKind.Movie, 201);
        var entry = await library.DownloadAsync(session, movie, details, null, null, default);
        // Renaming the finished file to its path plus ".partial" makes it look like a recorded
        // download whose writing was interrupted.
        File.Move(library.LocalPath(entry)!, library.LocalPath(entry) + ".partial");
        // A partial file with a download-like name that no list entry records.
        var stray = Path.Combine(state.DownloadsDirectory, new string('a', 64) + ".download.mkv.partial");
        File.WriteAllBytes(stray, new byte[12]);
        // The recorded file gets its name back, while the unrecorded one is deleted.
        library.CleanInterruptedDownloads();
        Assert.True(library.HasLocalFile(entry));
        Assert.False(File.Exists(stray));
    }

    [Fact]
    public void EpisodeDownloadsAreTheSameOnlyForOneProfileAndEpisode()
    {
        // Builds entries that differ only in id, profile and episode id; every other field is
        // fixed.
        static DownloadedTitle Title(string id, string profile, long episode) => new(id, profile, "t", false, id + ".download.mp4", 1,
            DateTimeOffset.UtcNow, new DownloadedEpisode(7, "Show", "", new Episode(episode, 1, 1, "e", "mp4", null)));
        var watched = Title("a", "p1", 70) with { Watched = true };
        // Same ignores the id and the Watched flag: "b" matches "a" through profile p1 and episode
        // 70, while "c" differs by profile and "d" by episode.
        Assert.True(Title("b", "p1", 70).Same(watched));
        Assert.False(Title("c", "p2", 70).Same(watched));
        Assert.False(Title("d", "p1", 71).Same(watched));
    }

    [AvaloniaFact]
    public async Task FilmIsDownloadedListedWithTheStorageFiguresAndDeleted()
    {
        // TestWindow gives a headless MainWindow whose private fields and methods the test reaches
        // by name through Field and Call.
        using var t = new TestWindow();
        var (window, local) = (t.Window, t.Field<LocalState>("_local"));
        var film = (await t.Field<XtreamCatalog>("_catalogApi").LoadSectionAsync(t.Session, MediaKind.Movie, default)).Items.Single(item => item.Id == 202);
        _ = t.Call("OpenDetailsAsync", film, null, false);
        await TestWindow.Until(() => t.Field<TitleDetails?>("SelectedDetails") is not null);
        // The id the window gives this film's entry, with no episode, so the checks can find it in
        // the saved list.
        string id = OfflineLibrary.DownloadId(t.Session, film, null);
        // Cancelled before it runs, the job leaves the list and nothing is saved.
        t.Call("QueueSelectedDownload");
        t.Call("CancelDownload", null, null);
        await TestWindow.Until(() => t.Field<List<DownloadJob>>("Downloads").Count == 0);
        Assert.DoesNotContain(local.Preferences.Downloads, entry => entry.Id == id);
        t.Call("QueueSelectedDownload");
        await TestWindow.Until(() => local.Preferences.Downloads.Any(entry => entry.Id == id));

        // ShowView is given a StringTable entry as the view to show; the test then waits until
        // StorageGrid is visible.
        t.Call("ShowView", StringTable.GetString110());
        await TestWindow.Until(() => window.StorageGrid.IsVisible);
        var storage = DownloadStorage.Read(local.DownloadsDirectory)!;
        // FormatByteSize is private and static, so reflection calls it with the same figures the
        // window formats, and the results are compared with the shown texts.
        var format = typeof(MainWindow).GetMethod("FormatByteSize", BindingFlags.Static | BindingFlags.NonPublic)!;
        Assert.Equal(format.Invoke(null, [storage.TotalBytes]), window.StorageTotalText.Text);
        Assert.Equal(format.Invoke(null, [storage.DownloadBytes]), window.StorageDownloadsText.Text);
        // ItemsSource holds a DownloadedTitle array, which must contain this film's entry exactly
        // once.
        var listed = Assert.Single(((DownloadedTitle[])window.DownloadedList.ItemsSource!).Where(entry => entry.Id == id));
        string path = t.Field<OfflineLibrary>("_offline").LocalPath(listed)!;

        // Played from the list, the file opens in the player as this download.
        window.DownloadedList.SelectedItem = listed;
        t.Call("PlayDownloadedTitleAsync");
        await TestWindow.Until(() => t.Field<MediaPlayer?>("_player") is { IsPlaying: true });
        Assert.Equal(id, t.Field<DownloadedTitle?>("CurrentDownload")?.Id);
        // Closing from the picture-in-picture button ends playback, and the player field becomes
        // null.
        window.PipCloseButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestWindow.Until(() => t.Field<MediaPlayer?>("_player") is null);

        // Deleting opens a confirmation window owned by the main window; Close(true) answers it,
        // and the entry, the file and the list row then go.
        t.Call("DeleteSelectedDownload");
        await TestWindow.Until(() => window.OwnedWindows.Count == 1);
        ((Window)window.OwnedWindows[0]).Close(true);
        await TestWindow.Until(() => local.Preferences.Downloads.All(entry => entry.Id != id));
        Assert.False(File.Exists(path));
        Assert.DoesNotContain((DownloadedTitle[])window.DownloadedList.ItemsSource!, entry => entry.Id == id);

        // With the server gone the job fails and stays listed; its retry button queues it again.
        t.Server.Dispose();
        _ = t.Call("OpenDetailsAsync", film, null, false);
        await TestWindow.Until(() => t.Field<TitleDetails?>("SelectedDetails") is not null);
        t.Call("QueueSelectedDownload");
        var job = t.Field<List<DownloadJob>>("Downloads").Single();
        await TestWindow.Until(() => job is { Failed: true, Running: false });
        // RetryDownload takes the job from the sender Button's DataContext; right after the call
        // the job is already running and no longer failed.
        t.Call("RetryDownload", new Button { DataContext = job }, null);
        Assert.True(job is { Failed: false, Running: true });
        await TestWindow.Until(() => job is { Failed: true, Running: false });
        // After failing again, the job is still shown in DownloadJobList.
        Assert.Contains(job, (DownloadJob[])window.DownloadJobList.ItemsSource!);
    }

    [AvaloniaFact]
    public async Task SmartDownloadsFetchTheEpisodeAfterADownloadedOneAndDropItOnceWatched()
    {
        using var t = new TestWindow();
        var (window, local, catalog) = (t.Window, t.Field<LocalState>("_local"), t.Field<XtreamCatalog>("_catalogApi"));
        var show = (await catalog.LoadSectionAsync(t.Session, MediaKind.Series, default)).Items.Single();
        var details = await catalog.DetailsAsync(t.Session, show, default);
        // The first episode is downloaded directly through OfflineLibrary, bypassing the window's
        // queue; "next" is the id that episode 3022 would have.
        var first = await t.Field<OfflineLibrary>("_offline").DownloadAsync(t.Session, show, details, details.Episodes.Single(e => e.Id == 3021), null, default);
        string next = OfflineLibrary.DownloadId(t.Session, show, details.Episodes.Single(e => e.Id == 3022));
        // Turning the setting on runs the smart downloads; a disk with less than their 30% reserve free stops them with that note.
        window.SmartDownloadsCheck.IsChecked = true;
        t.Call("OnDownloadSettingsChanged", null, null);
        bool fetched() => local.Preferences.Downloads.Any(entry => entry.Id == next);
        // Waits for either outcome, because the free space on the test machine decides whether the
        // smart downloads run.
        await TestWindow.Until(() => fetched() || window.SmartDownloadStatusText.Text == StringTable.CachedText1200());
        // When the next episode was fetched, the first episode's entry names it as NextDownload.
        if (fetched())
            Assert.Equal(next, local.Preferences.Downloads.Single(entry => entry.Id == first.Id).NextDownload);

        // With watched downloads removed, the first episode played to its end goes once the player closes.
        window.RemoveWatchedCheck.IsChecked = true;
        t.Call("OnDownloadSettingsChanged", null, null);
        t.Call("ShowView", StringTable.GetString110());
        var listed = Assert.Single(((DownloadedTitle[])window.DownloadedList.ItemsSource!).Where(entry => entry.Id == first.Id));
        string path = t.Field<OfflineLibrary>("_offline").LocalPath(listed)!;
        window.DownloadedList.SelectedItem = listed;
        t.Call("PlayDownloadedTitleAsync");
        await TestWindow.Until(() => window.PositionSlider.IsEnabled);
        // Moving the slider to 995 seeks close to the end, so the episode plays out and the player
        // closes.
        window.PositionSlider.Value = 995;
        await TestWindow.Until(() => t.Field<MediaPlayer?>("_player") is null && local.Preferences.Downloads.All(entry => entry.Id != first.Id));
        Assert.False(File.Exists(path));
        if (fetched())
        {
            // A press on the hint checks again the series whose last check found no next episode.
            await TestWindow.Until(() => t.Field<CancellationTokenSource?>("SmartDownloadCancel") is null);
            var checkedAt = local.Preferences.Downloads.Single(entry => entry.Id == next).LastEpisodeCheck;
            // A tap on the hint with no pointer data; it must start a new check, whose time is
            // later than the one read before.
            window.SmartDownloadHintText.RaiseEvent(new TappedEventArgs(InputElement.TappedEvent, null!));
            await TestWindow.Until(() => local.Preferences.Downloads.Single(entry => entry.Id == next).LastEpisodeCheck > checkedAt);
        }
        // Both settings are switched off and applied again, because window tests share the
        // process's data folder.
        window.SmartDownloadsCheck.IsChecked = window.RemoveWatchedCheck.IsChecked = false;
        t.Call("OnDownloadSettingsChanged", null, null);
    }
}
