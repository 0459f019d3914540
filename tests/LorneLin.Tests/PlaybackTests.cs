/*
 * Checks the play path: a SourceSession address is opened as an HttpMediaConnection, wrapped in
 * HttpMediaInput and read by LibVLC, and MainWindow's player is driven against XtreamStandIn. The
 * Fact tests work on the session and the connection directly. The AvaloniaFact tests use
 * TestWindow to open titles, press buttons and call private members, then poll with
 * TestWindow.Until for the window's state to change. The Tamper handler changes one chosen
 * response, so the tests can check that HttpMediaConnection refuses a wrong range, a changed
 * length and a body that ends early.
 */
using System.Net.Http.Headers;
using App.Core;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using LibVLCSharp.Shared;
using LorneLin.Core;
using LorneLin.Desktop;
using Stubs.Xtream;

namespace LorneLin.Tests;

/// <summary>The play path: SourceSession.Play, OpenMediaAsync, HttpMediaInput, LibVLC, and the window's player.</summary>
public sealed class PlaybackTests
{
    [Fact]
    public async Task MovieStreamsThroughHttpInputIntoLibVlc()
    {
        using var server = new XtreamStandIn().Start();
        using var http = new HttpClient();
        var session = TestWindow.Authorized(server);
        var movie = new CatalogItem(201, MediaKind.Movie, "The Quiet Lighthouse", "Drama", null!, false, "mp4");
        // Play turns the item into the source address, and OpenMediaAsync opens it with the shared
        // client; HttpMediaInput wraps the connection and reports it as seekable.
        var connection = await session.OpenMediaAsync(http, session.Play(movie, LiveFormat.Ts), false, default, true);
        using var input = new HttpMediaInput(connection);
        Assert.True(input.CanSeek);

        // The native library is loaded before LibVLC is created; the dummy video and audio outputs
        // mean no display or sound device is needed.
        VlcNativeLoader.InitializeLibVlc();
        using var vlc = new LibVLC("--vout=dummy", "--aout=dummy");
        using var player = new MediaPlayer(vlc);
        using (var media = new Media(vlc, input)) player.Play(media);
        // Polls up to 100 times at 100 ms, so about ten seconds, for LibVLC's first read from the
        // input.
        for (int i = 0; i < 100 && !input.HasRead; i++) await Task.Delay(100);
        player.Stop();
        Assert.True(input.HasRead);
        // Besides having been read, the input must have recorded no failure.
        Assert.Null(input.Failure);
    }

    [Fact]
    public async Task RevokedSessionOpensNoMedia()
    {
        using var server = new XtreamStandIn().Start();
        var session = TestWindow.Authorized(server);
        var source = session.Play(new CatalogItem(202, MediaKind.Movie, "Paper Boats", "Drama", null!, false, "mkv"), LiveFormat.Ts);
        // Revoking after the source address was built still blocks the open, so access is checked
        // when the media is opened.
        session.Revoke();
        await Assert.ThrowsAsync<AccessRevokedException>(() => session.OpenMediaAsync(new HttpClient(), source, false, default));
    }

    [AvaloniaFact]
    public async Task PlayOnAFilmStreamsItAndStoresWhereItStopped()
    {
        using var t = new TestWindow();
        var window = t.Window;
        var film = (await t.Field<XtreamCatalog>("_catalogApi").LoadSectionAsync(t.Session, MediaKind.Movie, default)).Items.Single(item => item.Id == 202);
        _ = t.Call("OpenDetailsAsync", film, null, false);
        await TestWindow.Until(() => window.DetailPlayButton.IsVisible);
        window.DetailPlayButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestWindow.Until(() => t.Field<HttpMediaInput?>("ActiveMediaInput") is { HasRead: true });
        // Once open, the overlay goes and the seek slider follows the film; moving it seeks.
        await TestWindow.Until(() => window.PositionSlider.IsEnabled);
        // Moving the slider must seek; the wait below then expects the player to be past 30
        // seconds.
        window.PositionSlider.Value = 500;
        var player = t.Field<MediaPlayer>("_player");
        await TestWindow.Until(() => player.Time > 30_000);
        // The picture menu's layouts are kept as chosen and given to the player, with no crop left.
        var menu = new MenuFlyout();
        t.Call("BuildPlaybackMenu", menu);
        ((MenuItem)((MenuItem)menu.Items[0]!).Items[2]!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal(("4:3", "4:3", (string?)null), (t.Field<LocalState>("_local").Preferences.VideoLayout, player.AspectRatio, player.CropGeometry));
        // Picture-in-picture floats the window on top; leaving it gives back the window's limits.
        var (minWidth, canMaximize) = (window.MinWidth, window.CanMaximize);
        // The first press enters picture-in-picture, with a minimum width of 360 and the window on
        // top; the second press restores the earlier minimum width and maximize setting.
        window.PipRestoreButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal((360d, true), (window.MinWidth, window.Topmost));
        window.PipRestoreButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal((minWidth, canMaximize, false), (window.MinWidth, window.CanMaximize, window.Topmost));
        window.PipCloseButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestWindow.Until(() => t.Field<MediaPlayer?>("_player") is null);
        var local = t.Field<LocalState>("_local");
        // Progress is flushed before it is read, so the position saved when the player closed is
        // in Preferences.
        await local.FlushProgressAsync();
        var point = Assert.Single(local.Preferences.Progress.Values);
        Assert.Equal(film.Key, point.Key);
        // The saved position lies between 30 and 130 seconds, after the wait for more than 30
        // seconds of playback.
        Assert.InRange(point.Milliseconds, 30_000, 130_000);
    }

    [AvaloniaFact]
    public async Task NextEpisodeFollowsIntoTheNextSeasonAndEndsWithTheLast()
    {
        using var t = new TestWindow();
        var window = t.Window;
        // A dated title stops in UpdateTitleInfo on the hidden date format (StringTable.GetString199()),
        // so the series is shown undated.
        var catalog = t.Field<XtreamCatalog>("_catalogApi");
        var series = (await catalog.LoadSectionAsync(t.Session, MediaKind.Series, default)).Items.Single() with { ReleaseDate = null };
        // The undated details are cached, so OpenDetailsAsync uses them instead of fetching dated
        // ones.
        t.Call("CacheDetails", series, await catalog.DetailsAsync(t.Session, series, default) with { ReleaseDate = null });
        _ = t.Call("OpenDetailsAsync", series, null, false);
        await TestWindow.Until(() => window.DetailPlayButton.IsVisible);
        // Plays the second episode card; from there, Next Episode moves both the bookmark and the
        // list's selection to episode 3021.
        window.EpisodeListBox.SelectedIndex = 1;
        window.DetailPlayButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestWindow.Until(() => window.NextEpisodeButton is { IsVisible: true, IsEnabled: true });
        window.NextEpisodeButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestWindow.Until(() => t.Field<PlaybackBookmark?>("_playbackBookmark")?.EpisodeId == 3021);
        Assert.Equal(3021, ((EpisodeCard)window.EpisodeListBox.SelectedItem!).Episode.Id);
        // At the end of an episode the countdown offers the next one, which can be started at once.
        await TestWindow.Until(() => window.PositionSlider.IsEnabled);
        window.PositionSlider.Value = 995;
        await TestWindow.Until(() => window.NextEpisodeCountdownBorder.IsVisible);
        // Seeking to 995 brings up the countdown, which names the following episode as "S02E02 ·
        // Slack Water".
        Assert.Equal("S02E02 · Slack Water", window.NextEpisodeTitleText.Text);
        window.PlayNextNowButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestWindow.Until(() => t.Field<PlaybackBookmark?>("_playbackBookmark")?.EpisodeId == 3022);
        // Once episode 3022 plays, Next Episode is hidden, since there is no episode after it.
        Assert.False(window.NextEpisodeButton.IsVisible);
    }

    [AvaloniaFact]
    public async Task ChannelPlaysWithItsGuideAndTheLastChannelComesBack()
    {
        using var t = new TestWindow();
        var window = t.Window;
        var channels = (await t.Field<XtreamCatalog>("_catalogApi").LoadSectionAsync(t.Session, MediaKind.Live, default)).Items;
        var (news, sport) = (channels.Single(channel => channel.Id == 101), channels.Single(channel => channel.Id == 103));
        // A channel's card opens no panel: it plays, and once it plays its guide is loaded and shown.
        await (Task)t.Call("OpenDetailsAsync", news, null, false)!;
        await TestWindow.Until(() => window.GuideNowText.Text!.Contains("Harbor Report"));
        Assert.Contains("Midday Bulletin", window.GuideNextText.Text);
        await (Task)t.Call("OpenDetailsAsync", sport, null, false)!;
        // After a second channel has played, the recent-channel button is enabled; pressing it
        // goes back to channel 101 and plays it.
        await TestWindow.Until(() => window.GuideNowText.Text!.Contains("Cup Final") && window.NextRecentChannelButton.IsEnabled);
        window.NextRecentChannelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestWindow.Until(() => t.Field<CatalogItem?>("LiveChannel")?.Id == 101 && t.Field<bool>("_livePlaying"));
    }

    /// <summary>Changes the stand-in's n-th answer (0 = the first) before the connection sees it.</summary>
    sealed class Tamper(int answer, Action<HttpResponseMessage> change) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Counts every response this handler passes on, so only the one at index "answer" is
        /// changed and all later ones are left alone.
        /// </summary>
        int count;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var response = await base.SendAsync(request, token);
            if (count++ == answer) change(response);
            return response;
        }
    }

    [Fact]
    public async Task MediaConnectionReadsRangesAndRefusesBadAnswers()
    {
        using var server = new XtreamStandIn().Start();
        var session = TestWindow.Authorized(server);
        var film = session.Play(new CatalogItem(202, MediaKind.Movie, "Paper Boats", "Drama", null!, false, "mkv"), LiveFormat.Ts);
        Task<HttpMediaConnection> Open(HttpMessageHandler handler, Uri? source = null) =>
            session.OpenMediaAsync(new HttpClient(handler), source ?? film, false, default);
        // The whole film is fetched through a plain client, as the reference for comparing bytes
        // and length.
        byte[] whole = await new HttpClient().GetByteArrayAsync(film);

        // A seek reopens at the byte asked; the end reads as empty, past it is refused.
        using (var connection = await Open(new HttpClientHandler()))
        {
            Assert.Equal(whole.Length, connection.Length);
            // Reads after a seek to 600,000 must match the reference bytes at that offset.
            await connection.SeekAsync(600_000);
            var buffer = new byte[4096];
            int read = await connection.ReadAsync(buffer);
            Assert.Equal(whole.AsSpan(600_000, read), buffer.AsSpan(0, read));
            // A seek to exactly the length is allowed and reads 0 bytes; one byte further is
            // refused with CannotSeek.
            await connection.SeekAsync(whole.Length);
            Assert.Equal(0, await connection.ReadAsync(buffer));
            Assert.Equal(XText.CannotSeek, (await Assert.ThrowsAsync<PlayerException>(() => connection.SeekAsync(whole.Length + 1))).Message);
        }
        await Assert.ThrowsAsync<MediaUnavailableException>(() => Open(new HttpClientHandler(),
            session.Play(new CatalogItem(999, MediaKind.Movie, "Gone", "Drama", null!, false, "mkv"), LiveFormat.Ts)));
        // A range that starts elsewhere than asked.
        var error = await Assert.ThrowsAsync<PlayerException>(() => Open(new Tamper(0, response =>
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(1, whole.Length - 1, whole.Length))));
        // The second case tampers with answer 1: answer 0 opens the media, and answer 1 reopens it
        // for the seek to 1000, now with a total length one byte longer.
        Assert.Equal(XText.InvalidRange, error.Message);
        // The reopened media has another length.
        using (var connection = await Open(new Tamper(1, response =>
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(1000, whole.Length - 1, whole.Length + 1))))
            Assert.Equal(XText.MediaChanged, (await Assert.ThrowsAsync<PlayerException>(() => connection.SeekAsync(1000))).Message);
        // The body ends before the range does.
        using (var connection = await Open(new Tamper(0, response =>
        {
            // The Content-Range and Content-Length headers are saved, the body is replaced by the
            // first 1000 bytes, and the headers are set again, because the new content comes with
            // headers of its own.
            var headers = response.Content.Headers;
            var (range, length) = (headers.ContentRange, headers.ContentLength);
            response.Content = new ByteArrayContent(whole[..1000]);
            (response.Content.Headers.ContentRange, response.Content.Headers.ContentLength) = (range, length);
        })))
        {
            var buffer = new byte[4096];
            // Reads until the cut body ends; the connection then raises an IOException with
            // StreamEndedEarly instead of returning 0.
            var cut = await Assert.ThrowsAsync<IOException>(async () => { while (await connection.ReadAsync(buffer) > 0) { } });
            Assert.Equal(XText.StreamEndedEarly, cut.Message);
        }
    }
}
