// The portal stand-in compiles in the desktop's StringTable too, so it is referenced under an alias.
extern alias portal;
using System.Reflection;
using App.Resources;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LorneLin.Core;
using LorneLin.Desktop;
using portal::Stubs.Portal;

namespace LorneLin.Tests;

/// <summary>
/// Covers the sports view, match reminders, schedule reconciling and channel matching, building
/// games with one shared helper and reaching MainWindow's private fields through reflection.
/// </summary>
public sealed class SportsTests
{
    /// <summary>
    /// A fixed 20:00 UTC instant keeps reminder windows and Buenos Aires day boundaries (UTC-3, so
    /// 17:00 there) the same on every run.
    /// </summary>
    static readonly DateTimeOffset Now = new(2025, 6, 14, 20, 0, 0, TimeSpan.Zero);

    static SportsEvent Game(string title, DateTimeOffset? starts, bool finished = false, string id = "", params string[] channels) =>
        new("Football", title, "", "20:10", channels, starts, finished, id);

    static void Set(MainWindow window, string field, object? value) =>
        typeof(MainWindow).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(window, value);

    /// <summary>
    /// First throws when no button has the label yet, so callers wait for the list's buttons before
    /// using this.
    /// </summary>
    static Button RowButton(MainWindow window, string label) =>
        window.SportsList.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, label));

    [AvaloniaFact]
    public async Task SportsViewEndsAtTimeZoneMessageWhileRowsFilterPlayAndRemind()
    {
        using var t = new TestWindow();
        using var server = new PortalStandIn().Start();
        using var http = new HttpClient { BaseAddress = server.BaseUri };
        var window = t.Window;
        // The window's portal is swapped for one on the local portal server before the sports view
        // is shown.
        Set(window, "_portal", new X3Portal(http));

        // ShowView -> RefreshCatalogAsync -> SportsAsync fetches, then fails at the hidden zone id: a message, no crash.
        t.Call("ShowView", StringTable.GetString113());
        await TestWindow.Until(() => window.SportsMessageText.Text == StringTable.CachedText1216());
        Assert.True(window.SportsMessageText.IsVisible);
        Assert.Equal(StringTable.CachedText1217(), window.ViewSubtitleText.Text);

        // Past that point: the events SportsAsync would give, against the stand-in's live channels.
        await TestWindow.Until(() => t.Field<Catalog>("_catalog").Live.Count > 0);
        // This game is built from the real clock rather than Now, so it starts inside the
        // ten-minute reminder window when Remind is clicked; 'harbor sport-1' has the same words
        // as the live 'Harbor Sport 1', while 'Sports 9' matches no channel.
        var soon = Game("Harbour FC v Northgate", DateTimeOffset.UtcNow.AddMinutes(5), id: "ev-1", channels: ["Sports 9", "harbor sport-1"]);
        Set(window, "_sports", new[] { soon, Game("Ross v Adeyemi", null, true, "ev-2", "Harbor Sport 1") });
        window.SportCombo.SelectedIndex = 1; // a named sport: its name is hidden text, so no row matches
        Assert.Equal(StringTable.GetString140(), window.ViewSubtitleText.Text);
        window.SportCombo.SelectedIndex = 0; // every sport
        var rows = Assert.IsType<SportsRow[]>(window.SportsList.ItemsSource);
        Assert.Equal("Harbor Sport 1", rows[0].Channel!.Title);
        // Only the upcoming game can be opened; the finished one cannot.
        Assert.Equal([true, false], rows.Select(row => row.CanOpen));
        Assert.Equal(StringTable.CachedText1170(), rows[1].Transmission);
        await TestWindow.Until(() => window.SportsList.GetVisualDescendants().OfType<Button>().Any());

        // Remind: the game starts within ten minutes, so the reminder is claimed and shown at once.
        RowButton(window, "Remind").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(window.ReminderBorder.IsVisible && window.ReminderWatchButton.IsVisible);
        Assert.Equal(soon.Title + StringTable.GetString47() + soon.Time, window.ReminderText.Text);
        await TestWindow.Until(() => window.SportsList.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content, "Unremind")));

        // Watch plays the row's channel: the live workspace opens.
        RowButton(window, "Watch").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestWindow.Until(() => t.Field<string>("CurrentView") == StringTable.GetString252());
        window.ReminderWatchButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestWindow.Until(() => !window.ReminderBorder.IsVisible);
    }

    [Fact]
    public void RemindersAreDueTenMinutesAheadClaimedOnceAndPrunedOnceStarted()
    {
        var rows = new List<MatchReminder>();
        var soon = Game("A", Now.AddMinutes(10), id: "1", channels: "Sports 1");
        var later = Game("B", Now.AddMinutes(11), id: "2", channels: "Sports 1");
        Assert.True(MatchReminder.Toggle(rows, later, Now));
        Assert.True(MatchReminder.Toggle(rows, soon, Now));
        // A game ten minutes ahead counts as due and one eleven minutes ahead does not, so only
        // soon is claimed now, and a second claim at the same moment finds nothing.
        Assert.Equal(soon, MatchReminder.Claim(rows, Now)!.Game);
        Assert.Null(MatchReminder.Claim(rows, Now));
        // A minute later the other game is within ten minutes and is claimed in turn.
        Assert.Equal(later, MatchReminder.Claim(rows, Now.AddMinutes(1))!.Game);
        Assert.False(MatchReminder.Prune(rows, Now.AddMinutes(9)));
        // Prune keeps games until they start: at +9 nothing has started, and at +10 soon has and
        // is removed, leaving only later.
        Assert.True(MatchReminder.Prune(rows, Now.AddMinutes(10)));
        // Toggling a listed game removes it and returns false, which empties the list.
        Assert.False(MatchReminder.Toggle(rows, later, Now));
        Assert.Empty(rows);
        // Games that have already started, have finished, or have no start time cannot be
        // reminded, and each throws the same message.
        foreach (var gone in new[] { Game("C", Now), Game("D", Now.AddHours(1), finished: true), Game("E", null) })
            Assert.Equal(Common.Constants.FieldLabels.CantRemind(), Assert.Throws<PlayerException>(() => MatchReminder.Toggle(rows, gone, Now)).Message);
    }

    [Fact]
    public void ReconcileFollowsARetimedGameAndKeepsOnlyUnlistedGamesOfALaterBuenosAiresDay()
    {
        var moved = Game("A", Now.AddHours(1), id: "1", channels: "Sports 1");
        var tonight = Game("B", Now.AddHours(2), id: "2", channels: "Sports 1");      // 19:00 in Buenos Aires, same day
        var tomorrow = Game("C", Now.AddHours(8), id: "3", channels: "Sports 1");     // 01:00 in Buenos Aires, next day
        var rows = new[] { moved, tonight, tomorrow }.Select(g => new MatchReminder(MatchReminder.KeyFor(g), g, true)).ToList();
        var retimed = moved with { StartsAt = Now.AddHours(3) };
        // The listed game keeps its key but takes the new start time with its flag cleared;
        // tonight shares the current Buenos Aires day (17:00 there now) but is no longer listed,
        // so it is dropped, while tomorrow falls on a later day there and is kept.
        Assert.True(MatchReminder.Reconcile(rows, [retimed], Now));
        Assert.Equal([new MatchReminder("IDPrefix1", retimed, false), new MatchReminder("IDPrefix3", tomorrow, true)], rows.OrderBy(r => r.Key));
        Assert.False(MatchReminder.Reconcile(rows, [retimed], Now));
    }

    [Fact]
    public void MatchChannelIsTheExactTitleElseTheFirstWithTheSameWordsAndNoneWhenFinished()
    {
        static CatalogItem Item(long id, string title, MediaKind kind = MediaKind.Live) => new(id, kind, title, "", null!, false, "ts");
        CatalogItem[] live = [Item(1, "Sports-1"), Item(2, "SPORTS 1"), Item(3, "Sports 2"), Item(4, "Sports 3", MediaKind.Movie)];
        // An exact title match ignoring case, SPORTS 1, wins over Sports-1 even though that one
        // comes first.
        Assert.Equal(2, SportsChannels.Find(Game("x", Now, channels: "Sports 1"), live)!.Id);
        // With no exact title, the first live channel with the same words is taken.
        Assert.Equal(1, SportsChannels.Find(Game("x", Now, channels: "sports: 1"), live)!.Id);
        // The game's channel names are tried in order, so Sports 2 is found before Sports 1 is
        // reached.
        Assert.Equal(3, SportsChannels.Find(Game("x", Now, channels: ["Sports 9", "Sports 2", "Sports 1"]), live)!.Id);
        // Only live items count, so the movie titled Sports 3 is not a match.
        Assert.Null(SportsChannels.Find(Game("x", Now, channels: "Sports 3"), live));
        Assert.Null(SportsChannels.Find(Game("x", Now, true, channels: "Sports 1"), live));
    }

    [Fact]
    public async Task SportsAsyncFetchesThePortalsScheduleThenStopsAtTheHiddenTimeZoneId()
    {
        using var server = new PortalStandIn().Start();
        using var http = new HttpClient { BaseAddress = server.BaseUri };
        await Assert.ThrowsAsync<TimeZoneNotFoundException>(() => new X3Portal(http).SportsAsync(default));
        // Without a portal the call fails earlier, at the fetch, which reports it as a PlayerException.
        using var none = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") };
        await Assert.ThrowsAsync<PlayerException>(() => new X3Portal(none).SportsAsync(default));
    }
}
