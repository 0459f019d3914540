using Common;

namespace LorneLin.Core;

/// <summary>The one navigator-armed reminder: "the match begins soon, put this on." <see cref="Key"/> is the source's
/// event id when it gives one, otherwise a hash of the game's Buenos Aires start, sport, title and subtitle. Pure data and
/// pure rules; the host owns the clock, the one-shot alert scheduling, the focus stealing and persistence.</summary>
/// <remarks>One row per game. <see cref="Prune"/> drops a malformed row, or one whose game has finished or started.
/// <see cref="Reconcile"/> keeps the data current (a match the broadcaster renamed, re-timed or re-channelled), and drops a
/// row whose game the source no longer lists, unless that game is still upcoming on a later Buenos Aires calendar day.</remarks>
public sealed record MatchReminder(string Key, SportsEvent Game, bool Shown = false)
{
    /// <summary>How many minutes before its start a reminder's alert may be claimed.</summary>
    const int LeadMinutes = 10;
    /// <summary>The most reminders the list holds; past this a request to add more is refused rather than quietly grown.</summary>
    const int Max = 128;

    /// <summary>The source's event id, prefixed, when it has one; otherwise a hash of the start (as a Buenos Aires wall
    /// clock), sport, title and subtitle.</summary>
    public static string KeyFor(SportsEvent game) => string.IsNullOrWhiteSpace(game.EventId)
        ? CatalogRules.KeyHash(string.Join(FieldLabels.KeySeparator(),
            game.StartsAt is { } start ? start.ToOffset(TimeSpan.FromHours(-3)).ToString(FieldLabels.StampFormat()) : null,
            game.Sport, game.Title, game.Subtitle))
        : FieldLabels.IDPrefix() + game.EventId;

    /// <summary>Still worth reminding about: not finished, and with a start that is still in the future. A game with no
    /// start at all is not upcoming.</summary>
    public static bool Upcoming(SportsEvent game, DateTimeOffset now) => !game.Finished && game.StartsAt is { } starts && starts > now;

    /// <summary>The stored row matching the displayed reminder (same key and same start), as long as its game is still
    /// upcoming; <c>null</c> otherwise.</summary>
    public static MatchReminder? Current(IEnumerable<MatchReminder> rows, MatchReminder displayed, DateTimeOffset now) =>
        rows.FirstOrDefault(row =>
            row.Key == displayed.Key && row.Game.StartsAt == displayed.Game.StartsAt
            && Upcoming(row.Game, now));

    /// <summary>Drops a reminder without a titled, channelled game, or whose game has finished or started. Returns whether
    /// it dropped anything, so the host knows to persist.</summary>
    public static bool Prune(List<MatchReminder> rows, DateTimeOffset now) =>
        rows.RemoveAll(row => row?.Game is not { Title: not null and not "", Channels: not null } || !Upcoming(row.Game, now)) > 0;

    /// <summary>Adds the reminder for <paramref name="game"/>, or removes the one already there: a game is either on the
    /// list or not. Returns <c>true</c> when it added and <c>false</c> when it removed. An add whose game is not upcoming,
    /// or onto a list already <see cref="Max"/> long, is refused with an exception.</summary>
    public static bool Toggle(List<MatchReminder> rows, SportsEvent game, DateTimeOffset now)
    {
        // Pruning first keeps finished or started games from counting toward Max.
        Prune(rows, now);
        var key = KeyFor(game);

        // Removal is tried before the upcoming and size checks, so switching a reminder off never
        // throws, even on a full list.
        if (rows.RemoveAll(row => row.Key == key) > 0) return false;
        if (!Upcoming(game, now)) throw new PlayerException(FieldLabels.CantRemind());
        if (rows.Count >= Max) throw new PlayerException(FieldLabels.RemindersFull());
        rows.Add(new MatchReminder(key, game, false));

        return true;
    }

    /// <summary>Replaces each reminded game the catalog still lists with its current data (a renamed, re-timed or
    /// re-channelled match must not remind with its old one), keeping it shown only if its start did not move, and drops
    /// one whose listed game is no longer upcoming. A game no longer listed is dropped unless it is still upcoming on a
    /// later Buenos Aires day. Returns whether anything changed, so the host persists rather than writing unconditionally
    /// every refresh.</summary>
    public static bool Reconcile(List<MatchReminder> rows, IReadOnlyList<SportsEvent> games, DateTimeOffset now)
    {
        var changed = false;
        // DistinctBy comes first because ToDictionary throws on a duplicate key; when two listings
        // share a key, the first one wins.
        var live = games.DistinctBy(KeyFor).ToDictionary(KeyFor);
        // The calendar day is taken at a fixed UTC-3, so 02:00 UTC on one date still counts as
        // 23:00 on the previous Buenos Aires day.
        var day = now.ToOffset(TimeSpan.FromHours(-3)).Date;

        // Walking backwards lets RemoveAt drop a row without shifting the rows still to be
        // visited.
        for (var i = rows.Count - 1; i >= 0; i--)
        {
            var row = rows[i];
            if (!live.TryGetValue(row.Key, out var fresh))
            {
                // Not listed: only an upcoming game on a later Buenos Aires day is kept.
                if (Upcoming(row.Game, now) && row.Game.StartsAt!.Value.ToOffset(TimeSpan.FromHours(-3)).Date != day)
                {
                    continue;
                }

                rows.RemoveAt(i);
            }
            else if (!Upcoming(fresh, now))
            {
                rows.RemoveAt(i);
            }
            else
            {
                // A row whose data is unchanged is skipped, so changed stays false and the host
                // does not persist.
                if (row.Game.StartsAt == fresh.StartsAt && row.Game.Title == fresh.Title && row.Game.Time == fresh.Time
                    && row.Game.Channels.SequenceEqual(fresh.Channels))
                {
                    continue;
                }

                // Shown carries over only when the start is unchanged, so a re-timed game can
                // alert again at its new time.
                rows[i] = new MatchReminder(row.Key, fresh, row.Shown && row.Game.StartsAt == fresh.StartsAt);
            }

            // Reached only when a row was dropped or replaced.
            changed = true;
        }

        return changed;
    }

    /// <summary>The earliest not-yet-shown reminder whose game is still upcoming and starts within
    /// <see cref="LeadMinutes"/> of <paramref name="now"/>. Marks it shown and returns it; <c>null</c> when nothing is
    /// due.</summary>
    public static MatchReminder? Claim(List<MatchReminder> rows, DateTimeOffset now)
    {
        // Upcoming requires a start after now, so a game that has begun is never claimed. With now
        // at 20:00, a 20:10 start is due and a 20:11 start is not.
        var due = rows.Where(row => !row.Shown && Upcoming(row.Game, now) && row.Game.StartsAt <= now.AddMinutes(LeadMinutes))
            .MinBy(row => row.Game.StartsAt);
        // The record is immutable, so the marked copy replaces the original row in place.
        if (due is not null) rows[rows.IndexOf(due)] = due with { Shown = true };

        return due;
    }
}
