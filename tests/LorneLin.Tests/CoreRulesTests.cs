/*
 * Checks LorneLin.Core rules without any window: the release file manifest, saved preferences, the
 * parental PIN and its lockout, resume points, search folding and brand matching, recommendations,
 * next-episode order and the device contact cache. xUnit builds a new instance for each test, so
 * each test gets its own temp folder, deleted again in Dispose. Tests that build a second
 * LocalState or DeviceContactCache on the same folder check what was written to disk, not just
 * what is held in memory.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LorneLin.Core;

namespace LorneLin.Tests;

public sealed class CoreRulesTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("x3-core-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Only id, kind, title, category and cast vary; artwork and extension are fixed because no
    /// test here reads them.
    /// </summary>
    private static CatalogItem Item(long id, MediaKind kind, string title, string category = "", string[]? cast = null) =>
        new(id, kind, title, category, new Uri("http://127.0.0.1/c.png"), false, "mp4", CastNames: cast);

    [Fact]
    public void ReleaseIntegrityChecksVersionAndListedFiles()
    {
        File.WriteAllText(Path.Combine(dir, "page.txt"), "release");
        // The manifest lists the file's SHA-256 as uppercase hex, the form Convert.ToHexString
        // gives.
        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, "page.txt"))));
        string manifest = $$"""{ "version": "1.2.3", "files": { "page.txt": "{{hash}}" } }""";
        ReleaseIntegrity.Verify(dir, manifest, "1.2.3");
        // A version other than the manifest's fails, then changed content, then a missing file.
        Assert.Throws<PlayerException>(() => ReleaseIntegrity.Verify(dir, manifest, "1.2.4"));
        File.AppendAllText(Path.Combine(dir, "page.txt"), "!");
        Assert.Throws<PlayerException>(() => ReleaseIntegrity.Verify(dir, manifest, "1.2.3"));
        File.Delete(Path.Combine(dir, "page.txt"));
        Assert.Throws<PlayerException>(() => ReleaseIntegrity.Verify(dir, manifest, "1.2.3"));
    }

    [Fact]
    public void PreferencesAreSavedAndReadBack()
    {
        var state = new LocalState(dir);
        state.SetPerformance(PerformanceMode.Economy);
        state.Preferences.TextScale = TextScale.Large;
        state.Save();
        var again = new LocalState(dir);
        Assert.Equal(PerformanceMode.Economy, again.Preferences.Performance);
        Assert.Equal(TextScale.Large, again.Preferences.TextScale);
        // Choosing Economy also marks the budget as reduced, and that holds after reading back
        // from disk.
        Assert.True(again.Budget.Reduced);
    }

    [Fact]
    public void ParentalPinIsCreatedCheckedAndChanged()
    {
        var state = new LocalState(dir);
        Assert.False(state.Allows(adult: true));
        // "0000" is refused even when both entries agree, while "1234" below is taken.
        Assert.Throws<PlayerException>(() => state.CreateParentalPin("0000", "0000"));
        Assert.Throws<PlayerException>(() => state.CreateParentalPin("1234", "4321"));
        Assert.True(state.CreateParentalPin("1234", "1234"));
        // A second create returns false once a PIN exists, and leaves "1234" in place.
        Assert.False(state.CreateParentalPin("5678", "5678"));
        Assert.False(state.ChangeParentalPin("9999", "5678", DateTimeOffset.UtcNow));
        Assert.True(state.ChangeParentalPin("1234", "5678", DateTimeOffset.UtcNow));
        Assert.True(state.SetParentalEnabled(false, "5678", DateTimeOffset.UtcNow));
        // A fresh LocalState reads the disabled control from disk and allows adult content.
        Assert.True(new LocalState(dir).Allows(adult: true));
    }

    [Fact]
    public void WrongPinsLockEntryForAMinute()
    {
        var state = new LocalState(dir);
        state.CreateParentalPin("1234", "1234");
        var now = DateTimeOffset.UtcNow;
        // Five wrong tries return false; at the same instant the correct PIN then throws, and two
        // minutes later it works.
        for (int i = 0; i < 5; i++) Assert.False(state.ChangeParentalPin("1111", "2222", now));
        Assert.Throws<PlayerException>(() => state.ChangeParentalPin("1234", "2222", now));
        Assert.True(state.ChangeParentalPin("1234", "2222", now.AddMinutes(2)));
    }

    [Fact]
    public void ResumePointIsStoredUntilComplete()
    {
        var state = new LocalState(dir);
        var bookmark = new PlaybackBookmark("p", "Movie:7");
        state.Remember("Movie:7", 120_000, 600_000, bookmark: bookmark);
        Assert.Equal(120_000, new LocalState(dir).ResumeAt("Movie:7"));
        // 590000 of 600000 ms counts as complete, so the stored point goes back to 0.
        state.Remember("Movie:7", 590_000, 600_000);
        Assert.Equal(0, new LocalState(dir).ResumeAt("Movie:7"));
    }

    [Fact]
    public void SearchFoldsAccentsWidthAndCase()
    {
        // The full-width C is folded to plain width and the accent is dropped.
        Assert.Equal("cafe", CatalogRules.Fold("Ｃafé"));
        // Every query word must appear, in any order and case, with spaces trimmed; one word that
        // is not in the title fails.
        Assert.True(CatalogRules.Matches(Item(1, MediaKind.Movie, "O Auto da Compadecida"), "  compadecida AUTO "));
        Assert.False(CatalogRules.Matches(Item(1, MediaKind.Movie, "O Auto da Compadecida"), "auto lisboa"));
        Assert.True(CatalogRules.IsAdult("Canal", "XXX Adultos"));
        // A hyphenated provider tag matches the same tag written in the category.
        Assert.True(CatalogRules.MatchesBrand(Item(5, MediaKind.Live, "Canale 5", "IT-MED Cinema"), "Mediaset"));
    }

    [Fact]
    public void RecommendationsFollowWatchedCategoriesAndCast()
    {
        var seed = Item(1, MediaKind.Movie, "Seed", "Drama", ["Ana Paz"]);
        var sameCast = Item(2, MediaKind.Movie, "Other", "Comedy", ["ana paz"]);
        var stranger = Item(3, MediaKind.Movie, "Far", "Horror");
        var live = Item(4, MediaKind.Live, "Drama TV", "Drama");
        // The seed is already watched and is left out; the live channel shares Drama but is not
        // ranked; only the film sharing the cast, written in another case, comes back.
        var ranked = Recommendations.Rank([seed, sameCast, stranger, live], [seed.Key]);
        Assert.Equal([sameCast], ranked);
        Assert.Empty(Recommendations.Rank([seed, sameCast], []));
    }

    [Fact]
    public void NextEpisodeFollowsSeasonAndNumber()
    {
        Episode E(long id, int season, int number) => new(id, season, number, "e" + id, "mp4", true);
        Episode[] episodes = [E(30, 2, 1), E(10, 1, 1), E(20, 1, 2)];
        // The array is out of order, yet the next episode follows season and then number; the last
        // episode and an unknown id give null.
        Assert.Equal(20, SmartDownloads.Next(episodes, 10)!.Id);
        Assert.Equal(30, SmartDownloads.Next(episodes, 20)!.Id);
        Assert.Null(SmartDownloads.Next(episodes, 30));
        Assert.Null(SmartDownloads.Next(episodes, 99));
    }

    [Fact]
    public void ContactCacheKeepsTheNewestRequestsReply()
    {
        var cache = new DeviceContactCache(dir, "00:11:22:33:44:55");
        int first = cache.NextSequence(), second = cache.NextSequence();
        cache.Update(second, JsonDocument.Parse("""{"brand":"New","whatsapp":"+55 11 9"}""").RootElement);
        // The reply to the earlier request arrives last but is ignored, because the reply with the
        // higher sequence is kept, also on disk.
        cache.Update(first, JsonDocument.Parse("""{"brand":"Old","whatsapp":"1"}""").RootElement);
        Assert.Equal("New", cache.Current!.Brand);
        Assert.Equal("New", new DeviceContactCache(dir, "00:11:22:33:44:55").Current!.Brand);
    }
}
