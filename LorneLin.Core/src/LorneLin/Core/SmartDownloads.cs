/*
 * Decision helpers for background downloads: when to recheck, whether a connection slot and disk
 * space remain, which episode comes next, and when a watched download may be removed.
 */
using System.Globalization;
namespace LorneLin.Core;

public static class SmartDownloads
{
    /// <summary>
    /// True on a manual request, when there was no earlier check, when the clock went backwards, or
    /// after six hours: a last check at 08:00 gives false at 13:59 and true at 14:00.
    /// </summary>
    public static bool ShouldRecheck(DateTimeOffset? lastCheck, DateTimeOffset now, bool manual = false) =>
        manual || lastCheck is null || now < lastCheck.Value || now - lastCheck.Value >= TimeSpan.FromHours(6);

    public static bool HasConnection(string maximum, string active) =>
        int.TryParse(maximum, NumberStyles.None, CultureInfo.InvariantCulture, out var max) && max > 0 &&
        int.TryParse(active, NumberStyles.None, CultureInfo.InvariantCulture, out var busy) && busy >= 0 && busy < max;

    public static bool HasSpace(long total, long available, long remaining)
    {
        if (total <= 0 || available < 0 || available > total || remaining < 0 || remaining > available) return false;
        // Keeps at least 30% of the disk or 64 MiB free after the download, whichever is larger,
        // so a 100 MiB disk reserves 64 MiB.
        var reserve = Math.Max((long)Math.Ceiling(total * 0.30M), 64L * 1024 * 1024);
        return available - remaining >= reserve;
    }

    public static Episode? Next(IEnumerable<Episode> episodes, long current)
    {
        // After sorting, duplicate Ids keep their first entry, so the next episode follows season,
        // then number, then Id.
        var all = episodes.OrderBy(c => c.Season).ThenBy(c => c.Number).ThenBy(c => c.Id).DistinctBy(c => c.Id).ToArray();
        var index = Array.FindIndex(all, episode => episode.Id == current);
        return index < 0 || index + 1 >= all.Length ? null : all[index + 1];
    }

    public static bool CanRemove(DownloadedTitle old, DownloadedTitle next, string profile) =>
        old.Watched && old.Series is not null && next.Series is not null && old.Id != next.Id &&
        old.ProfileId == profile && next.ProfileId == profile && old.NextDownload == next.Id &&
        old.Series.SeriesId == next.Series.SeriesId && old.Series.Episode.Id != next.Series.Episode.Id && next.Bytes > 0;
}
