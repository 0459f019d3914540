/*
 * Runs XtreamCatalog against a local Xtream server, with a session authorised the way
 * TestWindow.Authorized does, to cover section loading with a filter, series details with episode
 * play links, the programme guide, account queries, and refusals. xUnit builds a new instance for
 * each test, so each test gets its own server and HttpClient, and both are disposed afterwards.
 */
using LorneLin.Core;
using Stubs.Xtream;
using Xunit;

namespace LorneLin.Tests;

public sealed class XtreamCatalogTests : IDisposable
{
    readonly XtreamStandIn server = new XtreamStandIn().Start();
    readonly HttpClient http = new();
    readonly XtreamCatalog catalog;
    readonly SourceSession session;

    public XtreamCatalogTests()
    {
        catalog = new XtreamCatalog(http);
        session = TestWindow.Authorized(server);
    }

    public void Dispose() { http.Dispose(); server.Dispose(); }

    [Fact]
    public async Task SectionLoadsWithCategoriesAndFilter()
    {
        // With the filter rejecting the Sport category, only the two News channels are left.
        var load = await catalog.LoadSectionAsync(session, MediaKind.Live, default, null, item => item.Category != "Sport");
        Assert.True(load.Complete);
        Assert.Equal(["Harbor News", "Harbor Weather"], load.Items.Select(item => item.Title));
        Assert.All(load.Items, item => Assert.Equal("News", item.Category));
    }

    [Fact]
    public async Task SeriesDetailsListSeasonsAndEpisodes()
    {
        var series = (await catalog.LoadSectionAsync(session, MediaKind.Series, default)).Items.Single();
        var details = await catalog.DetailsAsync(session, series, default);
        // Episodes come back ordered by season, then by number within the season.
        Assert.Equal([(1, 1), (1, 2), (2, 1), (2, 2)], details.Episodes.Select(episode => (episode.Season, episode.Number)));
        Assert.Equal(["Ana Ribeiro", "Tom Hale"], details.Cast.Select(member => member.Name));
        // Episodes[2] is season 2, episode 1, and its link carries the account's username and
        // password in the path, ending with the episode's id and extension.
        Assert.EndsWith("/series/viewer/secret/3021.mkv", session.Play(series, LiveFormat.Ts, details.Episodes[2]).AbsoluteUri);
    }

    [Fact]
    public async Task GuideDecodesTitlesAndTimes()
    {
        var channel = new CatalogItem(101, MediaKind.Live, "Harbor News", "News", null!, false, "");
        var guide = await catalog.GuideAsync(session, channel, default);
        Assert.Equal(["Harbor Report", "Midday Bulletin"], guide.Select(programme => programme.Title));
        // The first programme is on air at the moment the test runs.
        Assert.True(guide[0].IsOn(DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task AccountAnswersExpiryAndFreeConnection()
    {
        Assert.Equal(new DateTimeOffset(2031, 1, 1, 0, 0, 0, TimeSpan.Zero), await catalog.SubscriptionExpiryAsync(session, default));
        Assert.True(await catalog.SmartConnectionAvailableAsync(session, default));
    }

    [Fact]
    public async Task WrongPasswordAndRevokedSessionAreRefused()
    {
        var wrong = new SourceSession(server.BaseUri, "srv", server.Username, "nope");
        wrong.RenewAuthorization(600);
        var refused = await Assert.ThrowsAnyAsync<PlayerException>(() => catalog.LoadSectionAsync(wrong, MediaKind.Movie, default));
        // The server's 401 is told as a refusal (19), not as an unknown failure (12).
        Assert.Equal(Common.Constants.FieldLabels.Ge() + 19 + Common.Constants.FieldLabels.Gf(), refused.Message);
        session.Revoke();
        // After Revoke, the otherwise valid session is refused with AccessRevokedException.
        await Assert.ThrowsAsync<AccessRevokedException>(() => catalog.DetailsAsync(session, new CatalogItem(201, MediaKind.Movie, "x", "", null!, false, "mp4"), default));
    }
}
