using LorneLin.Core;
using Stubs.Xtream;
using Xunit;

namespace LorneLin.Tests;

public sealed class OfflineDownloadTests : IDisposable
{
    readonly XtreamStandIn server = new XtreamStandIn().Start();
    readonly string dir = Directory.CreateTempSubdirectory("x3-downloads-").FullName;
    readonly HttpClient http = new();

    public void Dispose() { http.Dispose(); server.Dispose(); Directory.Delete(dir, true); }

    [Fact]
    public async Task MovieIsSavedForItsProfileAndLostWithItsFile()
    {
        var session = new SourceSession(server.BaseUri, "srv", server.Username, server.Password);
        session.RenewAuthorization(600);
        var catalog = new XtreamCatalog(http);
        var library = new OfflineLibrary(new LocalState(dir), http);
        var movie = (await catalog.LoadSectionAsync(session, MediaKind.Movie, default)).Items.First(item => item.Extension == "mp4");
        var entry = await library.DownloadAsync(session, movie, await catalog.DetailsAsync(session, movie, default), null, null, default);
        Assert.True(library.HasLocalFile(entry));
        Assert.Equal(session.ProfileId, entry.UserId);
        File.Delete(library.LocalPath(entry)!);
        Assert.False(library.HasLocalFile(entry));
    }

    [Fact]
    public void EpisodeDownloadsAreTheSameOnlyForOneProfileAndEpisode()
    {
        static DownloadedTitle Title(string id, string profile, long episode) => new(id, profile, "t", false, id + ".download.mp4", 1,
            DateTimeOffset.UtcNow, new DownloadedEpisode(7, "Show", "", new Episode(episode, 1, 1, "e", "mp4", null)));
        var watched = Title("a", "p1", 70) with { Watched = true };
        Assert.True(Title("b", "p1", 70).Same(watched));
        Assert.False(Title("c", "p2", 70).Same(watched));
        Assert.False(Title("d", "p1", 71).Same(watched));
    }
}
