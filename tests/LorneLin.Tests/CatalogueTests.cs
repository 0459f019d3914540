using System.Reflection;
using App.Resources;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LorneLin.Core;
using LorneLin.Desktop;

namespace LorneLin.Tests;

public sealed class CatalogueTests
{
    /// <summary>
    /// A window with the stand-in's three sections loaded. The catalogue's search row takes its
    /// columns from hidden strings (UpdateResponsiveLayout: new ColumnDefinitions(StringTable.GetString241/242()),
    /// which throw), so the window stays narrow and counts as already laid out compact.
    /// </summary>
    static async Task<TestWindow> Open()
    {
        var t = new TestWindow();
        // MinWidth is cleared first because Avalonia never sizes a window below its MinWidth, so a
        // 600 wide window would otherwise be widened again.
        t.Window.MinWidth = 0;
        t.Window.Width = 600;
        // The field is a nullable bool, so it is boxed as bool? and set through reflection to
        // true.
        typeof(MainWindow).GetField("IsCompactLayout", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(t.Window, (bool?)true);
        // These counts are the ones the tests below rely on: Section(Live, 3), Section(Movie, 2)
        // and Section(Series, 1).
        await TestWindow.Until(() => t.Field<Catalog>("_catalog") is { Live.Count: 3, Movies.Count: 2, Series.Count: 1 });
        return t;
    }

    /// <summary>
    /// Order matters: the sort and recent-filter assertions compare this array position by
    /// position.
    /// </summary>
    static string[] Shown(TestWindow t) => t.Field<CatalogCard[]>("CatalogCards").Select(card => card.Item.Title).ToArray();

    /// <summary>
    /// A MenuItem's Click handlers listen for MenuItem.ClickEvent rather than Button.ClickEvent, so
    /// the event is picked by the control's type.
    /// </summary>
    static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>Opens a section; its search box opens holding the hidden StringTable.GetString17(), so it is cleared as a user would.</summary>
    static async Task Section(TestWindow t, MediaKind kind, int count)
    {
        t.Call("ShowView", kind.ToString());
        t.Window.SearchBox.Text = "";
        // Returns only once the new section shows exactly count cards, so a caller never reads the
        // list of the previous view.
        await TestWindow.Until(() => Shown(t).Length == count);
    }

    [AvaloniaFact]
    public async Task SectionsSearchAndSeriesDetailsWithEpisodesAndFilmography()
    {
        using var t = await Open();
        await Section(t, MediaKind.Live, 3);
        Assert.Equal(3, t.Window.LiveChannelList.ItemCount);
        await Section(t, MediaKind.Movie, 2);
        // Upper case still finds "Paper Boats (2021)", because search compares folded text (see
        // CoreRulesTests.SearchFoldsAccentsWidthAndCase).
        t.Window.SearchBox.Text = "PAPER";
        await TestWindow.Until(() => Shown(t).Length == 1);
        Assert.Equal(["Paper Boats (2021)"], Shown(t));
        await Section(t, MediaKind.Series, 1);

        // A dated title stops in UpdateTitleInfo on the hidden date format (StringTable.GetString199()),
        // so the list's item is opened without its date; the details' own date then fails inside the
        // load, which the panel reports after showing the seasons.
        var series = t.Field<CatalogCard[]>("CatalogCards")[0].Item with { ReleaseDate = null };
        // The two trailing arguments are passed as null and false, so the details open without any
        // extra options.
        await (Task)t.Call("OpenDetailsAsync", series, null, false)!;
        Assert.True(t.Window.DetailTitleText.IsEffectivelyVisible);
        Assert.Equal(series.Title, t.Window.DetailTitleText.Text);
        Assert.Equal(2, t.Window.SeasonCombo.ItemCount);
        Assert.Equal(["Low Tide", "Undertow"], t.Window.EpisodeListBox.Items.Cast<EpisodeCard>().Select(card => card.Episode.Title));
        Assert.True(t.Window.CastStatusText.IsVisible);

        // A cast member opens the filmography: the portal is not reached, the catalogue's own cast confirms.
        t.Call("OnCastMemberClick", new Button { Tag = new CastMember("Ana Ribeiro") }, new RoutedEventArgs());
        // The filmography view opens with the search box filled again, so it is cleared before
        // counting.
        t.Window.SearchBox.Text = "";
        await TestWindow.Until(() => Shown(t).Length == 1 && t.Window.FilmographyStatusText.Text == StringTable.CachedText1203());
        Assert.Equal(["Tidewater"], Shown(t));
    }

    [AvaloniaFact]
    public async Task GroupsSortBrandsFiltersFavouritesAndHiddenCategories()
    {
        using var t = await Open();
        var local = t.Field<LocalState>("_local");
        var library = local.Library(t.Session.ProfileId);
        // Movies[0] is the Drama title and Movies[1] is "Paper Boats"; the later group and
        // hidden-category assertions depend on this order.
        var (quiet, paper) = (t.Field<Catalog>("_catalog").Movies[0], t.Field<Catalog>("_catalog").Movies[1]);
        await Section(t, MediaKind.Movie, 2);
        try
        {
            // The groups: every title, then one per category (labels hold hidden strings).
            Assert.Equal(3, t.Window.GroupCombo.ItemCount);
            Assert.StartsWith("Drama", t.Window.GroupCombo.Items[2]!.ToString());
            t.Window.GroupCombo.SelectedIndex = 2;
            Assert.Equal([quiet.Title], Shown(t));
            t.Window.GroupCombo.SelectedIndex = 0;
            // Sort index 1 puts Paper before the Drama title, the reverse of the catalogue order.
            t.Window.SortOrderCombo.SelectedIndex = 1;
            Assert.Equal([paper.Title, quiet.Title], Shown(t));
            // No film carries the "rai" brand, so the list empties until AllBrandsButton lifts the
            // brand filter.
            Click(t.Window.BrandPanel.Children.OfType<Button>().Single(chip => Equals(chip.Tag, "rai")));
            Assert.Empty(Shown(t));
            Click(t.Window.AllBrandsButton);
            Assert.Equal(2, Shown(t).Length);

            // With no favourites yet the list is empty and the notice shows in its place.
            Click(t.Window.FavoritesFilterButton);
            Assert.True(t.Window.NoticeBorder.IsVisible);
            await (Task)t.Call("OpenDetailsAsync", paper, null, false)!;
            // Favouriting while the favourites filter is on shows the title straight away, with no
            // new render call.
            Click(t.Window.DetailFavoriteButton);
            Assert.Equal([paper.Title], Shown(t));
            t.Call("RememberRecentPlay", MediaKind.Movie, quiet.Key);
            Click(t.Window.RecentFilterButton);
            Assert.Equal(quiet.Title, Shown(t)[0]);
            var bookmark = new PlaybackBookmark(t.Session.ProfileId, quiet.Key);
            // A position of 60000 ms out of 600000 ms is an unfinished bookmark, which is what the
            // continue filter lists.
            local.Remember(bookmark.StorageKey(), 60000, 600000, bookmark: bookmark);
            Click(t.Window.ContinueFilterButton);
            Assert.Contains(quiet.Title, Shown(t));

            Click(t.Window.AllFilterButton);
            // A hidden category is stored as its kind, a separator string and the category name,
            // the shape the test builds here.
            library.HiddenCategories.Add(MediaKind.Movie + StringTable.GetString43() + "Drama");
            t.Call("PopulateCategories", (string?)null);
            // The hidden set is changed behind the UI, so the categories and the catalogue are
            // rebuilt by hand before the check.
            t.Call("RenderCatalog", true);
            Assert.Equal([paper.Title], Shown(t));
        }
        finally
        {
            library.Favorites.Remove(paper.Key);
            library.HiddenCategories.Clear();
            local.ClearRecent(t.Session.ProfileId, MediaKind.Movie);
            // Remembering position 0 with finished: true clears the resume point (see
            // CoreRulesTests.ResumePointIsStoredUntilComplete).
            local.Remember(new PlaybackBookmark(t.Session.ProfileId, quiet.Key).StorageKey(), 0, 600000, finished: true);
        }
    }

    [AvaloniaFact]
    public async Task HomeRowsSuggestionsCardMenuAndExpiry()
    {
        using var t = await Open();
        var local = t.Field<LocalState>("_local");
        var (movie, series) = (t.Field<Catalog>("_catalog").Movies[0], t.Field<Catalog>("_catalog").Series[0]);
        var bookmark = new PlaybackBookmark(t.Session.ProfileId, movie.Key);
        try
        {
            // The expiry line comes from the account data after the window loads, so the test
            // waits for it.
            await TestWindow.Until(() => t.Window.ExpiryText.IsVisible);
            Assert.StartsWith(StringTable.GetString364(), t.Window.ExpiryText.Text);
            local.Remember(bookmark.StorageKey(), 60000, 600000, bookmark: bookmark);
            local.Library(t.Session.ProfileId).Favorites.Add(series.Key);
            t.Window.SuggestionsCheck.IsChecked = true;
            Click(t.Window.SuggestionsCheck);
            // The favourite and bookmark were written straight into LocalState, so the home rows
            // are rebuilt to pick them up.
            t.Call("RenderHome");
            Assert.Contains(movie, t.Window.ContinueList.Items.Cast<CatalogCard>().Select(card => card.Item));
            Assert.Equal([series], t.Window.FavoritesList.Items.Cast<CatalogCard>().Select(card => card.Item));
            Assert.Equal(3, t.Window.RecentList.ItemCount);
            await TestWindow.Until(() => t.Window.HomeSuggestionsPanel.IsVisible);

            // The continue card's menu dismisses the title from the row.
            await TestWindow.Until(() => t.Window.ContinueList.GetVisualDescendants().OfType<Button>().Any(button => button.Classes.Contains(StringTable.GetString659()) && button.IsVisible));
            // The card's menu button is found by its style class and must be visible, since the
            // menu is reached through the visual tree.
            Click(t.Window.ContinueList.GetVisualDescendants().OfType<Button>().First(button => button.Classes.Contains(StringTable.GetString659()) && button.IsVisible));
            await TestWindow.Until(() => t.Window.GetVisualDescendants().OfType<MenuItem>().Any());
            Click(t.Window.GetVisualDescendants().OfType<MenuItem>().First());
            Assert.DoesNotContain(movie, t.Window.ContinueList.Items.Cast<CatalogCard>().Select(card => card.Item));

            // Artwork is fetched only from publicly routable addresses.
            Assert.Null(await (Task<Bitmap?>)t.Call("LoadImageAsync", t.Session, new Uri(t.Server.BaseUri, "cover.png"), 120, true, CancellationToken.None)!);
        }
        finally
        {
            local.Library(t.Session.ProfileId).Favorites.Remove(series.Key);
            // Undoes the dismissal made through the card menu, which stays stored per profile and
            // title.
            local.SetContinueDismissed(t.Session.ProfileId, movie.Key, false);
            local.Remember(bookmark.StorageKey(), 0, 600000, finished: true);
            local.Preferences.SuggestionsEnabled = false;
            // Save writes the preferences to disk, so a later window reads suggestions as off.
            local.Save();
        }
    }

    /// <summary>
    /// Only the kind, title, year, TMDB id and cast vary between these items; null! is only there
    /// to satisfy the compiler for the artwork argument.
    /// </summary>
    static CatalogItem Work(MediaKind kind, string title, string year = "", string tmdb = "", string[]? cast = null) =>
        new(1, kind, title, "", null!, false, "", TmdbId: tmdb, Year: year, CastNames: cast);

    [Fact]
    public void FilmographyMatchesCastIdsAndDatedTitles()
    {
        // The one credit is film 48213, "The Long Harbour", 2019; each case below changes one of
        // these facts.
        var index = new FilmographyIndex("Ana Ribeiro", [new ActingCredit(MediaKind.Movie, "48213", "", ["The Long Harbour"], ["2019"])]);
        // The cast confirms before any id is weighed, even a conflicting one.
        Assert.Equal(CreditMatch.Confirmed, index.Match(Work(MediaKind.Movie, "Other", tmdb: "1", cast: ["ANA  ribeiro"]), null));
        // A matching id confirms even though the title differs.
        Assert.Equal(CreditMatch.Confirmed, index.Match(Work(MediaKind.Movie, "Renamed", tmdb: "48213"), null));
        // Title plus "(2019)" confirms, and trailing text such as "1080p" does not stop the match.
        Assert.Equal(CreditMatch.Confirmed, index.Match(Work(MediaKind.Movie, "The Long Harbour (2019) 1080p"), null));
        // The right title without any year gives only a candidate.
        Assert.Equal(CreditMatch.Candidate, index.Match(Work(MediaKind.Movie, "The Long Harbour"), null));
        Assert.Equal(CreditMatch.None, index.Match(Work(MediaKind.Movie, "The Long Harbour", "2005"), null));
        // Title and year agree, but id 777 conflicts with 48213, and that alone gives None.
        Assert.Equal(CreditMatch.None, index.Match(Work(MediaKind.Movie, "The Long Harbour", "2019", "777"), null));
        // The kind must agree: the same title and year as a series is no match.
        Assert.Equal(CreditMatch.None, index.Match(Work(MediaKind.Series, "The Long Harbour", "2019"), null));
    }

    [Fact]
    public void RecentListsAreKeptPerKindNewestFirst()
    {
        var dir = Directory.CreateTempSubdirectory("x3-recent-").FullName;
        try
        {
            var local = new LocalState(dir);
            Assert.True(local.RememberRecent("p", MediaKind.Movie, "Movie:1"));
            Assert.True(local.RememberRecent("p", MediaKind.Movie, "Movie:2"));
            // Movie:1 comes back to the front after Movie:2, which counts as a change; adding it
            // again while it is already first does not.
            Assert.True(local.RememberRecent("p", MediaKind.Movie, "Movie:1"));
            Assert.False(local.RememberRecent("p", MediaKind.Movie, "Movie:1"));
            // Keys 3 to 39 bring the distinct total to 39, so the 30-entry limit drops the 9
            // oldest.
            for (int i = 3; i < 40; i++) local.RememberRecent("p", MediaKind.Movie, "Movie:" + i);
            var profile = local.Library("p");
            Assert.Equal(30, profile.Recent(MediaKind.Movie).Count);
            Assert.Equal("Movie:39", profile.Recent(MediaKind.Movie)[0]);
            // Recent hands back the profile's own list, not a copy.
            Assert.Same(profile.RecentMovies, profile.Recent(MediaKind.Movie));
            Assert.Empty(profile.Recent(MediaKind.Live));
            Assert.Throws<ArgumentOutOfRangeException>(() => profile.Recent((MediaKind)7));
        }
        finally { Directory.Delete(dir, true); }
    }

    [AvaloniaFact]
    public void CardsAnnounceALaterResolutionAndDisposeAPhotoOnlyOnceReplaced()
    {
        var episode = new EpisodeCard(new Episode(1, 1, 1, "Low Tide", "mkv", true));
        var changed = new List<string?>();
        episode.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // The resolution arrives after the card was built, so HasResolution must announce itself
        // for the binding to update.
        episode.SetResolution(new VideoResolution(1920, 1080));
        Assert.Contains(nameof(EpisodeCard.HasResolution), changed);

        // The same photo again keeps it; a new one leaves the old usable while listeners switch over.
        var actor = new ActorCard(new CastMember("Ana Ribeiro"));
        var first = new WriteableBitmap(new Avalonia.PixelSize(2, 2), new Avalonia.Vector(96, 96));
        actor.SetPhoto(first);
        // Setting the same bitmap again must not dispose it; the size read below would then throw.
        actor.SetPhoto(first);
        Assert.Equal(2, first.PixelSize.Width);
        // Every listener of the change still finds the old bitmap usable; only afterwards is it
        // disposed.
        actor.PropertyChanged += (_, _) => Assert.Equal(2, first.PixelSize.Width);
        actor.SetPhoto(new WriteableBitmap(new Avalonia.PixelSize(1, 1), new Avalonia.Vector(96, 96)));
        // Once replaced and announced, the first bitmap is disposed, so reading its size throws.
        Assert.ThrowsAny<Exception>(() => first.PixelSize);
    }
}
