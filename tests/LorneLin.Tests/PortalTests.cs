// The portal stand-in compiles in the desktop's StringTable too, so it is referenced under an alias.
extern alias portal;
using LorneLin.Core;
using portal::Stubs.Portal;
using Xunit;

namespace LorneLin.Tests;

public sealed class PortalTests : IDisposable
{
    // The paired device in stubs/Portal/portal.json.
    const string Mac = "00:1A:79:12:34:56", Key = "483920", Token = "dev-token-3f9a";
    readonly PortalStandIn server = new PortalStandIn().Start();
    readonly HttpClient http;
    readonly X3Portal portal;
    readonly string dir = Directory.CreateTempSubdirectory("portal-tests").FullName;

    public PortalTests()
    {
        http = new HttpClient { BaseAddress = server.BaseUri };
        portal = new X3Portal(http);
    }

    public void Dispose() { http.Dispose(); server.Dispose(); Directory.Delete(dir, true); }

    [Fact]
    public async Task PairingSyncStoresContactButSkipsRowsAtHiddenGuidFormat()
    {
        var cache = new DeviceContactCache(dir, Mac);
        // Each row's id is read with the hidden Guid format accessor, which no real id matches.
        var playlists = await portal.SyncDeviceAsync(Mac, Key, Token, default, cache);
        Assert.Empty(playlists);
        Assert.Equal(new SubscriptionContact("Lorne Home TV", "+1 555 0142"), cache.Current);
        Assert.Equal(cache.Current, new DeviceContactCache(dir, Mac).Current);
        await Assert.ThrowsAsync<PlayerException>(() => portal.SyncDeviceAsync(Mac, "000000", Token, default));
    }

    [Theory]
    [InlineData("not a link")]
    [InlineData("http://127.0.0.1:8080/get.php?username=a&password=b&type=m3u#top")]
    public void PlaylistLinkAndDnsRefuseBadInput(string link)
    {
        // The link is checked before any task starts, so the call itself throws.
        Assert.Throws<PlayerException>(() => { _ = portal.SignInPlaylistAsync(link, default); });
        Assert.Throws<PlayerException>(() => X3Portal.NormalizeDns(link));
        Assert.Throws<PlayerException>(() => X3Portal.NormalizeDns("example.com" + new string('a', 260)));
    }

    [Fact]
    public async Task AccessRenewalIsRefusedByLicenceCheck()
    {
        var session = new SourceSession(new Uri("http://127.0.0.1:8080/"), "acct-1001", "viewer", "viewer-pass");
        await Assert.ThrowsAsync<AccessRevokedException>(() => portal.RenewAccessAsync(session, default));
        Assert.False(session.IsAuthorized);
    }
}
